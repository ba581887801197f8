/*
 * Implements the worklist data layer for SQL Server through the static HL7MAPPING.SQLDataLayer
 * helper, whose connection string each method sets to this instance's before use. Every write
 * builds one multi-statement T-SQL batch on the command returned by StartTransaction, runs it
 * once, then commits; if the batch throws, it rolls back and reports through ErrMess. An entry
 * spans four linked tables (patient, service request, requested procedure and scheduled step), and
 * inserts chain each new identity value from parent to child. Searches turn the filled search
 * fields into a WHERE clause against WORKLIST_VIEW and wrap the resulting table in an MWLList.
 */
using System;
using System.Collections.Generic;
using System.Text; //stringBuilder
using HL7MAPPING;
using System.Data;
using System.Data.SqlClient;

namespace ModalityWorklistViewer
{
    /// <summary>
    /// Legger inn strenger i databasen
    /// </summary>
    public class MWL_MSSQL_DAL : MWL_DAL
    {

        #region Initialization

        /// <summary>
        /// Holds the connection string only once the constructor has proved it opens and names a
        /// database; otherwise it stays null.
        /// </summary>
        private string _ConnStr;

        /// <summary>
        /// Leaves ConnectionValid false unless the string opens a connection and its Initial
        /// Catalog is non-empty. Any exception, such as a string SqlConnectionStringBuilder cannot
        /// parse, is swallowed, so the caller still gets an object whose ConnectionValid reports
        /// the result.
        /// </summary>
        public MWL_MSSQL_DAL(string ConnectionSt)
        {
            ConnectionValid = false;
            try
            {
                //test connection
                HL7MAPPING.SQLDataLayer.OpenSQLConnection(ConnectionSt).Close();
                SqlConnectionStringBuilder s = new SqlConnectionStringBuilder(ConnectionSt);
                if (s.InitialCatalog != "")
                {
                    HL7MAPPING.SQLDataLayer.OpenSQLConnection(ConnectionSt).Close();
                    ConnectionValid = true;
                    _ConnStr = ConnectionSt;
                    // Points the shared static helper at this database so later HL7MAPPING calls
                    // use it.
                    HL7MAPPING.SQLDataLayer.ConnectionString = _ConnStr;
                }
            }
            catch (Exception)
            {
            } //must be the incorrect provider
        }

        #endregion


        #region Methods

        #region Public Methods


