/*
 * Static helpers that open SQL Server connections, load query results into DataTables, run
 * non-query statements and manage one shared transaction. Most helpers come in two forms: one uses
 * the static ConnectionString and the other takes an explicit connection string. StartTransaction
 * stores the transaction it begins in the static trans field and returns a command bound to it.
 * CommitTransaction or RollbackTransaction must then follow, and each reads the connection from
 * trans and closes it. The row lookups build a select statement by string concatenation, pass it
 * to GetTable, and turn errors into null or an empty string.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace HL7MAPPING
{
    public static class SQLDataLayer
    {
        /// <summary>
        /// Used by every overload that takes no connection string, so it must be set before
        /// OpenSQLConnection(), StartTransaction, the two-argument GetTable, the row lookups or the
        /// one-argument ExecuteQuery are called.
        /// </summary>
        public static string ConnectionString;
        /// <summary>
        /// Holds the one transaction the class tracks: StartTransaction overwrites it, and
        /// CommitTransaction and RollbackTransaction act on whatever it currently holds, so only
        /// one transaction can be managed through this class at a time.
        /// </summary>
        public static SqlTransaction trans;

        #region Database Open Connection Functions
        public static SqlConnection OpenSQLConnection()
        {
            // This function opens SQL connection with ConnectionString property.
            try
            {
                return OpenSQLConnection(ConnectionString);
            }
            catch (Exception ex)
            {
                // The overload below already wraps its errors in ApplicationException, so this
                // wraps the message a second time; only the message text survives, not the
                // original exception type or stack trace.
                throw new System.ApplicationException(ex.Message);
            }
        }
        public static SqlConnection OpenSQLConnection(string ConnStr)
        {
            // THis function opens SQL connection with ConnStr.
            try
            {
                SqlConnection conn = new SqlConnection();
                conn.ConnectionString = ConnStr;
                conn.Open();
                // The caller owns the open connection and must close or dispose it; the helpers in
                // this class do so with using blocks or through CommitTransaction and
                // RollbackTransaction.
                return conn;
            }
            catch (Exception ex)
            {
                throw new System.ApplicationException(ex.Message);
            }
        }

        public static SqlCommand StartTransaction()
        {
            // This function start SQL transaction.
            SqlConnection conn;
            conn = OpenSQLConnection();
            // The transaction is saved in the static field before the command is created, so
            // CommitTransaction and RollbackTransaction can later find both it and its connection
            // without the caller passing anything back. The string is the transaction name given
            // to SQL Server.
            trans = conn.BeginTransaction("InsertMessage");
            SqlCommand cmd = conn.CreateCommand();
            cmd.Transaction = trans;
            // The connection stays open after return and is closed only by CommitTransaction or
            // RollbackTransaction.
            return cmd;
        }

        public static void CommitTransaction()
        {
            // This function Commit a SQL transaction and closes its connection.
            SqlConnection conn = null;
            try
            {
                // The connection is read before Commit because a committed or rolled-back
                // SqlTransaction no longer reports its connection, and the finally block would
                // then have nothing to close.
                conn = trans.Connection;
                trans.Commit();
            }
            catch (Exception eComm)
            {
                // On a failed commit the rollback is tried first; if it also fails, its error is
                // thrown instead and the commit error is lost. RollbackTransaction closes the
                // connection itself, and the second Close in the finally block does nothing on an
                // already closed connection.
                try
                {
                    // Attempt to roll back the transaction.
                    RollbackTransaction();
                }
                catch (Exception eRoll)
                {
                    throw new System.ApplicationException(eRoll.Message);
                }
				
				
                throw new System.ApplicationException(
					"Commit Exception Type: " + eComm.GetType() + System.Environment.NewLine + " Message: " + eComm.Message);
            }
            finally
            {
                if (conn != null)
                    conn.Close();
            }
        }

        public static void RollbackTransaction()
        {
            // This function Rollback a SQL transaction and closes its connection.
            SqlConnection conn = null;
            try
            {
                // As in CommitTransaction, the connection must be captured before Rollback so that
                // it can still be closed afterwards.
                conn = trans.Connection;
                trans.Rollback();
            }
            catch (Exception ex)
            {
                throw new System.ApplicationException(
                    "Rollback Exception Type: " + ex.GetType() + System.Environment.NewLine + " Message: " + ex.Message);
            }
            finally
            {
                if (conn != null)
                    conn.Close();
            }
        }

        #endregion

        #region Database Query Fundtion
        public static DataTable GetTable(string TblName, string SQLText)
        {
            // This function return a table with SQL Query and connectionString property.
            using (SqlConnection conn = OpenSQLConnection())
            {
                DataTable dt = new DataTable(TblName);
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = SQLText;
                // Load reads every row before the using block disposes the connection, so the
                // returned table needs no open connection.
                dt.Load(cmd.ExecuteReader());

                return dt;
            }
        }
        public static DataTable GetTable(string TblName, string SQLText, string ConnStr)
        {
            // This function return a table with SQL Query and connstr.
            using (SqlConnection conn = new SqlConnection())
            {
                // Unlike the overload above, this one opens its own connection from ConnStr, and
                // open errors reach the caller unwrapped.
                conn.ConnectionString = ConnStr;
                conn.Open();
                DataTable dt = new DataTable(TblName);
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = SQLText;
                dt.Load(cmd.ExecuteReader());

                return dt;
            }
        }

        public static DataRow GetOneDataRow(string TblName, string WhereField, string WhereValue)
        {
            // This function reutrn one row with tablename, and where field name, and value.

            DataTable dt;
            DataRow dr;
            try
            {


                // The statement is plain text. For TblName "Patients", WhereField "Id" and
                // WhereValue "7" it becomes select * from Patients where Id=7, so a text value
                // must be passed with its own quotes, for example "'abc'".
                string Stmt = "select * from " + TblName + " where " + WhereField + "=" + WhereValue;
                dt = GetTable(TblName, Stmt);


                // Only the first row is returned when several match. An empty result and any
                // exception both give null, so callers cannot tell a missing row from a failed
                // query.
                if (dt != null && dt.Rows.Count > 0)
                {
                    dr = dt.Rows[0];

                }
                else
                    dr = null;
            }
            catch (Exception)
            {
                dr = null;
            }
            return dr;

        }
        public static string GetSingleValue(string TblName, string ValueFldName, string WhereField, string WhereValue)
        {


            // строит запрос вида:
            // select Нужное значение from Имя Таблицы where Имя поля для поиска = Его значение
            // Например: select SummaryEvent from History where EventID=3 - выдаст значение из поля SummaryEvent 
            // строки с EventID=3
            // use with caution if the row is multivalued

            try
            {


                DataRow dr = GetOneDataRow(TblName, WhereField, WhereValue);

                // A null row, a DBNull field, or any exception all give an empty string. That
                // includes a ValueFldName that the table does not contain, whose indexer throws.
                if (dr != null && dr[ValueFldName] != System.DBNull.Value)
                {
                    return dr[ValueFldName].ToString();
                }
                else
                    return "";
            }
            catch (Exception)
            {
                return "";
            }


        }

        public static DataRowCollection GetDataRowsSet(string TblName, string WhereField, string WhereValue)
        {
            // This function return DataRowsSet with tablename, and where field name, and value.

            DataTable dt;
            DataRowCollection dr;
            try
            {


                string Stmt = "select * from " + TblName + " where " + WhereField + "=" + WhereValue;
                dt = GetTable(TblName, Stmt);


                // Returns the Rows of a fresh table, or null when nothing matched or the query
                // failed, so callers must check for null rather than expect an empty collection.
                if (dt != null && dt.Rows.Count > 0)
                {
                    dr = dt.Rows;

                }
                else
                    dr = null;
            }
            catch (Exception)
            {
                dr = null;
            }
            return dr;

        }

        #endregion

        #region Database Transactions with Database
        public static void ExecuteQuery(string SQLText)
        {
            // This function executes Delete, insert and update queries with ConnectionString property.
            try
            {


                // A fresh connection is opened and disposed for each call, so the statement
                // commits on its own and takes no part in the transaction started by
                // StartTransaction.
                using (SqlConnection conn = OpenSQLConnection())
                {
                    SqlCommand cmd = conn.CreateCommand();
                    cmd.CommandText = SQLText;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {

                throw new System.ApplicationException(ex.Message);
            }

        }
        public static void ExecuteQuery(string SQLText, string ConnStr)
        {
            // This function executes Delete, insert and update queries with connstr.
            try
            {


                // Opens its own connection from ConnStr; failures to open or to execute are both
                // rewrapped as ApplicationException carrying only the message.
                using (SqlConnection conn = new SqlConnection())
                {
                    conn.ConnectionString = ConnStr;
                    conn.Open();
                    SqlCommand cmd = conn.CreateCommand();
                    cmd.CommandText = SQLText;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {

                throw new System.ApplicationException(ex.Message);
            }

        }
        #endregion


        #region Some other usefull func

        public static string BuildDateToSQL(DateTime dt)
        {
            // Parts are not zero-padded: a minute of 7 appears as "7", not "07". Second.ToString()
            // is never empty, so this path always includes seconds.
            return BuildDateToSQLFromValues(dt.Day.ToString(),
                                         dt.Month.ToString(),
                                         dt.Year.ToString(),
                                         dt.Hour.ToString(),
                                         dt.Minute.ToString(),
                                         dt.Second.ToString());
        }

        public static string BuildDateToSQLFromValues(string pDay, string pMonth, string pYear,
                                                        string pHour, string pMinute, string pSecond)
        {
            // this function builds date string and convert it to sql format:

            string sReturnValue = pDay + "/" +
                                        pMonth + "/" +
                                        pYear + " " +
                                        pHour + ":" +
                                        pMinute;

            // An empty pSecond leaves the time at hours and minutes only.
            if (pSecond != "")
                sReturnValue = sReturnValue + ":" + pSecond;

            // The result is SQL expression text, not a value, and is meant to be spliced into a
            // statement. Style 103 makes CONVERT read the text day first, then month, then year,
            // matching the order built above.
            sReturnValue = "convert(DATETIME,'" + sReturnValue + "',103)";

            return sReturnValue;

        }
        #endregion

    }
}
