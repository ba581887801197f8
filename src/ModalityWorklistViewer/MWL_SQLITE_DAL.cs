/*
 * Stores and queries modality worklist entries in a SQLite database file, where each entry spans
 * four tables: a patient row, a service request, a requested procedure and a scheduled procedure
 * step. The constructor opens one connection that every method then shares, and only the finalizer
 * closes it. Writes go through execute_non_query, which reports failure through ref flags instead
 * of throwing, so each public method returns a true/false result and an error message to its
 * caller. Reads go through GetTable, and GetMWLList turns the search parameters into a filtered
 * query over WORKLIST_VIEW.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SQLite;


namespace ModalityWorklistViewer
{
    /// <summary>
    /// SQLite implementation of MWL_DAL. Callers should check ConnectionValid before use, because a
    /// failed constructor leaves the connection unset.
    /// </summary>
    public class MWL_SQLITE_DAL : MWL_DAL
    {
        /// <summary>
        /// Full connection string as given to the constructor; it is passed unchanged to
        /// SQLiteConnection.
        /// </summary>
        string _ConnStr = null;

        /// <summary>
        /// The single open connection used by every query, insert, update and delete in this class.
        /// </summary>
        private SQLiteConnection db;

        /// <summary>
        /// Takes the database path from the connection string by splitting on '=' and ';' and using
        /// the second piece, so the first key must be the data source. For "Data
        /// Source=mwl.db;Version=3" the pieces are "Data Source", "mwl.db", "Version", "3" and the
        /// path is "mwl.db". A missing file, or any open failure, shows a message box and leaves
        /// ConnectionValid false instead of throwing.
        /// </summary>
        public MWL_SQLITE_DAL(string connectionString)
        {
            this._ConnStr = connectionString;
            string[] sp = connectionString.Split('=', ';');
            string path = sp[1];
            try
            {
                // Set to false first so that any exception below leaves the object marked as
                // unusable.
                this.ConnectionValid = false;
                if (!System.IO.File.Exists(path))
                {
                    // Raised by hand so that a missing file goes through the same message box path
                    // as a failed open.
                    throw new System.Data.SQLite.SQLiteException("missing database");
                }
                db = new SQLiteConnection(_ConnStr);
                db.Open();
                this.ConnectionValid = true;
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show("Exception: " + e.Message + "\n");
            }
        }

        /// <summary>
        /// Null values are sent as an empty string, so null properties end up stored as '' rather
        /// than SQL NULL.
        /// </summary>
        private static SQLiteParameter Param(string name, object value)
        {
            return new SQLiteParameter(name, value ?? string.Empty);
        }

        /// <summary>
        /// Overload for statements without parameters; passes an empty parameter array.
        /// </summary>
        void execute_non_query(string sql, ref bool Res, ref string ErrMess)
        {
            execute_non_query(sql, ref Res, ref ErrMess, new SQLiteParameter[0]);
        }

        /// <summary>
        /// Runs one command, which may hold several statements separated by ';'. On failure it sets
        /// Res to false and stores the message, but it never sets Res back to true. A failure in an
        /// earlier call therefore stays visible after later calls succeed, which is how the
        /// multi-step methods collect their overall result.
        /// </summary>
        void execute_non_query(string sql, ref bool Res, ref string ErrMess, params SQLiteParameter[] parameters)
        {
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(sql, db))
                {
                    cmd.Parameters.AddRange(parameters);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                ErrMess = e.Message;
                Res = false;
            }
        }

        /// <summary>
        /// Adds one worklist entry across four tables in one transaction, which is rolled back
        /// when any step fails. When IsDuplicate is true, the patient row
        /// already exists and newEntry.PatId must hold its row id. Each LastInsertRowId read must
        /// directly follow the insert it belongs to, because the next insert overwrites it.
        /// </summary>
        public override bool InsertNewMWLRows(MWLEntry newEntry, bool IsDuplicate,  ref string ErrMess)
        {
            bool Res = true;
            ErrMess = string.Empty;

            string patId = "";
            SQLiteTransaction transaction = null;
            try
            {
                transaction = db.BeginTransaction();
                StringBuilder sql = new StringBuilder();
                string reqProcID = null;
                string shedStepID = null;

                // When IsDuplicate is true no patient is inserted, so patId stays empty and
                // newEntry.PatId is used further down.
                if (!IsDuplicate)
                {
                    sql.AppendLine("INSERT INTO N_PATIENT");
                    sql.AppendLine("(patient_name,patient_id,phone_number,address,birth_date,sex) VALUES ");
                    sql.AppendLine("(@patient_name,@patient_id,@phone_number,@address,@birth_date,@sex); ");
                    execute_non_query(sql.ToString(), ref Res, ref ErrMess,
                        Param("@patient_name", newEntry.PatientName),
                        Param("@patient_id", newEntry.PatientId),
                        Param("@phone_number", newEntry.PhoneNo),
                        Param("@address", newEntry.Address),
                        Param("@birth_date", BuildDateToSQL(newEntry.PatientBirthDateDT)),
                        Param("@sex", newEntry.PatientSex));
                    sql.Clear();
                    // Read right after the patient insert. It is the row id that links the
                    // requested procedure to this patient.
                    patId = db.LastInsertRowId.ToString();

                    // With a blank patient ID, the row's own id is used as its patient_id. This
                    // UPDATE is not run yet; it goes in the same batch as the service request
                    // insert below.
                    if (newEntry.PatientId.Trim() == "")
                    {
                        sql.AppendLine("UPDATE N_PATIENT SET patient_id = " + patId + " WHERE id=" + patId + ";");
                    }
                }
            

                // Appended after any pending patient UPDATE. Because an UPDATE does not change
                // SQLite's last insert row id, the value read after this batch is the service
                // request's id.
                sql.AppendLine("INSERT INTO SERVICE_REQUEST ");
                sql.AppendLine("(accession_number,referring_physicians_names,requesting_physician,requesting_service) VALUES ");
                sql.AppendLine("(@accession_number,@referring_physicians_names,@requesting_physician,@requesting_service) ");
                execute_non_query(sql.ToString(), ref Res, ref ErrMess,
                    Param("@accession_number", newEntry.AccessionNumber),
                    Param("@referring_physicians_names", newEntry.ReferringPhysician),
                    Param("@requesting_physician", newEntry.RequestingPhysician),
                    Param("@requesting_service", newEntry.RequestingService));
                sql.Clear();

                // Row id of the service request just inserted, used as the procedure's
                // service_request_id.
                string servReqID = db.LastInsertRowId.ToString();

                sql.AppendLine("INSERT INTO REQUESTED_PROCEDURE ");
                sql.AppendLine("(study_instance_uid,req_proc_desc,service_request_id,patient_internal_id) VALUES ");
                sql.AppendLine("(@study_instance_uid,@req_proc_desc,@service_request_id,@patient_internal_id) ");
                // patient_internal_id is the existing patient row id for a duplicate, or else the
                // id read after the patient insert. Convert.ToInt64 throws on a non-numeric PatId,
                // and that is caught below.
                execute_non_query(sql.ToString(), ref Res, ref ErrMess,
                    Param("@study_instance_uid", newEntry.StudyInstanceUid),
                    Param("@req_proc_desc", newEntry.ReqProcDesc),
                    Param("@service_request_id", Convert.ToInt64(servReqID)),
                    Param("@patient_internal_id", IsDuplicate ? Convert.ToInt64(newEntry.PatId) : Convert.ToInt64(patId)));
                sql.Clear();

                // Row id of the new requested procedure. It is copied into its own req_proc_id
                // column and used as the step's req_proc_id.
                reqProcID = db.LastInsertRowId.ToString();
                
                // Runs in the same batch as the step insert below. It comes before the insert so
                // that LastInsertRowId afterwards still points to the new step.
                sql.AppendLine("UPDATE REQUESTED_PROCEDURE SET req_proc_id = " + reqProcID + " WHERE id=" + reqProcID + ";");

                sql.AppendLine("INSERT INTO SCHED_PROC_STEP ");
                sql.AppendLine("(modality,scheduled_station_ae_title,start_date_time,end_date_time,perf_phys_name,sched_proc_step_desc,req_proc_id) VALUES ");
                // end_date_time always starts as null for a new step.
                sql.AppendLine("(@modality,@scheduled_station_ae_title,@start_date_time,null, ");
                sql.AppendLine("@perf_phys_name,@sched_proc_step_desc," + reqProcID + ");");
                execute_non_query(sql.ToString(), ref Res, ref ErrMess,
                    Param("@modality", newEntry.Modality),
                    Param("@scheduled_station_ae_title", newEntry.ScheduledStationAETitle),
                    Param("@start_date_time", BuildDateToSQL(newEntry.StartDateDT)),
                    Param("@perf_phys_name", newEntry.PerformingPhysician),
                    Param("@sched_proc_step_desc", newEntry.StepDescription));
                sql.Clear();
                
                // Row id of the new scheduled step, copied into its own sched_proc_step_id by the
                // last statement.
                shedStepID = db.LastInsertRowId.ToString();
                
                sql.AppendLine("UPDATE SCHED_PROC_STEP SET sched_proc_step_id = " + shedStepID + " WHERE id=" + shedStepID + ";");
                execute_non_query(sql.ToString(), ref Res, ref ErrMess);
            }
            catch (Exception e)
            {
                ErrMess = e.Message;
                Res = false;
            }
            // Commit or rollback depends on Res, which any failed execute_non_query call has set
            // to false. So a step that failed silently still undoes the whole entry.
            if (transaction != null)
            {
                if (Res)
                    transaction.Commit();
                else
                    transaction.Rollback();
            }
            return Res;
        }

        /// <summary>
        /// Updates all four rows of an existing entry in one batch of four UPDATE statements, each
        /// matched on its table's id column. PatId, ServReqId, ReqProcId and ShedStepId are the row
        /// ids. RequiredProcedureId and StepId are the values written into req_proc_id and
        /// sched_proc_step_id. No transaction is opened here, so a failure partway through leaves
        /// the earlier statements applied.
        /// </summary>
        public override bool UpdateNewMWLRows(MWLEntry updateEntry, ref string ErrMess)
        {
            bool Res = true;
            ErrMess = string.Empty;

            try
            {
                StringBuilder sql = new StringBuilder();

                sql.AppendLine("UPDATE N_PATIENT SET ");
                sql.AppendLine("patient_id=@patient_id, ");
                sql.AppendLine("patient_name=@patient_name, ");
                sql.AppendLine("phone_number=@phone_number, ");
                sql.AppendLine("address=@address, ");
                sql.AppendLine("birth_date=@birth_date, ");
                sql.AppendLine("sex=@sex ");
                sql.AppendLine("WHERE id=@pat_row_id; ");

                sql.AppendLine("UPDATE SERVICE_REQUEST SET ");
                sql.AppendLine("accession_number=@accession_number, ");
                sql.AppendLine("referring_physicians_names=@referring_physicians_names, ");
                sql.AppendLine("requesting_physician=@requesting_physician, ");
                sql.AppendLine("requesting_service=@requesting_service ");
                sql.AppendLine("WHERE id=@serv_req_row_id; ");

                sql.AppendLine("UPDATE REQUESTED_PROCEDURE SET ");
                sql.AppendLine("study_instance_uid=@study_instance_uid, ");
                sql.AppendLine("req_proc_id=@req_proc_id, ");
                sql.AppendLine("req_proc_desc=@req_proc_desc ");
                sql.AppendLine("WHERE id=@req_proc_row_id; ");

                sql.AppendLine("UPDATE SCHED_PROC_STEP SET ");
                sql.AppendLine("modality=@modality, ");
                sql.AppendLine("scheduled_station_ae_title=@scheduled_station_ae_title, ");
                sql.AppendLine("start_date_time=@start_date_time, ");
                sql.AppendLine("perf_phys_name=@perf_phys_name, ");
                sql.AppendLine("sched_proc_step_desc=@sched_proc_step_desc, ");
                sql.AppendLine("sched_proc_step_id=@sched_proc_step_id ");
                sql.AppendLine("WHERE id=@sched_step_row_id; ");

                // One parameter set serves all four statements; SQLite matches each parameter by
                // name within the statement that uses it. Convert.ToInt64 on a non-numeric row id
                // throws before anything runs, and the catch block below turns that into a false
                // result.
                execute_non_query(sql.ToString(), ref Res, ref ErrMess,
                    Param("@patient_id", updateEntry.PatientId),
                    Param("@patient_name", updateEntry.PatientName),
                    Param("@phone_number", updateEntry.PhoneNo),
                    Param("@address", updateEntry.Address),
                    Param("@birth_date", BuildDateToSQL(updateEntry.PatientBirthDateDT)),
                    Param("@sex", updateEntry.PatientSex),
                    Param("@pat_row_id", Convert.ToInt64(updateEntry.PatId)),
                    Param("@accession_number", updateEntry.AccessionNumber),
                    Param("@referring_physicians_names", updateEntry.ReferringPhysician),
                    Param("@requesting_physician", updateEntry.RequestingPhysician),
                    Param("@requesting_service", updateEntry.RequestingService),
                    Param("@serv_req_row_id", Convert.ToInt64(updateEntry.ServReqId)),
                    Param("@study_instance_uid", updateEntry.StudyInstanceUid),
                    Param("@req_proc_id", updateEntry.RequiredProcedureId),
                    Param("@req_proc_desc", updateEntry.ReqProcDesc),
                    Param("@req_proc_row_id", Convert.ToInt64(updateEntry.ReqProcId)),
                    Param("@modality", updateEntry.Modality),
                    Param("@scheduled_station_ae_title", updateEntry.ScheduledStationAETitle),
                    Param("@start_date_time", BuildDateToSQL(updateEntry.StartDateDT)),
                    Param("@perf_phys_name", updateEntry.PerformingPhysician),
                    Param("@sched_proc_step_desc", updateEntry.StepDescription),
                    Param("@sched_proc_step_id", updateEntry.StepId),
                    Param("@sched_step_row_id", Convert.ToInt64(updateEntry.ShedStepId)));
            }
            catch (Exception e)
            {
                ErrMess = e.Message;
                Res = false;
            }
            return Res;
        }

        /// <summary>
        /// Deletes the step, the requested procedure and the service request by row id, in that
        /// order, without a transaction. The patient row is removed only when no requested
        /// procedure still refers to it. A failed delete sets Res to false but does not stop the
        /// later steps.
        /// </summary>
        public override bool DeleteMWLEntry(MWLEntry deleteEntry, ref string ErrMess)
        {
            bool Res = true;
            ErrMess = string.Empty;
            try
            {
                StringBuilder sql = new StringBuilder();

                sql.AppendLine("DELETE FROM SCHED_PROC_STEP ");
                sql.AppendLine("WHERE id=@id ");
                execute_non_query(sql.ToString(), ref Res, ref ErrMess, Param("@id", Convert.ToInt64(deleteEntry.ShedStepId)));
                sql.Clear();


                sql.AppendLine("DELETE FROM REQUESTED_PROCEDURE ");
                sql.AppendLine("WHERE id=@id ");
                execute_non_query(sql.ToString(), ref Res, ref ErrMess, Param("@id", Convert.ToInt64(deleteEntry.ReqProcId)));
                sql.Clear();

                sql.AppendLine("DELETE FROM SERVICE_REQUEST ");
                sql.AppendLine("WHERE id=@id ");
                execute_non_query(sql.ToString(), ref Res, ref ErrMess, Param("@id", Convert.ToInt64(deleteEntry.ServReqId)));
                sql.Clear();

                // Runs after this entry's own procedure is deleted, so only other procedures
                // count. A patient with two entries keeps their row when the first entry is
                // deleted.
                DataTable dt = this.GetTable("REQUESTED_PROCEDURE", "select * from REQUESTED_PROCEDURE where patient_internal_id=@id",
                    Param("@id", Convert.ToInt64(deleteEntry.PatId)));

                // An empty result means this was the patient's last entry, so the patient row can
                // go.
                if (dt.Rows.Count == 0)
                {
                    sql.AppendLine("DELETE FROM N_PATIENT ");
                    sql.AppendLine("WHERE id=@id ");
                    execute_non_query(sql.ToString(), ref Res, ref ErrMess, Param("@id", Convert.ToInt64(deleteEntry.PatId)));
                }
            }
            catch (Exception e)
            {
                ErrMess = e.Message;
                Res = false;
            }
            return Res;
        }

        /// <summary>
        /// Dates are stored as text with year, month and day only; any time of day is dropped. This
        /// matches the date() comparisons used in GetMWLList.
        /// </summary>
        protected override string BuildDateToSQL(DateTime dt)
        {
            return dt.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// Returns the procedure descriptions sorted ascending, with an empty string first. Any
        /// error is ignored, and whatever was read up to that point is returned, which can be just
        /// the empty entry.
        /// </summary>
        public override List<string> GetProcedureDescriptions()
        {
            string sql = "SELECT ReqProcCode,RequestedProcedureDescription FROM REQUESTED_PROCEDURE_CODES ORDER BY RequestedProcedureDescription asc";
            List<string> l = new List<string>();
            l.Add("");
            try
            {
                SQLiteCommand cmd = new SQLiteCommand(sql, db);
                SQLiteDataReader r = cmd.ExecuteReader();
                while (r.Read())
                {
                    l.Add(r["RequestedProcedureDescription"].ToString());
                }
                r.Close();
            }
            catch (Exception)
            {
            }
            return l;
        }

        /// <summary>
        /// Builds WHERE clauses joined by AND, one for each search field that is not empty, and
        /// returns the matching view rows sorted by patient name. Text fields match by prefix,
        /// because '%' is appended to the value: "SM" matches "SMITH". An empty search returns
        /// every row.
        /// </summary>
        public override MWLList GetMWLList(MWLSearchParemeters searchParams)
        {

            StringBuilder sql = new StringBuilder();
            sql.AppendLine("SELECT patId, patient_id, patient_name, birth_date, sex, phone_number, address, reqProcId, study_instance_uid, ");
			sql.AppendLine("req_proc_desc, RPID, servReqId, accession_number, referring_physicians_names, requesting_physician, requesting_service,");
			sql.AppendLine("shedStepId, modality, scheduled_station_ae_title, start_date_time, perf_phys_name, sched_proc_step_desc, sched_proc_step_id,");
			sql.AppendLine("pps_start_datetime, pps_end_datetime, performed_station_ae_title, pps_status, pps_desc");
			sql.AppendLine("FROM WORKLIST_VIEW");

            string where = string.Empty;
            List<SQLiteParameter> parameters = new List<SQLiteParameter>();

            if (searchParams.AccessionNumber != string.Empty)
            {
                where = "(accession_number LIKE @accession_number)";
                parameters.Add(Param("@accession_number", searchParams.AccessionNumber + "%"));
            }

            if (searchParams.PatientName != string.Empty)
            {
                if (where != string.Empty)
                {
                    where += " AND ";
                }
                where += "(patient_name LIKE @patient_name)";
                parameters.Add(Param("@patient_name", searchParams.PatientName + "%"));
            }

            if (searchParams.InternalId != string.Empty)
            {
                if (where != string.Empty)
                {
                    where += " AND ";
                }
                where += "(patient_id LIKE @patient_id)";
                parameters.Add(Param("@patient_id", searchParams.InternalId + "%"));
            }

            if (searchParams.ScheduledStationAETitle != string.Empty)
            {
                if (where != string.Empty)
                {
                    where += " AND ";
                }
                where += "(scheduled_station_ae_title LIKE @scheduled_station_ae_title)";
                parameters.Add(Param("@scheduled_station_ae_title", searchParams.ScheduledStationAETitle + "%"));
            }

            if (searchParams.RequestedProcedureDescription != string.Empty)
            {
                if (where != string.Empty)
                {
                    where += " AND ";
                }
                where += "(req_proc_desc LIKE @req_proc_desc)";
                parameters.Add(Param("@req_proc_desc", searchParams.RequestedProcedureDescription + "%"));
            }

            if (searchParams.Modality != string.Empty)
            {
                if (where != string.Empty)
                {
                    where += " AND ";
                }
                where += "(modality = @modality)";
                // Modality is the only text filter that needs an exact match rather than a prefix.
                parameters.Add(Param("@modality", searchParams.Modality));
            }


            // "Everything" and an empty status both mean no status filter.
            if (searchParams.status != string.Empty && searchParams.status != "Everything")
            {
                if (where != string.Empty)
                {
                    where += " AND ";
                }
                // "Awaiting" means no performed step has been recorded yet, so pps_status is still
                // NULL. Any other value is compared exactly.
                if (searchParams.status == "Awaiting")
                    where += "(pps_status IS NULL)";
                else
                {
                    where += "(pps_status = @pps_status)";
                    parameters.Add(Param("@pps_status", searchParams.status));
                }
            }

            // Explicit from/to dates take precedence, and Period is ignored whenever either date
            // flag is set. Both bounds are inclusive and compare whole dates only, so the time
            // part of start_date_time does not matter.
            if (searchParams.IsFromDate || searchParams.IsToDate)
            {
                if (searchParams.IsFromDate)
                {
                    if (where != string.Empty)
                    {
                        where += " AND ";
                    }
                    where += "date(start_date_time) >= date('" + searchParams.FromDate.ToString("yyyy-MM-dd") + "')";
                }
                
                if (searchParams.IsToDate)
                {
                    if (where != string.Empty)
                    {
                        where += " AND ";
                    }
                    where += "date(start_date_time) <= date('" + searchParams.ToDate.ToString("yyyy-MM-dd") + "')";
                }
            }
            else if (searchParams.Period != SearchPeriod.None) // SEARCH BY PERIOD
            {
                if (where != string.Empty)
                {
                    where += " AND ";
                }
                // The window covers the past days plus today. ThisWeek gives 6 days back, so 7
                // days in all. In a 30-day month, ThisMonth gives 29 back, so 30 days. ThisYear
                // gives 365 back, so 366 days. Any other Period value leaves days at 0, which
                // matches today only.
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
                // The window is relative to now, not to calendar boundaries: ThisMonth ends today
                // and reaches back one month's length, not to the first of the month.
                DateTime ToDate = DateTime.Now;
                DateTime FromDate = ToDate.AddDays(-days);
                where += "date(start_date_time) <= date('" + ToDate.ToString("yyyy-MM-dd") + "')";
                where += "AND date(start_date_time) >= date('" + FromDate.ToString("yyyy-MM-dd") + "')";
            }

            if (where != string.Empty)
            {
                sql.AppendLine("WHERE " + where + " ");
            }
            
            sql.AppendLine("ORDER BY patient_name");
            // The same parameter list built above is passed on, so each placeholder in the WHERE
            // text has a matching value.
            return new MWLList(this.GetTable("MWL", sql.ToString(), parameters.ToArray()));
        }


        /// <summary>
        /// Overload for queries without parameters.
        /// </summary>
        private DataTable GetTable(string tablename, string sql)
        {
            return GetTable(tablename, sql, new SQLiteParameter[0]);
        }

        /// <summary>
        /// Fills a new DataTable from the query and gives it the requested table name. The rows are
        /// then accepted one by one, so all of them end in the Unchanged state and the table
        /// reports no pending changes to whoever edits it next.
        /// </summary>
        private DataTable GetTable(string tablename, string sql, params SQLiteParameter[] parameters)
        {

            SQLiteCommand command = new SQLiteCommand(sql, db);
            command.Parameters.AddRange(parameters);
            SQLiteDataAdapter adapter = new SQLiteDataAdapter(command);

            DataTable dt = new DataTable();
            adapter.AcceptChangesDuringFill = false;
            adapter.Fill(dt);
            dt.TableName = tablename;
            foreach (DataRow r in dt.Rows)
            {
                r.AcceptChanges();
            }

            return dt;
        }

        /// <summary>
        /// Closes the shared connection when the object is collected. Exceptions are swallowed,
        /// including the one raised when the constructor never opened a connection and db is still
        /// null.
        /// </summary>
        ~MWL_SQLITE_DAL()
        {
            try
            {
                this.db.Close();
            }
            catch (Exception)
            { }
        }
    }
}
