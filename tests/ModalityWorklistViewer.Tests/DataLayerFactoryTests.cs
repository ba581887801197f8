/*
 * Checks which data layer MWL_DAL_FACTORY returns for a provider name, and whether that layer
 * connects. It covers a SQLite file filled by direct SQL, a SQL Server that is not there, and an
 * unknown name.
 */
using Xunit;

namespace ModalityWorklistViewer.Tests
{
    public class DataLayerFactoryTests
    {
        [Fact]
        public void SqliteProviderListsTheWorklistOfTheDatabase()
        {
            string connectionString = WorklistDatabase.NewSqlite();
            // Rows as another program would put them in.
            WorklistDatabase.ExecuteSqlite(connectionString,
                "INSERT INTO N_PATIENT VALUES (1,'Doe^John','P100','555','Main St','1970-05-01','M');" +
                "INSERT INTO SERVICE_REQUEST VALUES (1,'ACC1','Ref','Req','Radiology');" +
                "INSERT INTO REQUESTED_PROCEDURE VALUES (1,'1','1.2.3','CT Head',1,1);" +
                "INSERT INTO SCHED_PROC_STEP VALUES (1,'1','CT','CT01','2026-12-13',NULL,'Perf','Step',1);");

            // The provider name is "SQLite", with this exact case.
            MWL_DAL dal = MWL_DAL_FACTORY.createDataLayer(connectionString, "SQLite");

            Assert.IsType<MWL_SQLITE_DAL>(dal);
            Assert.True(dal.ConnectionValid);
            MWLEntry entry = Assert.Single(dal.GetMWLList(new MWLSearchParemeters()).MWLEntries);
            Assert.Equal("Doe^John", entry.PatientName);
            Assert.Equal("CT Head", entry.ReqProcDesc);
            Assert.Equal("CT", entry.Modality);
            // With no performed step stored for the scheduled step, the status reads as an empty
            // string.
            Assert.Equal("", entry.pps_status);
        }

        [Fact]
        public void SqlClientProviderReportsThatNoSqlServerAnswers()
        {
            // No SQL Server runs here: the SQL Server data layer's connection fails.
            MWL_DAL dal = MWL_DAL_FACTORY.createDataLayer(
                "Server=localhost;Database=mwl;User Id=mwl;Password=mwl;Connect Timeout=1", "System.Data.SqlClient");

            Assert.IsType<MWL_MSSQL_DAL>(dal);
            // The factory still returns a layer when it cannot connect; ConnectionValid reports
            // the failure instead.
            Assert.False(dal.ConnectionValid);
        }

        [Fact]
        public void UnknownProviderGivesNoDataLayer()
        {
            // The lower-case "sqlite" is not recognised, although "SQLite" is. The factory gives
            // null, which MainForm reports as an unknown provider.
            Assert.Null(MWL_DAL_FACTORY.createDataLayer("Data Source=mwl.db;Version=3", "sqlite"));
        }
    }
}
