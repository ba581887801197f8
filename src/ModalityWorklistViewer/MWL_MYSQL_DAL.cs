/*
 * Reads and writes the modality worklist in a MySQL database over one connection, opened in the
 * constructor and closed in the finalizer. A new entry is written as up to four linked inserts
 * (patient, service request, requested procedure, scheduled step) in one transaction, each later
 * insert using the id an earlier one generated. An update sends four UPDATE statements as one
 * batch in a transaction. Delete removes the same rows from child to parent, and removes the
 * patient only when a single procedure references it. Searches filter WORKLIST_VIEW and wrap the
 * rows in an MWLList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.Sql;
using System.Data;
using MySql.Data.MySqlClient;
using System.Windows.Forms;

namespace ModalityWorklistViewer
{
    public class MWL_MYSQL_DAL : MWL_DAL
    {
        private string _ConnStr;
        /// <summary>
        /// The one connection shared by every command in this class; the methods assume the
        /// constructor left it open.
        /// </summary>
        MySqlConnection _connection;
        public MWL_MYSQL_DAL(string connectionString)
        {

            _ConnStr = connectionString;
            _connection = new MySqlConnection(_ConnStr);
            try
            {
                _connection.Open();
                // ConnectionValid is set to true only when Open succeeds. On a MySqlException the
                // message is shown and the constructor returns normally with the connection
                // closed, so callers should check ConnectionValid first.
                base.ConnectionValid = true;
            }
            catch (MySqlException mySQLException)
            {
                MessageBox.Show(mySQLException.Message);
            }
        }
        private void execute_non_query(string query, ref MySqlCommand cmd)
        {
            // The same command object is reused across stages, so its transaction and parameters
            // carry over; the callers clear Parameters themselves after each stage.
            cmd.CommandText = query;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Undoes the stages that a failed write has run; an error here is added to ErrMess.
        /// </summary>
        private void RollBack(MySqlCommand cmd, ref string ErrMess)
        {
            try
            {
                // A command whose BeginTransaction call failed has no transaction, so there is
                // nothing to roll back.
                if (cmd.Transaction != null)
                    cmd.Transaction.Rollback();
            }
            catch (Exception ex)
            {
                ErrMess += "\r\n" + ex.Message;
            }
        }

        #region write methods
		
        public override bool InsertNewMWLRows(MWLEntry newEntry, bool IsDuplicate, ref string ErrMess)
        {
            bool res = true;
            ErrMess = string.Empty; //if it fails I may later return some error message to user
            MySqlCommand sc = new MySqlCommand();
            sc.Connection = _connection;
            string patID = "";
            try
            {
                // Every stage runs on this one command, so all inserts share the transaction; a
                // throw at any stage skips the commit and the catch rolls the earlier stages back.
                sc.Transaction = _connection.BeginTransaction();
                StringBuilder sb = new StringBuilder();
                // When IsDuplicate is true the patient row already exists and is not inserted; the
                // procedure row is linked to newEntry.PatId instead.
                if (!IsDuplicate)
                {
                    //stage 1 - patient
                    sb.AppendLine("INSERT INTO N_PATIENT");
                    sb.AppendLine("(patient_name,patient_id,phone_number,address,birth_date,sex) VALUES ");
                    sb.AppendLine("(@patient_name,@patient_id,@phone_number,@address,@birth_date,@sex); ");
                    sc.Parameters.AddWithValue("@patient_name", newEntry.PatientName);
                    sc.Parameters.AddWithValue("@patient_id", newEntry.PatientId);
                    sc.Parameters.AddWithValue("@phone_number", newEntry.PhoneNo);
                    sc.Parameters.AddWithValue("@address", newEntry.Address);
                    // BuildDateToSQL gives yyyy-MM-dd text, so only the date part of the birth
                    // date is stored.
                    sc.Parameters.AddWithValue("@birth_date", BuildDateToSQL(newEntry.PatientBirthDateDT));
                    sc.Parameters.AddWithValue("@sex", newEntry.PatientSex ?? string.Empty);
                    execute_non_query(sb.ToString(), ref sc);
                    sb.Clear();
                    sc.Parameters.Clear();
                    // LastInsertedId is the auto-increment id of the row this command just
                    // inserted. It is read right away because the next insert replaces it.
                    patID = sc.LastInsertedId.ToString();
                    // A blank patient id is replaced by the internal id, so internal id 42 gives
                    // patient_id 42. The UPDATE is only queued in sb and runs in the same batch as
                    // the service request insert. A null PatientId makes Trim throw, which rolls
                    // the patient insert back.
                    if (newEntry.PatientId.Trim() == "")
                    {
                        sb.AppendLine("UPDATE N_PATIENT SET patient_id = " + patID + " WHERE id=" + patID + ";");
                    }

                }
                //stage 2 - service request
                sb.AppendLine("INSERT INTO SERVICE_REQUEST ");
                sb.AppendLine("(accession_number,referring_physicians_names,requesting_physician,requesting_service) VALUES ");
                sb.AppendLine("(@accession_number,@referring_physicians_names,@requesting_physician,@requesting_service) ");
                sc.Parameters.AddWithValue("@accession_number", newEntry.AccessionNumber ?? string.Empty);
                sc.Parameters.AddWithValue("@referring_physicians_names", newEntry.ReferringPhysician);
                sc.Parameters.AddWithValue("@requesting_physician", newEntry.RequestingPhysician);
                sc.Parameters.AddWithValue("@requesting_service", newEntry.RequestingService);

                execute_non_query(sb.ToString(), ref sc);
                sb.Clear();
                sc.Parameters.Clear();
                // This id links the procedure row to the service request just inserted.
                string servReqId = sc.LastInsertedId.ToString();

                //stage 3 -required procedure -
                sb.AppendLine("INSERT INTO REQUESTED_PROCEDURE ");
                sb.AppendLine("(study_instance_uid,req_proc_desc,service_request_id,patient_internal_id) VALUES ");
                // Both ids go into the SQL text as literals rather than parameters: servReqId from
                // the previous insert and, for a duplicate, the caller's PatId.
                sb.AppendLine("(@study_instance_uid,@req_proc_desc," + 
                    servReqId + "," + (IsDuplicate ? newEntry.PatId : patID) + ") ");
                sc.Parameters.AddWithValue("@study_instance_uid", newEntry.StudyInstanceUid ?? string.Empty);
                sc.Parameters.AddWithValue("@req_proc_desc", newEntry.ReqProcDesc);

                execute_non_query(sb.ToString(), ref sc);
                sb.Clear();
                sc.Parameters.Clear();
                string reqProcId = sc.LastInsertedId.ToString();
                // The row id is copied into req_proc_id, so row 17 gets req_proc_id 17. The UPDATE
                // is queued ahead of the step insert and runs in the same batch.
                sb.AppendLine("UPDATE REQUESTED_PROCEDURE SET req_proc_id = " + reqProcId + " WHERE id=" + reqProcId + ";");

                //stage 4 - step
                sb.AppendLine("INSERT INTO SCHED_PROC_STEP ");
                sb.AppendLine("(modality,scheduled_station_ae_title,start_date_time,end_date_time,perf_phys_name,sched_proc_step_desc,req_proc_id) VALUES ");
                // end_date_time is always stored as null for a new step.
                sb.AppendLine("(@modality,@scheduled_station_ae_title,@start_date_time,null, ");
                sb.AppendLine("@perf_phys_name,@sched_proc_step_desc," + reqProcId + ");");
                sc.Parameters.AddWithValue("@modality", newEntry.Modality ?? string.Empty);
                sc.Parameters.AddWithValue("@scheduled_station_ae_title", newEntry.ScheduledStationAETitle ?? string.Empty);
                // Only the date part of StartDateDT is sent, because of the yyyy-MM-dd format, so
                // the scheduled time of day is not stored by this path.
                sc.Parameters.AddWithValue("@start_date_time", BuildDateToSQL(newEntry.StartDateDT));
                sc.Parameters.AddWithValue("@perf_phys_name", newEntry.PerformingPhysician);
                sc.Parameters.AddWithValue("@sched_proc_step_desc", newEntry.StepDescription);
                execute_non_query(sb.ToString(), ref sc);
                sb.Clear();
                sc.Parameters.Clear();
                string shedStepId = sc.LastInsertedId.ToString();
                // Copies the step's row id into sched_proc_step_id in the same way. It is the last
                // statement and runs before the commit.
                sb.AppendLine("UPDATE SCHED_PROC_STEP SET sched_proc_step_id = " + shedStepId + " WHERE id=" + shedStepId + ";");
                execute_non_query(sb.ToString(), ref sc);
                sc.Transaction.Commit();


            }
            catch (Exception ex)
            {
                // ErrMess was cleared at the start, so it holds this failure's message, followed
                // by any rollback error after a line break.
                ErrMess += ex.Message;
                res = false;
                RollBack(sc, ref ErrMess);
            }
            return res;
        }
        public override bool UpdateNewMWLRows(MWLEntry updateEntry, ref string ErrMess)
        {
            bool res = true;
            ErrMess = string.Empty; //if it fails I may later return some error message to user
            MySqlCommand sc = new MySqlCommand();
            sc.Connection = _connection;
            try
            {
                sc.Transaction = _connection.BeginTransaction();
                StringBuilder sb = new StringBuilder();
                //stage 1 - patient
                sb.AppendLine("UPDATE N_PATIENT SET ");
                sb.AppendLine("patient_id=@patient_id, ");
                sb.AppendLine("patient_name=@patient_name, ");
                sb.AppendLine("phone_number=@phone_number, ");
                sb.AppendLine("address=@address, ");
                sb.AppendLine("birth_date=@birth_date, ");
                sb.AppendLine("sex=@sex ");
                // Each row is addressed by an id the entry carries (PatId, ServReqId, ReqProcId,
                // ShedStepId), placed directly into the SQL text. An entry without those ids
                // leaves a WHERE clause with no value, the batch fails and it is rolled back.
                sb.AppendLine("WHERE id=" + updateEntry.PatId + "; ");
                sc.Parameters.AddWithValue("@patient_id", updateEntry.PatientId);
                sc.Parameters.AddWithValue("@patient_name", updateEntry.PatientName);
                sc.Parameters.AddWithValue("@phone_number", updateEntry.PhoneNo);
                sc.Parameters.AddWithValue("@address", updateEntry.Address);
                sc.Parameters.AddWithValue("@birth_date", BuildDateToSQL(updateEntry.PatientBirthDateDT));
                sc.Parameters.AddWithValue("@sex", updateEntry.PatientSex ?? string.Empty);

                //stage 2 - service request
                sb.AppendLine("UPDATE SERVICE_REQUEST SET ");
                sb.AppendLine("accession_number=@accession_number, ");
                sb.AppendLine("referring_physicians_names=@referring_physicians_names, ");
                sb.AppendLine("requesting_physician=@requesting_physician, ");
                sb.AppendLine("requesting_service=@requesting_service ");
                sb.AppendLine("WHERE id=" + updateEntry.ServReqId + "; ");
                sc.Parameters.AddWithValue("@accession_number", updateEntry.AccessionNumber ?? string.Empty);
                sc.Parameters.AddWithValue("@referring_physicians_names", updateEntry.ReferringPhysician);
                sc.Parameters.AddWithValue("@requesting_physician", updateEntry.RequestingPhysician);
                sc.Parameters.AddWithValue("@requesting_service", updateEntry.RequestingService);


                //stage 3 -required procedure -
                sb.AppendLine("UPDATE REQUESTED_PROCEDURE SET ");
                sb.AppendLine("study_instance_uid=@study_instance_uid, ");
                // req_proc_id is set from RequiredProcedureId, which a loaded entry takes from the
                // RPID column; null is sent as an empty string.
                sb.AppendLine("req_proc_id=@req_proc_id, ");
                sb.AppendLine("req_proc_desc=@req_proc_desc ");
                sb.AppendLine("WHERE id=" + updateEntry.ReqProcId + "; ");
                sc.Parameters.AddWithValue("@study_instance_uid", updateEntry.StudyInstanceUid ?? string.Empty);
                sc.Parameters.AddWithValue("@req_proc_id", updateEntry.RequiredProcedureId ?? string.Empty);
                sc.Parameters.AddWithValue("@req_proc_desc", updateEntry.ReqProcDesc);


                //stage 4 - step
                sb.AppendLine("UPDATE SCHED_PROC_STEP SET ");
                sb.AppendLine("modality=@modality, ");
                sb.AppendLine("scheduled_station_ae_title=@scheduled_station_ae_title, ");
                sb.AppendLine("start_date_time=@start_date_time, ");
                sb.AppendLine("perf_phys_name=@perf_phys_name, ");
                sb.AppendLine("sched_proc_step_desc=@sched_proc_step_desc, ");
                sb.AppendLine("sched_proc_step_id=@sched_proc_step_id ");
                sb.AppendLine("WHERE id=" + updateEntry.ShedStepId + "; ");
                sc.Parameters.AddWithValue("@modality", updateEntry.Modality ?? string.Empty);
                sc.Parameters.AddWithValue("@scheduled_station_ae_title", updateEntry.ScheduledStationAETitle ?? string.Empty);
                sc.Parameters.AddWithValue("@start_date_time", BuildDateToSQL(updateEntry.StartDateDT));
                sc.Parameters.AddWithValue("@perf_phys_name", updateEntry.PerformingPhysician);
                sc.Parameters.AddWithValue("@sched_proc_step_desc", updateEntry.StepDescription);
                sc.Parameters.AddWithValue("@sched_proc_step_id", updateEntry.StepId ?? string.Empty);
                // All four UPDATEs go out as one command text with every parameter bound at once.
                // The parameter names differ across all stages, so none of them collide.
                execute_non_query(sb.ToString(), ref sc);
                sc.Transaction.Commit();
            }
            catch (Exception ex)
            {
                // Unlike the insert path, ErrMess receives the full exception text, not just the
                // message.
                ErrMess = ex.ToString();
                res = false;
                RollBack(sc, ref ErrMess);
            }
            return res;
        }
        public override bool DeleteMWLEntry(MWLEntry deleteEntry, ref string ErrMess)
        {
            bool res = true;
            ErrMess = string.Empty; //if it fails I may later return some error message to user
            MySqlCommand sc = new MySqlCommand();
            sc.Connection = _connection;
            try
            {
                // No transaction is begun here, unlike insert and update.
                StringBuilder sb = new StringBuilder();


                //stage 4 - step
                sb.AppendLine("DELETE FROM SCHED_PROC_STEP ");
                sb.AppendLine("WHERE id=" + deleteEntry.ShedStepId + "; ");


                //stage 3 -required procedure -
                sb.AppendLine("DELETE FROM REQUESTED_PROCEDURE ");
                sb.AppendLine("WHERE id=" + deleteEntry.ReqProcId + "; ");

                //stage 2 - service request
                sb.AppendLine("DELETE FROM SERVICE_REQUEST ");
                sb.AppendLine("WHERE id=" + deleteEntry.ServReqId + "; ");


                //stage 1 - patient
                DataTable dtNotDeleteRelated = GetTable("REQUESTED_PROCEDURE", "select * from REQUESTED_PROCEDURE where patient_internal_id=" + deleteEntry.PatId);
                if (dtNotDeleteRelated.Rows.Count == 1)
                {
                    sb.AppendLine("DELETE FROM N_PATIENT ");
                    sb.AppendLine("WHERE id=" + deleteEntry.PatId + " ");
                }
                execute_non_query(sb.ToString(), ref sc);
            }
            catch (Exception ex)
            {
                ErrMess = ex.ToString();
                res = false;
            }
            return res;
        }


        #endregion
        protected override string BuildDateToSQL(DateTime dt)
        {
            // The format is zero-padded, so month 3 and day 5 give "-03-05"; the time of day is
            // dropped.
            return dt.ToString("yyyy-MM-dd");
        }

        #region read methods

        public override List<string> GetProcedureDescriptions()
        {
            string sql = "SELECT ReqProcCode,RequestedProcedureDescription FROM REQUESTED_PROCEDURE_CODES ORDER BY RequestedProcedureDescription asc";
            List<string> ls = new List<string>();
            // The first item is an empty string, ahead of the descriptions in ascending order.
            ls.Add("");
            try
            {
                MySqlCommand cmd = new MySqlCommand(sql, _connection);
                MySqlDataReader res = cmd.ExecuteReader();
                while (res.Read())
                {
                    ls.Add(res["RequestedProcedureDescription"].ToString());
                }
                res.Close();

            }
            catch (Exception )
            {

            }
            // Errors are swallowed, so a failed query returns the list as far as it got, at least
            // the leading empty string.
            return ls;
        }
        public override MWLList GetMWLList(MWLSearchParemeters searchParams)
        {
            StringBuilder sb = new StringBuilder();
            List<MySqlParameter> prms = new List<MySqlParameter>();
            sb.AppendLine("SELECT patId, patient_id, patient_name, birth_date, sex, phone_number, address, reqProcId, study_instance_uid, ");
            sb.AppendLine("req_proc_desc, RPID, servReqId, accession_number, referring_physicians_names, requesting_physician, requesting_service,");
            sb.AppendLine("shedStepId, modality, scheduled_station_ae_title, start_date_time, perf_phys_name, sched_proc_step_desc, sched_proc_step_id, ");
            sb.AppendLine("pps_start_datetime, pps_end_datetime, performed_station_ae_title, pps_status, pps_desc");
            sb.AppendLine("FROM WORKLIST_VIEW");
            // s collects the WHERE conditions. Each later branch adds " AND " only when s already
            // holds a condition, so the first condition has no leading AND.
            string s = string.Empty;
            if (searchParams.AccessionNumber != string.Empty)
            {
                s = "(accession_number LIKE @accession_number)";
                // Text filters are prefix matches: "SMI" becomes the pattern "SMI%", and any % or
                // _ typed into the filter also acts as a LIKE wildcard.
                prms.Add(new MySqlParameter("@accession_number", searchParams.AccessionNumber + "%"));
            }
            if (searchParams.PatientName != string.Empty)
            {
                if (s != string.Empty) { s += " AND "; }
                s += "(patient_name LIKE @patient_name)";
                prms.Add(new MySqlParameter("@patient_name", searchParams.PatientName + "%"));
            }
            if (searchParams.InternalId != string.Empty)
            {
                if (s != string.Empty) { s += " AND "; }
                s += "(patient_id LIKE @patient_id)";
                prms.Add(new MySqlParameter("@patient_id", searchParams.InternalId + "%"));
            }
            if (searchParams.ScheduledStationAETitle != string.Empty)
            {
                if (s != string.Empty) { s += " AND "; }
                s += "(scheduled_station_ae_title LIKE @scheduled_station_ae_title)";
                prms.Add(new MySqlParameter("@scheduled_station_ae_title", searchParams.ScheduledStationAETitle + "%"));
            }
            if (searchParams.RequestedProcedureDescription != string.Empty)
            {
                if (s != string.Empty) { s += " AND "; }
                s += "(req_proc_desc LIKE @req_proc_desc)";
                prms.Add(new MySqlParameter("@req_proc_desc", searchParams.RequestedProcedureDescription + "%"));
            }
            if (searchParams.Modality != string.Empty)
            {
                if (s != string.Empty) { s += " AND "; }
                // Modality is matched exactly, not as a prefix.
                s += "(modality = @modality)";
                prms.Add(new MySqlParameter("@modality", searchParams.Modality ?? string.Empty));
            }
            if (searchParams.status != string.Empty && searchParams.status != "Everything")
            {
                if (s != string.Empty) { s += " AND "; }
                // "Awaiting" selects rows with no performed step at all, so it adds no parameter.
                if (searchParams.status == "Awaiting")
                {
                    s += "(pps_status IS NULL)";
                }
                else
                {
                    s += "(pps_status = @pps_status)";
                    prms.Add(new MySqlParameter("@pps_status", searchParams.status ?? string.Empty));
                }
            }

            // Explicit dates take precedence: when either bound is set, Period is ignored.
            if (searchParams.IsFromDate || searchParams.IsToDate)
            {
                if (searchParams.IsFromDate)
                {
                    if (s != string.Empty) { s += " AND "; }
                    // The dates are inlined as yyyy-MM-dd literals and compared on their date part
                    // only, so both bounds are inclusive.
                    s += "date(start_date_time) >= date('" + searchParams.FromDate.ToString("yyyy-MM-dd") + "')";
                }
                if (searchParams.IsToDate)
                {
                    if (s != string.Empty) { s += " AND "; }
                    s += "date(start_date_time) <= date('" + searchParams.ToDate.ToString("yyyy-MM-dd") + "')";
                }
            }
            else if (searchParams.Period != SearchPeriod.None)
            {
                if (s != string.Empty) { s += " AND "; }
                // day is how many days back from today the window starts; a period with no case
                // below leaves it at 0, which gives today only.
                int day = 0;
                switch (searchParams.Period)
                {
                    case SearchPeriod.ThisWeek:
                        // ThisWeek covers today plus the six days before it.
                        day = 6;
                        break;
                    case SearchPeriod.ThisMonth:
                        // This is a rolling window, not the calendar month: in a 30-day month it
                        // covers today and the 29 days before.
                        day = DateTime.DaysInMonth(DateTime.Now.Year, DateTime.Now.Month) - 1;
                        break;
                    case SearchPeriod.ThisYear:
                        // ThisYear reaches back 365 days, which is 366 days including today.
                        day = 365;
                        break;
                }
                DateTime endDate = System.DateTime.Now;
                DateTime startDate = endDate.AddDays(-day);
                s += "date(start_date_time) <= date('" + endDate.ToString("yyyy-MM-dd") + "')";
                // This condition follows the closing parenthesis of the previous one directly,
                // with no space before AND.
                s += "AND date(start_date_time) >= date('" + startDate.ToString("yyyy-MM-dd") + "')";
            }


            if (s != string.Empty)
            {
                sb.AppendLine("WHERE " + s + " ");
            }
            sb.AppendLine("ORDER BY patient_name");

            // The parameters collected alongside s are bound to the adapter's select command;
            // "MWL" only names the table.
            return new MWLList(GetTable("MWL", sb.ToString(), prms.ToArray()));
        }

        private DataTable GetTable(string tablename, string sql, params MySqlParameter[] parameters)
        {
            DataTable dt = new DataTable();
            // The adapter uses the shared connection, which is already open, so Fill leaves it
            // open afterwards.
            MySqlDataAdapter da = new MySqlDataAdapter(sql, _connection);
            if (parameters != null && parameters.Length > 0)
            {
                da.SelectCommand.Parameters.AddRange(parameters);
            }
            da.Fill(dt);
            dt.TableName = tablename;
            return dt;
        }
        #endregion
        ~MWL_MYSQL_DAL()
        {
            try
            {
                // Runs only when the garbage collector finalizes the object, so the shared
                // connection stays open until then; a failure to close is reported in a message
                // box.
                _connection.Close();
            }
            catch (MySqlException mySQLException)
            {
                MessageBox.Show(mySQLException.Message);
            }
        }
    }
}
