using System.Configuration;
using System.IO;
using System.Windows.Forms;

namespace ModalityWorklistViewer
{
    /// <summary>
    /// The main window: lists the worklist of the database named by the connection string "MWL"
    /// in App.config, through the data layer that its provider name chooses, as the search bar
    /// above it asks.
    /// </summary>
    public class MainForm : Form
    {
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
            grid.Dock = DockStyle.Fill;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = false;
            Controls.Add(grid);

            searchBar = new SearchBar();
            searchBar.Dock = DockStyle.Top;
            searchBar.Height = 100;
            modalityCodes = new ModalityCodes(Path.Combine(Application.StartupPath, "ModalityCodes.txt"));
            searchBar.SetModalityCodes(modalityCodes.ModalityCodeEntries);
            searchBar.Search += (sender, e) => ShowList();
            Controls.Add(searchBar);

            ConnectionStringSettings setting = ConfigurationManager.ConnectionStrings["MWL"];
            dal = MWL_DAL_FACTORY.createDataLayer(setting.ConnectionString, setting.ProviderName);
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
                grid.DataSource = dal.GetMWLList(searchBar.GetSearchParameters()).MWLEntries;
            }
        }
    }
}
