/*
 * Builds the worklist window and runs the add, edit and delete actions against the data layer. The
 * constructor lays out the grid, search bar and button row, loads the modality codes, and asks
 * MWL_DAL_FACTORY for a data layer. It lists the worklist only when that layer could connect. Each
 * action opens an EntryForm or a confirmation, calls one data-layer write with a ref error string,
 * and passes the result to AfterChange. AfterChange reports a failure and always reads the list
 * again, so the grid shows what the database holds.
 */
using System.Configuration;
using System.IO;
using System.Windows.Forms;
using rzdcxLib;

namespace ModalityWorklistViewer
{
    /// <summary>
    /// The main window: lists the worklist of the database named by the connection string "MWL"
    /// in App.config, through the data layer that its provider name chooses, as the search bar
    /// above it asks; the buttons below it add, edit and delete entries.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// This is null when the factory did not know the provider. Each use is behind Connected,
        /// or behind a selected grid row, and only a listing while connected can fill the grid.
        /// </summary>
        private readonly MWL_DAL dal;
        private readonly DataGridView grid;
        private readonly SearchBar searchBar;
        private readonly ModalityCodes modalityCodes;

        public MainForm()
        {
            Text = "Modality Worklist";
            Width = 1000;
            Height = 600;

            grid = new DataGridView();
            // Fill takes the space left by the search bar docked at the top and the button row
            // docked at the bottom.
            grid.Dock = DockStyle.Fill;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = false;
            Controls.Add(grid);

            searchBar = new SearchBar();
            searchBar.Dock = DockStyle.Top;
            searchBar.Height = 100;
            // The file is read from the program's folder. The search bar and every EntryForm get
            // the same list of codes.
            modalityCodes = new ModalityCodes(Path.Combine(Application.StartupPath, "ModalityCodes.txt"));
            searchBar.SetModalityCodes(modalityCodes.ModalityCodeEntries);
            // Every Search event from the bar lists the worklist again.
            searchBar.Search += (sender, e) => ShowList();
            Controls.Add(searchBar);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Bottom;
            buttons.Height = 35;
            AddButton(buttons, "New", NewEntry);
            AddButton(buttons, "Edit", EditEntry);
            AddButton(buttons, "Delete", DeleteEntry);
            Controls.Add(buttons);

            ConnectionStringSettings setting = ConfigurationManager.ConnectionStrings["MWL"];
            dal = MWL_DAL_FACTORY.createDataLayer(setting.ConnectionString, setting.ProviderName);
            // With no data layer, or one that cannot connect, ShowList does nothing and the grid
            // stays empty. New then returns at once, and Edit and Delete find no selected row.
            if (dal == null)
            {
                MessageBox.Show("Unknown database provider: " + setting.ProviderName);
            }
            else if (dal.ConnectionValid)
            {
                searchBar.SetProcedureDescriptions(dal.GetProcedureDescriptions());
            }
            ShowList();
        }

        private static void AddButton(FlowLayoutPanel buttons, string text, System.Action action)
        {
            Button button = new Button();
            button.Text = text;
            button.Click += (sender, e) => action();
            buttons.Controls.Add(button);
        }

        /// <summary>
        /// A data layer is used only when the factory knew the provider and it could connect.
        /// </summary>
        private bool Connected
        {
            get { return dal != null && dal.ConnectionValid; }
        }

        /// <summary>
        /// Lists the worklist as the search bar's fields ask.
        /// </summary>
        private void ShowList()
        {
            if (Connected)
            {
                // Each call binds a newly read list, so the grid's earlier rows and selection are
                // replaced.
                grid.DataSource = dal.GetMWLList(searchBar.GetSearchParameters()).MWLEntries;
            }
        }

        private MWLEntry SelectedEntry
        {
            // This is null when no row is current or when the bound item is not an MWLEntry.
            get { return grid.CurrentRow == null ? null : grid.CurrentRow.DataBoundItem as MWLEntry; }
        }

        private EntryForm NewEntryForm()
        {
            // The procedure descriptions are read from the database each time a dialog opens, so
            // descriptions stored since start-up appear.
            return new EntryForm(modalityCodes.ModalityCodeEntries, dal.GetProcedureDescriptions());
        }

        /// <summary>
        /// Reports a failed change, then lists the worklist again.
        /// </summary>
        private void AfterChange(bool done, string error)
        {
            if (!done)
            {
                MessageBox.Show(error);
            }
            ShowList();
        }

        /// <summary>
        /// The patient in the worklist whose patient ID is exactly the one given, if any; a blank
        /// ID belongs to no patient.
        /// </summary>
        private MWLEntry FindPatient(string patientId)
        {
            if (patientId.Trim() == "")
            {
                return null;
            }
            MWLSearchParemeters searchParams = new MWLSearchParemeters();
            searchParams.InternalId = patientId;
            // The InternalId filter matches by prefix, so a search for "P1" also returns the rows
            // of P100. Find keeps only an exact ID and returns that patient's first entry.
            return dal.GetMWLList(searchParams).MWLEntries.Find(e => e.PatientId == patientId);
        }

        private void NewEntry()
        {
            if (!Connected)
            {
                return;
            }
            using (EntryForm form = NewEntryForm())
            {
                // The UID is made before the dialog opens, and the user may change it there.
                form.StudyInstanceUid = new DCXUID().CreateUID(UID_TYPE.UID_TYPE_STUDY);
                if (form.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                MWLEntry entry = form.CreateEntry();
                bool isDuplicate = false;
                MWLEntry patient = FindPatient(entry.PatientId);
                // Answering No inserts the entry as a new patient with the same ID. Answering Yes
                // reuses the found patient's PatId and sets isDuplicate, so no second patient row
                // is written.
                if (patient != null && MessageBox.Show("Patient ID " + entry.PatientId + " belongs to " + patient.PatientName +
                    ". Add the procedure to that patient?", "New entry", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    isDuplicate = true;
                    entry.PatId = patient.PatId;
                }
                string error = string.Empty;
                AfterChange(dal.InsertNewMWLRows(entry, isDuplicate, ref error), error);
            }
        }

        private void EditEntry()
        {
            MWLEntry entry = SelectedEntry;
            if (entry == null)
            {
                return;
            }
            using (EntryForm form = NewEntryForm())
            {
                form.SetEntry(entry);
                if (form.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // ApplyTo changes the grid's own object before the write. AfterChange reads the
                // list again, so the grid then shows what the database kept.
                form.ApplyTo(entry);
                string error = string.Empty;
                AfterChange(dal.UpdateNewMWLRows(entry, ref error), error);
            }
        }

        private void DeleteEntry()
        {
            MWLEntry entry = SelectedEntry;
            // Nothing is deleted unless a row is selected and the user answers Yes.
            if (entry == null || MessageBox.Show("Delete the entry of " + entry.PatientName + "?", "Delete",
                MessageBoxButtons.YesNo) != DialogResult.Yes)
            {
                return;
            }
            string error = string.Empty;
            AfterChange(dal.DeleteMWLEntry(entry, ref error), error);
        }
    }
}
