/*
 * Runs the same worklist checks against each database back end through MWL_DAL_FACTORY. The base
 * class writes entries through the data layer and reads them back with search parameters. It uses
 * a plain connection from Connect to add rows the viewer never writes, and to count table rows
 * after deletes and failed writes. The subclasses make a new database for each test and set Dal in
 * their constructors. They also add checks that a failed write is undone as a whole on their own
 * back end.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using Xunit;

namespace ModalityWorklistViewer.Tests
{
    /// <summary>
    /// The worklist jobs, run against each back end through MWL_DAL_FACTORY as MainForm calls it;
    /// each subclass hands in a new, empty database of its kind.
    /// </summary>
    public abstract class WorklistTests
    {
        /// <summary>
        /// These are read once, when the class loads. They give two start dates ten days apart.
        /// </summary>
        protected static readonly DateTime Today = DateTime.Today;
        protected static readonly DateTime TenDaysAgo = DateTime.Today.AddDays(-10);

        /// <summary>
        /// Each subclass constructor sets this. xUnit makes a new instance for each test, so each
        /// test gets its own database.
        /// </summary>
        protected MWL_DAL Dal;

        /// <summary>A new, open connection to the test's database, outside the data layer.</summary>
        protected abstract DbConnection Connect();

        /// <summary>Runs SQL as the worklist server would, outside the viewer.</summary>
        protected void Execute(string sql)
        {
            // A separate connection writes rows the way another program would, outside the data
            // layer.
            using (DbConnection connection = Connect())
            {
                DbCommand command = connection.CreateCommand();
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>The number of rows in a table.</summary>
        protected long Count(string table)
        {
            using (DbConnection connection = Connect())
            {
                DbCommand command = connection.CreateCommand();
                command.CommandText = "SELECT COUNT(*) FROM " + table;
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Only the seven parameters vary. Every entry has birth date 1970-05-01 and Study Instance
        /// UID "2.25.1".
        /// </summary>
        protected static MWLEntry NewEntry(string name, string patientId, string accession, string modality,
            string station, string procedure, DateTime start)
        {
            return new MWLEntry(name, patientId, "555-0100", "Main St 1", accession, new DateTime(1970, 5, 1), "M",
                "Radiology", "Ref^Doc", "Req^Doc", "2.25.1", procedure, modality, station, start, "Perf^Doc", "Step");
        }

        protected void Add(string name, string patientId, string accession, string modality, string station,
            string procedure, DateTime start)
        {
            string error = null;
            // A refused insert fails the test, with the data layer's error as the message.
            Assert.True(Dal.InsertNewMWLRows(NewEntry(name, patientId, accession, modality, station, procedure, start), false, ref error), error);
        }

        protected List<MWLEntry> List(Action<MWLSearchParemeters> set)
        {
            MWLSearchParemeters searchParams = new MWLSearchParemeters();
            set(searchParams);
            return Dal.GetMWLList(searchParams).MWLEntries;
        }

        protected string[] Names(Action<MWLSearchParemeters> set)
        {
            MWLSearchParemeters searchParams = new MWLSearchParemeters();
            set(searchParams);
            return Names(searchParams);
        }

        protected string[] Names(MWLSearchParemeters searchParams)
        {
            return Dal.GetMWLList(searchParams).MWLEntries.Select(e => e.PatientName).ToArray();
        }

        /// <summary>
        /// Doe is CT/CT01/ACC1/P100 with a start today. Roe is MR/MR01/BCC2/P200 with a start ten
        /// days ago. They differ in every filtered field.
        /// </summary>
        private void AddTwoPatients()
        {
            Add("Doe^John", "P100", "ACC1", "CT", "CT01", "CT Head", Today);
            Add("Roe^Jane", "P200", "BCC2", "MR", "MR01", "MR Brain", TenDaysAgo);
        }

        [Fact]
        public void NewPatientWithABlankIdGetsItsRowId()
        {
            // With a blank patient ID, the entry's PatientId reads back as its PatId.
            Add("Doe^John", "", "ACC1", "CT", "CT01", "CT Head", Today);

            MWLEntry entry = Assert.Single(List(p => { }));
            Assert.Equal(entry.PatId, entry.PatientId);
            Assert.Equal("2.25.1", entry.StudyInstanceUid);
            Assert.Equal(entry.ReqProcId, entry.RequiredProcedureId);
            Assert.Equal(entry.ShedStepId, entry.StepId);
        }

        [Fact]
        public void AnotherProcedureGoesToThePatientAlreadyThere()
        {
            Add("Doe^John", "P100", "ACC1", "CT", "CT01", "CT Head", Today);
            MWLEntry second = NewEntry("Doe^John", "P100", "ACC2", "MR", "MR01", "MR Brain", Today);
            // Reusing the existing PatId with isDuplicate set adds the procedure to that patient
            // without a new patient row.
            second.PatId = List(p => p.InternalId = "P100").Single().PatId;

            string error = null;
            Assert.True(Dal.InsertNewMWLRows(second, true, ref error), error);

            Assert.Equal(new[] { second.PatId, second.PatId }, List(p => { }).Select(e => e.PatId));
            Assert.Equal(1, Count("N_PATIENT"));
        }

        [Fact]
        public void AnUpdateRewritesTheEntryAndKeepsTheBirthDate()
        {
            Add("Doe^John", "P100", "ACC1", "CT", "CT01", "CT Head", Today);
            MWLEntry entry = List(p => { }).Single();
            // The apostrophe in the new name checks that quotes reach the database as typed. The
            // start date also moves back ten days.
            entry.SetValues("D'Arcy^Jim", entry.PatientId, entry.PhoneNo, entry.Address, entry.AccessionNumber,
                entry.PatientBirthDateDT, entry.PatientSex, entry.RequestingService, entry.ReferringPhysician,
                entry.RequestingPhysician, entry.StudyInstanceUid, "CT Chest", entry.Modality, entry.ScheduledStationAETitle,
                TenDaysAgo, entry.PerformingPhysician, entry.StepDescription);

            string error = null;
            Assert.True(Dal.UpdateNewMWLRows(entry, ref error), error);

            MWLEntry read = List(p => { }).Single();
            Assert.Equal("D'Arcy^Jim", read.PatientName);
            Assert.Equal("CT Chest", read.ReqProcDesc);
            Assert.Equal(TenDaysAgo, read.StartDateDT);
            // The birth date passes through the update unchanged.
            Assert.Equal(new DateTime(1970, 5, 1), read.PatientBirthDateDT);
        }

        [Fact]
        public void ThePatientGoesWithItsLastEntry()
        {
            Add("Doe^John", "P100", "ACC1", "CT", "CT01", "CT Head", Today);
            MWLEntry second = NewEntry("Doe^John", "P100", "ACC2", "MR", "MR01", "MR Brain", Today);
            second.PatId = List(p => { }).Single().PatId;
            string error = null;
            Assert.True(Dal.InsertNewMWLRows(second, true, ref error), error);

            // Deleting one of two entries leaves the patient. Deleting the last entry also removes
            // the patient and the service request.
            Assert.True(Dal.DeleteMWLEntry(List(p => p.Modality = "CT").Single(), ref error), error);
            Assert.Equal("MR Brain", List(p => { }).Single().ReqProcDesc);
            Assert.Equal(1, Count("N_PATIENT"));

            Assert.True(Dal.DeleteMWLEntry(List(p => { }).Single(), ref error), error);
            Assert.Empty(List(p => { }));
            Assert.Equal(0, Count("N_PATIENT"));
            Assert.Equal(0, Count("SERVICE_REQUEST"));
        }

        [Fact]
        public void SearchBarFieldsNarrowTheList()
        {
            AddTwoPatients();
            SearchBar bar = new SearchBar();
            bar.SetModalityCodes(new List<ModalityCodeEntry> { new ModalityCodeEntry("MR***Magnetic Resonance") });
            bar.SetProcedureDescriptions(Dal.GetProcedureDescriptions());

            Assert.Equal(new[] { "Doe^John", "Roe^Jane" }, Names(bar.GetSearchParameters()));

            // Controls are found by name, searching nested controls too.
            ComboBox procedure = (ComboBox)bar.Controls.Find("requestedProcedureDescription", true)[0];
            procedure.SelectedItem = "MR Brain";
            ((ComboBox)bar.Controls.Find("modality", true)[0]).SelectedIndex = 1;
            // Filters combine: MR procedure, MR modality and a name starting "Ro" leave only Roe.
            bar.Controls.Find("patientName", true)[0].Text = "Ro";
            Assert.Equal(new[] { "Roe^Jane" }, Names(bar.GetSearchParameters()));

            bar.Controls.Find("patientName", true)[0].Text = "Do";
            // Doe's entry is CT, so it fails the MR filters still set, and the list is empty.
            Assert.Empty(Names(bar.GetSearchParameters()));
        }

        [Fact]
        public void ProcedureDescriptionsStartWithABlankChoice()
        {
            List<string> descriptions = Dal.GetProcedureDescriptions();
            // No entry was added, so "MR Brain" comes from the database as made from its schema.
            Assert.Equal("", descriptions[0]);
            Assert.Contains("MR Brain", descriptions);
        }

        [Fact]
        public void TextFiltersMatchByPrefix()
        {
            AddTwoPatients();
            // Each text filter matches from the start of the value. "oe" matches neither "Doe" nor
            // "Roe".
            Assert.Equal(new[] { "Roe^Jane" }, Names(p => p.PatientName = "Ro"));
            Assert.Equal(new[] { "Doe^John" }, Names(p => p.InternalId = "P1"));
            Assert.Equal(new[] { "Roe^Jane" }, Names(p => p.AccessionNumber = "BC"));
            Assert.Equal(new[] { "Doe^John" }, Names(p => p.ScheduledStationAETitle = "CT"));
            Assert.Equal(new[] { "Roe^Jane" }, Names(p => p.RequestedProcedureDescription = "MR"));
            Assert.Empty(Names(p => p.PatientName = "oe"));
            // The two filters match different patients, so together they match no one.
            Assert.Empty(Names(p => { p.PatientName = "Ro"; p.InternalId = "P1"; }));
        }

        [Fact]
        public void ANameWithAnApostropheIsStoredAndFoundAsTyped()
        {
            Add("O'Brien^Pat", "P300", "ACC3", "CT", "CT01", "CT Head", Today);
            Assert.Equal(new[] { "O'Brien^Pat" }, Names(p => p.PatientName = "O'Brien"));
        }

        [Fact]
        public void ModalityMatchesExactly()
        {
            AddTwoPatients();
            Assert.Equal(new[] { "Doe^John" }, Names(p => p.Modality = "CT"));
            Assert.Empty(Names(p => p.Modality = "C"));
        }

        [Fact]
        public void StatusFiltersOnThePerformedStep()
        {
            AddTwoPatients();
            string roeStep = List(p => p.PatientName = "Roe").Single().ShedStepId;
            // Roe's step gets a COMPLETED performed-step row; Doe's step has none.
            Execute("INSERT INTO PERFORMED_PROC_STEP (sched_step_id, pps_status) VALUES (" + roeStep + ", 'COMPLETED')");

            Assert.Equal(new[] { "Doe^John", "Roe^Jane" }, Names(p => p.status = "Everything"));
            // "Awaiting" keeps only steps with no performed step, and "Everything" keeps all.
            Assert.Equal(new[] { "Doe^John" }, Names(p => p.status = "Awaiting"));
            Assert.Equal(new[] { "Roe^Jane" }, Names(p => p.status = "COMPLETED"));
            Assert.Empty(Names(p => p.status = "IN PROGRESS"));
        }

        [Fact]
        public void PeriodCountsBackFromToday()
        {
            AddTwoPatients();
            Assert.Equal(new[] { "Doe^John", "Roe^Jane" }, Names(p => p.Period = SearchPeriod.None));
            // Today excludes Roe's start ten days ago, while ThisYear keeps both.
            Assert.Equal(new[] { "Doe^John" }, Names(p => p.Period = SearchPeriod.Today));
            Assert.Equal(new[] { "Doe^John", "Roe^Jane" }, Names(p => p.Period = SearchPeriod.ThisYear));
        }

        [Fact]
        public void FromAndToDatesBoundTheStartAndOverridePeriod()
        {
            AddTwoPatients();
            // A from-date of nine days ago excludes Roe's start at ten days ago.
            Assert.Equal(new[] { "Doe^John" }, Names(p => { p.IsFromDate = true; p.FromDate = Today.AddDays(-9); }));
            // The to-date wins over Period.Today, so Roe is found and Doe, starting today, is not.
            Assert.Equal(new[] { "Roe^Jane" }, Names(p => { p.IsToDate = true; p.ToDate = TenDaysAgo; p.Period = SearchPeriod.Today; }));
            Assert.Equal(new[] { "Doe^John", "Roe^Jane" }, Names(p =>
            {
                // Both bounds equal the two start dates exactly, and both entries are found, so
                // the bounds are inclusive.
                p.IsFromDate = true; p.FromDate = TenDaysAgo; p.IsToDate = true; p.ToDate = Today;
            }));
        }
    }

    public class SqliteWorklistTests : WorklistTests
    {
        /// <summary>
        /// The field initialiser runs for each test instance, so each test gets a new SQLite file.
        /// </summary>
        private readonly string connectionString = WorklistDatabase.NewSqlite();

        public SqliteWorklistTests()
        {
            Dal = MWL_DAL_FACTORY.createDataLayer(connectionString, "SQLite");
        }

        protected override DbConnection Connect()
        {
            return new SQLiteConnection(connectionString).OpenAndReturn();
        }

        [Fact]
        public void AFailedInsertLeavesNoPartOfTheEntry()
        {
            // A rule of the database refuses the service request, the second of the four rows.
            Execute("CREATE TRIGGER refuse BEFORE INSERT ON SERVICE_REQUEST BEGIN SELECT RAISE(ABORT, 'refused'); END");

            string error = null;
            // The patient row comes before the refused service request, so a count of zero
            // patients shows that the earlier row was undone.
            Assert.False(Dal.InsertNewMWLRows(NewEntry("Doe^John", "P100", "ACC1", "CT", "CT01", "CT Head", Today), false, ref error));
            Assert.Equal(0, Count("N_PATIENT"));
            Assert.Equal(0, Count("REQUESTED_PROCEDURE"));
            Assert.Equal(0, Count("SCHED_PROC_STEP"));
        }
    }

    /// <summary>
    /// Runs against the MariaDB server and user that .ci/run starts and makes (see the README);
    /// MWL_MYSQL_TEST may name another server and user. The database mwl_test is made anew for
    /// each test.
    /// </summary>
    public class MySqlWorklistTests : WorklistTests
    {
        /// <summary>
        /// MWL_MYSQL_TEST, when set, replaces this default server and user.
        /// </summary>
        private static readonly string Server =
            Environment.GetEnvironmentVariable("MWL_MYSQL_TEST") ?? "Server=localhost;Uid=mwl;Pwd=mwl_test";
        private readonly string connectionString = Server + ";Database=mwl_test";

        public MySqlWorklistTests()
        {
            using (MySqlConnection connection = new MySqlConnection(Server))
            {
                connection.Open();
                // Every test drops and remakes the same mwl_test database. The assembly runs tests
                // one at a time, which a shared database name needs.
                new MySqlCommand("DROP DATABASE IF EXISTS mwl_test; CREATE DATABASE mwl_test; USE mwl_test", connection).ExecuteNonQuery();
                // MySqlScript runs the schema file, which holds several statements.
                new MySqlScript(connection, WorklistDatabase.Schema("mwl_mysql.sql")).Execute();
            }
            Dal = MWL_DAL_FACTORY.createDataLayer(connectionString, "mysql");
        }

        protected override DbConnection Connect()
        {
            MySqlConnection connection = new MySqlConnection(connectionString);
            connection.Open();
            return connection;
        }

        [Fact]
        public void AFailedWriteLeavesNoPartOfIt()
        {
            // The station AE title column holds 16 characters, and the step is written last.
            const string LongStation = "CT_SCANNER_ROOM_1";
            string error = null;
            // The 17-character title does not fit the 16-character column. The step is written
            // last, so zero rows in the three earlier tables show that the whole entry was undone.
            Assert.False(Dal.InsertNewMWLRows(NewEntry("Doe^John", "P100", "ACC1", "CT", LongStation, "CT Head", Today), false, ref error));
            Assert.Equal(0, Count("N_PATIENT"));
            Assert.Equal(0, Count("SERVICE_REQUEST"));
            Assert.Equal(0, Count("REQUESTED_PROCEDURE"));

            Add("Doe^John", "P100", "ACC1", "CT", "CT01", "CT Head", Today);
            MWLEntry entry = List(p => { }).Single();
            entry.PatientName = "Doe^Jim";
            entry.ScheduledStationAETitle = LongStation;
            // The refused update leaves the name as it was, so its earlier writes were undone too.
            Assert.False(Dal.UpdateNewMWLRows(entry, ref error));
            Assert.Equal("Doe^John", List(p => { }).Single().PatientName);
        }
    }
}