        /// <summary>
        /// Vstavi nov in/ali poldatinkov in prisotni pacient in narocilo
        /// </summary>
        /// <param name="newEntry">Informacija o novem vstavijanju</param>
        /// <param name="ErrMess">Sporocilo ob posamezni napaki</param>
        public override bool InsertNewMWLRows(MWLEntry newEntry, bool IsDuplicate, ref string ErrMess)
        {
            // Returns true only when the batch runs and commits; ErrMess is cleared first, so a
            // successful call leaves it empty.
            bool res = true;
            ErrMess = string.Empty;


            try
            {
                // Opening and closing a connection first makes an unreachable server throw here,
                // before a transaction is started; the static connection string is then reset to
                // this instance's value.
                HL7MAPPING.SQLDataLayer.OpenSQLConnection(_ConnStr).Close();
                HL7MAPPING.SQLDataLayer.ConnectionString = _ConnStr;

                
                // StartTransaction supplies the command used for the whole batch, and Clear
                // ensures no parameters from an earlier use remain, because each name below is
                // added exactly once.
                SqlCommand cmd = HL7MAPPING.SQLDataLayer.StartTransaction();
                cmd.Parameters.Clear();

                StringBuilder sb = new StringBuilder();
                // For a patient already on file, no N_PATIENT row is written and the procedure
                // links to the caller's PatId instead of a newly created @pid.
                if (!IsDuplicate)
                {
                    // SET DATEFORMAT dmy makes date literals in this batch read day first.
                    sb.AppendLine("SET DATEFORMAT dmy ");
                    sb.AppendLine("INSERT INTO [N_PATIENT] ");
                    sb.AppendLine("([patient_name],[patient_id],[phone_number],[address],[birth_date],[sex]) VALUES ");
                    sb.AppendLine("(@patient_name,@patient_id,@phone_number,@address," + BuildDateToSQL(newEntry.PatientBirthDateDT) + ",@sex) ");
                    cmd.Parameters.AddWithValue("@patient_name", newEntry.PatientName);
                    cmd.Parameters.AddWithValue("@patient_id", newEntry.PatientId);
                    cmd.Parameters.AddWithValue("@phone_number", newEntry.PhoneNo);
                    cmd.Parameters.AddWithValue("@address", newEntry.Address);
                    cmd.Parameters.AddWithValue("@sex", TextValue(newEntry.PatientSex));
                    // SCOPE_IDENTITY right after the patient insert yields the new patient's
                    // identity; it must be captured before the next INSERT replaces it.
                    sb.AppendLine("declare @pid int ");
                    sb.AppendLine("select @pid = SCOPE_IDENTITY() ");
                    // A blank patient id is replaced by the new identity as text, so identity 42
                    // stores patient_id '42' and the inserted row does not keep a blank id.
                    if (newEntry.PatientId.Trim() == "")
                        sb.AppendLine("UPDATE [N_PATIENT] SET patient_id = CAST (@pid as nvarchar(64)) WHERE id=@pid");
                }
                // The service request is inserted on both paths, and its identity in @srid becomes
                // the parent link of the requested procedure.
                sb.AppendLine("INSERT INTO [SERVICE_REQUEST] ");
                sb.AppendLine("([accession_number],[referring_physicians_names],[requesting_physician],[requesting_service]) VALUES ");
                sb.AppendLine("(@accession_number,@referring_physicians_names,@requesting_physician,@requesting_service) ");
                cmd.Parameters.AddWithValue("@accession_number", TextValue(newEntry.AccessionNumber));
                cmd.Parameters.AddWithValue("@referring_physicians_names", newEntry.ReferringPhysician);
                cmd.Parameters.AddWithValue("@requesting_physician", newEntry.RequestingPhysician);
                cmd.Parameters.AddWithValue("@requesting_service", newEntry.RequestingService);
                sb.AppendLine("declare @srid int");
                sb.AppendLine("select @srid = SCOPE_IDENTITY() ");
                sb.AppendLine("INSERT INTO [REQUESTED_PROCEDURE] ");
                sb.AppendLine("([study_instance_uid],[req_proc_desc],[service_request_id],[patient_internal_id]) VALUES ");
                // Chooses the patient link by path: the batch-declared @pid for a new patient, or
                // a parameter carrying the existing PatId, since @pid is not declared when
                // IsDuplicate is true.
                sb.AppendLine("(@study_instance_uid,@req_proc_desc,@srid, " + (IsDuplicate ? "@patient_internal_id" : "@pid") + ") ");
                cmd.Parameters.AddWithValue("@study_instance_uid", TextValue(newEntry.StudyInstanceUid));
                cmd.Parameters.AddWithValue("@req_proc_desc", newEntry.ReqProcDesc);
                if (IsDuplicate)
                    cmd.Parameters.AddWithValue("@patient_internal_id", newEntry.PatId);
                sb.AppendLine("declare @rpid int ");
                sb.AppendLine("select @rpid = SCOPE_IDENTITY() ");
                // req_proc_id is filled from the row's own identity, so it can only be set after
                // the row exists.
                sb.AppendLine("UPDATE [REQUESTED_PROCEDURE] SET req_proc_id = CAST (@rpid as nvarchar(50)) WHERE id=@rpid");
                sb.AppendLine("INSERT INTO [SCHED_PROC_STEP] ");
                sb.AppendLine("([modality],[scheduled_station_ae_title],[start_date_time],[end_date_time],[perf_phys_name],[sched_proc_step_desc],[req_proc_id]) VALUES ");
                // The start time is spliced in as a convert expression from BuildDateToSQL, and
                // end_date_time is left null.
                sb.AppendLine("(@modality,@scheduled_station_ae_title," + BuildDateToSQL(newEntry.StartDateDT) + ",null, ");
                sb.AppendLine("@perf_phys_name,@sched_proc_step_desc,@rpid) ");
                cmd.Parameters.AddWithValue("@modality", TextValue(newEntry.Modality));
                cmd.Parameters.AddWithValue("@scheduled_station_ae_title", TextValue(newEntry.ScheduledStationAETitle));
                cmd.Parameters.AddWithValue("@perf_phys_name", newEntry.PerformingPhysician);
                cmd.Parameters.AddWithValue("@sched_proc_step_desc", newEntry.StepDescription);
                sb.AppendLine("declare @stid int ");
                sb.AppendLine("select @stid = SCOPE_IDENTITY() ");
                // Like the procedure, the step copies its own identity into sched_proc_step_id; an
                // int identity has at most 11 characters, so it fits nvarchar(16).
                sb.AppendLine("UPDATE [SCHED_PROC_STEP] SET sched_proc_step_id = CAST (@stid as nvarchar(16)) WHERE id=@stid");

                cmd.CommandText = sb.ToString();
                // All statements run in one round trip, so any failing statement throws and sends
                // control to the outer catch, which rolls back.
                cmd.ExecuteNonQuery();
                // A failed commit is reported through ErrMess and a false result, but no rollback
                // is attempted from this catch.
                try
                {
                    HL7MAPPING.SQLDataLayer.CommitTransaction();
                }
                catch (Exception ex)
                {
                    ErrMess = ex.Message;
                    res = false;
                }

            }
            catch (Exception ex)
            {
                
                ErrMess = ex.Message;
                res = false;
                try
                {
                    // If the rollback also fails, the first message is kept and only the second
                    // exception's type name is appended on a new line.
                    HL7MAPPING.SQLDataLayer.RollbackTransaction();
                }
                catch (Exception ex2)
                {
                    ErrMess += "\r\n" + ex2.GetType();
                }
            }
            return res;
        }

