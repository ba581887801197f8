using System.Configuration;
using System.Windows.Forms;

namespace ModalityWorklistViewer
{
    /// <summary>
    /// The main window: lists the worklist of the database named by the connection string "MWL"
    /// in App.config, through the data layer that its provider name chooses.
    /// </summary>
    public class MainForm : Form
    {
        private readonly MWL_DAL dal;
        private readonly DataGridView grid;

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

            ConnectionStringSettings setting = ConfigurationManager.ConnectionStrings["MWL"];
            dal = MWL_DAL_FACTORY.createDataLayer(setting.ConnectionString, setting.ProviderName);
            if (dal == null)
            {
                MessageBox.Show("Unknown database provider: " + setting.ProviderName);
            }
            else if (dal.ConnectionValid)
            {
                ShowList(new MWLSearchParemeters());
            }
        }

        private void ShowList(MWLSearchParemeters searchParams)
        {
            grid.DataSource = dal.GetMWLList(searchParams).MWLEntries;
        }
    }
}