        /// <summary>
        /// Rewrites all four rows of an existing entry in one transactional batch, each selected by
        /// the id the entry carries: PatId, ServReqId, ReqProcId and ShedStepId. Unlike insert,
        /// req_proc_id and sched_proc_step_id take the caller's values rather than identities.
        /// Commit and rollback handling match InsertNewMWLRows.
        /// </summary>
        public override bool UpdateNewMWLRows(MWLEntry updateEntry, ref string ErrMess)
        {
            bool res = true;
            ErrMess = string.Empty;


            try
            {
                HL7MAPPING.SQLDataLayer.OpenSQLConnection(_ConnStr).Close();
                HL7MAPPING.SQLDataLayer.ConnectionString = _ConnStr;

                SqlCommand cmd = HL7MAPPING.SQLDataLayer.StartTransaction();
                cmd.Parameters.Clear();

                StringBuilder sb = new StringBuilder();

                sb.AppendLine("SET DATEFORMAT dmy ");
                sb.AppendLine("UPDATE [N_PATIENT] SET ");
                sb.AppendLine("[patient_id]=@patient_id, ");
                sb.AppendLine("[patient_name]=@patient_name, ");
                sb.AppendLine("[phone_number]=@phone_number, ");
                sb.AppendLine("[address]=@address, ");
                sb.AppendLine("[birth_date]=" + BuildDateToSQL(updateEntry.PatientBirthDateDT) + ", ");
                sb.AppendLine("[sex]=@sex ");
                sb.AppendLine("WHERE id=@patId ");
                cmd.Parameters.AddWithValue("@patient_id", updateEntry.PatientId);
                cmd.Parameters.AddWithValue("@patient_name", updateEntry.PatientName);
                cmd.Parameters.AddWithValue("@phone_number", updateEntry.PhoneNo);
                cmd.Parameters.AddWithValue("@address", updateEntry.Address);
                cmd.Parameters.AddWithValue("@sex", TextValue(updateEntry.PatientSex));
                cmd.Parameters.AddWithValue("@patId", updateEntry.PatId);

                sb.AppendLine("UPDATE [SERVICE_REQUEST] SET ");
                sb.AppendLine("[accession_number]=@accession_number, ");
                sb.AppendLine("[referring_physicians_names]=@referring_physicians_names, ");
                sb.AppendLine("[requesting_physician]=@requesting_physician, ");
                sb.AppendLine("[requesting_service]=@requesting_service ");
                sb.AppendLine("WHERE id=@servReqId ");
                cmd.Parameters.AddWithValue("@accession_number", TextValue(updateEntry.AccessionNumber));
                cmd.Parameters.AddWithValue("@referring_physicians_names", updateEntry.ReferringPhysician);
                cmd.Parameters.AddWithValue("@requesting_physician", updateEntry.RequestingPhysician);
                cmd.Parameters.AddWithValue("@requesting_service", updateEntry.RequestingService);
                cmd.Parameters.AddWithValue("@servReqId", updateEntry.ServReqId);

                sb.AppendLine("UPDATE [REQUESTED_PROCEDURE] SET ");
                sb.AppendLine("[study_instance_uid]=@study_instance_uid, ");
                sb.AppendLine("[req_proc_id]=@req_proc_id, ");
                sb.AppendLine("[req_proc_desc]=@req_proc_desc ");
                sb.AppendLine("WHERE id=@reqProcId ");
                cmd.Parameters.AddWithValue("@study_instance_uid", TextValue(updateEntry.StudyInstanceUid));
                cmd.Parameters.AddWithValue("@req_proc_id", TextValue(updateEntry.RequiredProcedureId));
                cmd.Parameters.AddWithValue("@req_proc_desc", updateEntry.ReqProcDesc);
                cmd.Parameters.AddWithValue("@reqProcId", updateEntry.ReqProcId);

                sb.AppendLine("UPDATE [SCHED_PROC_STEP] SET ");
                sb.AppendLine("[modality]=@modality, ");
                sb.AppendLine("[scheduled_station_ae_title]=@scheduled_station_ae_title, ");
                sb.AppendLine("[start_date_time]=" + BuildDateToSQL(updateEntry.StartDateDT) + ", ");
                sb.AppendLine("[perf_phys_name]=@perf_phys_name, ");
                sb.AppendLine("[sched_proc_step_desc]=@sched_proc_step_desc, ");
                sb.AppendLine("[sched_proc_step_id]=@sched_proc_step_id ");
                sb.AppendLine("WHERE id=@shedStepId ");
                cmd.Parameters.AddWithValue("@modality", TextValue(updateEntry.Modality));
                cmd.Parameters.AddWithValue("@scheduled_station_ae_title", TextValue(updateEntry.ScheduledStationAETitle));
                cmd.Parameters.AddWithValue("@perf_phys_name", updateEntry.PerformingPhysician);
                cmd.Parameters.AddWithValue("@sched_proc_step_desc", updateEntry.StepDescription);
                cmd.Parameters.AddWithValue("@sched_proc_step_id", TextValue(updateEntry.StepId));
                cmd.Parameters.AddWithValue("@shedStepId", updateEntry.ShedStepId);

                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
                try
                {
                    HL7MAPPING.SQLDataLayer.CommitTransaction();
                }
                catch (Exception ex)
                {
                    ErrMess = ex.Message;
                    res = false;
                }

            }
            catch (Exception ex)
            {
                
                ErrMess = ex.Message;
                res = false;
                try
                {
                    HL7MAPPING.SQLDataLayer.RollbackTransaction();
                }
                catch (Exception ex2)
                {
                    ErrMess += "\r\n" + ex2.GetType();
                }
            }
            return res;
        }

        /// <summary>
        /// Removes the entry's scheduled step, requested procedure and service request by id in
        /// child-to-parent order. It also removes the patient when this was the patient's last
        /// procedure, with one transaction covering every delete.
        /// </summary>
        public override bool DeleteMWLEntry(MWLEntry deleteEntry, ref string ErrMess)
        {
            bool res = true;
            ErrMess = string.Empty;


            try
            {
                HL7MAPPING.SQLDataLayer.OpenSQLConnection(_ConnStr).Close();
                HL7MAPPING.SQLDataLayer.ConnectionString = _ConnStr;

                SqlCommand cmd = HL7MAPPING.SQLDataLayer.StartTransaction();
                cmd.Parameters.Clear();

                StringBuilder sb = new StringBuilder();

                sb.AppendLine("DELETE FROM  [SCHED_PROC_STEP] ");
                sb.AppendLine("WHERE id=@shedStepId ");
                cmd.Parameters.AddWithValue("@shedStepId", deleteEntry.ShedStepId);


                sb.AppendLine("DELETE FROM [REQUESTED_PROCEDURE] ");
                sb.AppendLine("WHERE id=@reqProcId ");
                cmd.Parameters.AddWithValue("@reqProcId", deleteEntry.ReqProcId);

                sb.AppendLine("DELETE FROM [SERVICE_REQUEST] ");
                sb.AppendLine("WHERE id=@servReqId ");
                cmd.Parameters.AddWithValue("@servReqId", deleteEntry.ServReqId);

                // The lookup runs before the batch executes, so its count still includes the
                // procedure being deleted. Exactly one row means this was the patient's last
                // procedure and the patient row is deleted too; zero rows, or two or more, keep
                // the patient.
                DataRowCollection drc = HL7MAPPING.SQLDataLayer.GetDataRowsSet("REQUESTED_PROCEDURE","patient_internal_id",deleteEntry.PatId);
                if (drc.Count == 1)
                {
                    sb.AppendLine("DELETE FROM [N_PATIENT] ");
                    sb.AppendLine("WHERE id=@patId ");
                    cmd.Parameters.AddWithValue("@patId", deleteEntry.PatId);
                }
                
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
                try
                {
                    HL7MAPPING.SQLDataLayer.CommitTransaction();
                }
                catch (Exception ex)
                {
                    ErrMess = ex.Message;
                    res = false;
                }

            }
            catch (Exception ex)
            {
                
                ErrMess = ex.Message;
                res = false;
                try
                {
                    HL7MAPPING.SQLDataLayer.RollbackTransaction();
                }
                catch (Exception ex2)
                {
                    ErrMess += "\r\n" + ex2.GetType();
                }
            }
            return res;
        }

        /// <summary>
        /// Formats a DateTime as a T-SQL convert with style 103 (day/month/year). Parts are
        /// unpadded and seconds are dropped, so day 5, month 3 at 09:07 gives '5/3/&lt;year&gt;
        /// 9:7'.
        /// </summary>
        protected override string BuildDateToSQL(DateTime dt)
        {
            string ret;
            ret = dt.Day.ToString()+"/"+dt.Month.ToString()+"/"+dt.Year.ToString()+" "+dt.Hour.ToString()+":"+dt.Minute.ToString();
            ret = "convert(DATETIME,'"+ret+"',103)";
            return ret;
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal, turning x'y into
        /// x''y; a null passes through as null.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>
        /// Maps null to an empty string for AddWithValue, because a parameter whose value is null
        /// is not sent, and the command then fails for a missing parameter.
        /// </summary>
        private static string TextValue(string value)
        {
            return value ?? string.Empty;
        }

        /// <summary>
        /// Vrni seznam razpoložljivih preiskav
        /// </summary>
        /// <returns>Seznam vseh opisov preiskav za filtracijo</returns>
        public override List<string> GetProcedureDescriptions()
        {
            // The first item is an empty string, placed ahead of the descriptions sorted by
            // RequestedProcedureDescription. If the query throws, the exception is swallowed and
            // the list holds only that blank item.
            List<string> res = new List<string>();
            res.Add("");
            HL7MAPPING.SQLDataLayer.ConnectionString = _ConnStr;
            try
            {
                DataTable dt = HL7MAPPING.SQLDataLayer.GetTable("RPDesc", "SELECT [ReqProcCode],[RequestedProcedureDescription] FROM [REQUESTED_PROCEDURE_CODES] ORDER BY [RequestedProcedureDescription]");

                if ((dt != null) && (dt.Rows.Count > 0))
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        res.Add(dr["RequestedProcedureDescription"].ToString());
                    }
                }
            }
            catch (Exception)
            {
            }
            return res;
        }

        /// <summary>
        /// Builds a SELECT over WORKLIST_VIEW whose WHERE clause joins one condition per filled
        /// search field with AND, then returns the rows ordered by patient_name, wrapped in an
        /// MWLList. With no field set, no WHERE is added and the whole view is returned.
        /// </summary>
        public override MWLList GetMWLList(MWLSearchParemeters searchParams)
        {
            HL7MAPPING.SQLDataLayer.ConnectionString = _ConnStr;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("SET DATEFORMAT dmy ");
            sb.AppendLine("SELECT patId, patient_id, patient_name, birth_date, sex, ");
            sb.AppendLine("phone_number, address, ");
            sb.AppendLine("reqProcId, study_instance_uid, req_proc_desc, RPID, ");
            sb.AppendLine("servReqId, accession_number, referring_physicians_names, requesting_physician, ");
            sb.AppendLine("requesting_service, shedStepId, modality, scheduled_station_ae_title, ");
            sb.AppendLine("start_date_time, perf_phys_name, sched_proc_step_desc, sched_proc_step_id, ");
            sb.AppendLine("pps_start_datetime, pps_end_datetime, performed_station_ae_title, pps_status, ");
            sb.AppendLine("pps_desc");
            sb.AppendLine("FROM WORKLIST_VIEW");

            string ConditionLines = string.Empty;
            // Text filters match by prefix: accession number A1 adds (accession_number LIKE
            // 'A1%'). Values are embedded as literals, with quotes doubled by EscapeSql, and each
            // later condition prepends AND only when a condition is already present.
            if (searchParams.AccessionNumber != string.Empty)
            {
                ConditionLines = "(accession_number LIKE '" + EscapeSql(searchParams.AccessionNumber) + "%')";
            }
            if (searchParams.PatientName != string.Empty)
            {
                if (ConditionLines != string.Empty) ConditionLines += " AND ";
                ConditionLines += "(patient_name LIKE '" + EscapeSql(searchParams.PatientName) + "%')";
            }
            if (searchParams.InternalId != string.Empty)
            {
                if (ConditionLines != string.Empty) ConditionLines += " AND ";
                ConditionLines += "(patient_id LIKE '" + EscapeSql(searchParams.InternalId) + "%')";
            }
            if (searchParams.ScheduledStationAETitle != string.Empty)
            {
                if (ConditionLines != string.Empty) ConditionLines += " AND ";
                ConditionLines += "(scheduled_station_ae_title LIKE '" + EscapeSql(searchParams.ScheduledStationAETitle) + "%')";
            }
            if (searchParams.RequestedProcedureDescription != string.Empty)
            {
                if (ConditionLines != string.Empty) ConditionLines += " AND ";
                ConditionLines += "(req_proc_desc LIKE '" + EscapeSql(searchParams.RequestedProcedureDescription) + "%')";
            }
            if (searchParams.Modality != string.Empty)
            {
                if (ConditionLines != string.Empty) ConditionLines += " AND ";
                // Modality alone is compared exactly rather than by prefix.
                ConditionLines += "(modality = '" + EscapeSql(searchParams.Modality) + "')";
            }

            // Handle status filtering
            if (searchParams.status != string.Empty && searchParams.status != "Everything")
            {
                if (ConditionLines != string.Empty) ConditionLines += " AND ";
        
                if (searchParams.status == "Awaiting")
                {
                    ConditionLines += "(pps_status IS NULL)";
                }
                else
                {
                    ConditionLines += "(pps_status = '" + EscapeSql(searchParams.status) + "')";
                }
            }

            // Date filtering with custom dates
            if (searchParams.IsFromDate || searchParams.IsToDate)
            {
                if (searchParams.IsFromDate)
                {
                    if (ConditionLines != string.Empty) ConditionLines += " AND ";
                    ConditionLines += "(start_date_time >= '" + searchParams.FromDate.ToString("dd/MM/yyyy 00:00:00") + "')";
                }
                if (searchParams.IsToDate)
                {
                    if (ConditionLines != string.Empty) ConditionLines += " AND ";
                    ConditionLines += "(start_date_time <= '" + searchParams.ToDate.ToString("dd/MM/yyyy 23:59:00") + "')";
                }
            }
            // Fallback to period logic
            else if (searchParams.Period != SearchPeriod.None)
            {
                if (ConditionLines != string.Empty) ConditionLines += " AND ";
                // days counts back from today. ThisWeek's 6 gives a seven-day span ending today,
                // ThisMonth uses the month's length minus one (29 in a 30-day month), and ThisYear
                // uses 365; any other period keeps 0, which limits the range to today.
                int days = 0;
                switch (searchParams.Period)
                {
                    case SearchPeriod.ThisWeek:
                        days = 6;
                        break;
                    case SearchPeriod.ThisMonth:
                        days = DateTime.DaysInMonth(DateTime.Now.Year, DateTime.Now.Month) - 1;
                        break;
                    case SearchPeriod.ThisYear:
                        days = 365;
                        break;
                }

                // Both bounds come from the current time but are formatted to whole-day limits:
                // with days 6 and today the 15th, the range runs from the 9th at 00:00:00 to the
                // 15th at 23:59:00.
                DateTime dtTo = DateTime.Now;
                DateTime dtFrom = dtTo.AddDays(days * -1);
        
                // The AND joining this pair to earlier conditions was added above, so the two
                // bounds are appended together, joined by their own AND.
                ConditionLines = ConditionLines + "(start_date_time <= '" + dtTo.ToString("dd/MM/yyyy 23:59:00") + "')";
                ConditionLines = ConditionLines + "AND (start_date_time >= '" + dtFrom.ToString("dd/MM/yyyy 00:00:00") + "')";
            }

            if (ConditionLines != string.Empty) sb.AppendLine("WHERE " + ConditionLines + " ");
            sb.AppendLine("ORDER BY patient_name");
            // The query runs through the static helper under the connection string set at the top
            // of this method.
            return new MWLList(HL7MAPPING.SQLDataLayer.GetTable("MWL", sb.ToString()));
        }

        #endregion

        #endregion
    }
}
