/*
 * Builds the worklist search panel and turns what the user enters into an MWLSearchParemeters
 * object. The constructor lays out labelled fields in one flow panel and fills the fixed status
 * and period choices. SetModalityCodes and SetProcedureDescriptions supply the changeable choices,
 * and GetSearchParameters reads every field back into a new parameters object. ModalityCodeEntry
 * holds one modality code with its display text and can parse a text line split on "***".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace ModalityWorklistViewer
{
    /// <summary>
    /// Choices shown in the Period box, listed in declaration order with None first; the selected
    /// member is copied unchanged into the search parameters.
    /// </summary>
    public enum SearchPeriod
    {
        None,
        Today,
        ThisWeek,
        ThisMonth,
        ThisYear
    }

    /// <summary>
    /// The search fields above the worklist: one for each member of MWLSearchParemeters, and a
    /// Search button that raises Search.
    /// </summary>
    public class SearchBar : UserControl
    {
        /// <summary>
        /// GetSearchParameters reads these controls directly, so each field here maps to one member
        /// of the returned parameters.
        /// </summary>
        private readonly TextBox patientName = new TextBox();
        private readonly TextBox internalId = new TextBox();
        private readonly TextBox accessionNumber = new TextBox();
        private readonly TextBox scheduledStationAETitle = new TextBox();
        private readonly ComboBox modality = new ComboBox();
        private readonly ComboBox requestedProcedureDescription = new ComboBox();
        private readonly ComboBox status = new ComboBox();
        private readonly ComboBox period = new ComboBox();
        private readonly DateTimePicker fromDate = new DateTimePicker();
        private readonly DateTimePicker toDate = new DateTimePicker();
        private readonly Button searchButton = new Button();

        /// <summary>
        /// Raised when the Search button is pressed.
        /// </summary>
        public event EventHandler Search;

        public SearchBar()
        {
            // The docked FlowLayoutPanel places label and field pairs left to right and wraps
            // them, so the order of the AddField calls is the order on screen.
            FlowLayoutPanel panel = new FlowLayoutPanel();
            panel.Dock = DockStyle.Fill;
            Controls.Add(panel);

            AddField(panel, "Patient name", patientName, "patientName");
            AddField(panel, "Patient ID", internalId, "internalId");
            AddField(panel, "Accession no.", accessionNumber, "accessionNumber");
            AddField(panel, "Station AE title", scheduledStationAETitle, "scheduledStationAETitle");
            AddField(panel, "Modality", modality, "modality");
            AddField(panel, "Procedure", requestedProcedureDescription, "requestedProcedureDescription");
            AddField(panel, "Status", status, "status");
            AddField(panel, "Period", period, "period");
            AddField(panel, "From", fromDate, "fromDate");
            AddField(panel, "To", toDate, "toDate");

            // DropDownList stops free typing, so SelectedItem is either null or one of the offered
            // items; the modality box shows each entry's Description rather than its Code.
            modality.DropDownStyle = ComboBoxStyle.DropDownList;
            modality.DisplayMember = "Description";
            modality.Width = 200;
            requestedProcedureDescription.DropDownStyle = ComboBoxStyle.DropDownList;
            requestedProcedureDescription.Width = 200;
            status.DropDownStyle = ComboBoxStyle.DropDownList;
            // The item text itself becomes the status value, with "Everything" at index 0 selected
            // by default.
            status.Items.AddRange(new object[] { "Everything", "Awaiting", "IN PROGRESS", "COMPLETED", "DISCONTINUED" });
            status.SelectedIndex = 0;
            period.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (SearchPeriod p in Enum.GetValues(typeof(SearchPeriod)))
            {
                period.Items.Add(p);
            }
            period.SelectedItem = SearchPeriod.None;
            // With its check box off, a picker is reported as not set through IsFromDate or
            // IsToDate, while its Value is still copied into the parameters.
            fromDate.ShowCheckBox = true;
            fromDate.Checked = false;
            fromDate.Format = DateTimePickerFormat.Short;
            toDate.ShowCheckBox = true;
            toDate.Checked = false;
            toDate.Format = DateTimePickerFormat.Short;

            searchButton.Name = "searchButton";
            searchButton.Text = "Search";
            // The null check makes a click with no subscribers do nothing; the bar itself, not the
            // button, is passed as sender.
            searchButton.Click += (sender, e) => { if (Search != null) Search(this, EventArgs.Empty); };
            panel.Controls.Add(searchButton);
        }

        /// <summary>
        /// Adds a caption label and then the field, giving the field a Name so it can be found by
        /// name among the panel's controls.
        /// </summary>
        private static void AddField(FlowLayoutPanel panel, string caption, Control field, string name)
        {
            Label label = new Label();
            label.Text = caption;
            label.AutoSize = true;
            label.Anchor = AnchorStyles.Left;
            field.Name = name;
            panel.Controls.Add(label);
            panel.Controls.Add(field);
        }

        /// <summary>
        /// Offers the modality codes, after a blank first choice for any modality.
        /// </summary>
        public void SetModalityCodes(List<ModalityCodeEntry> codes)
        {
            modality.Items.Clear();
            // The blank entry comes first and is selected, so by default GetSearchParameters
            // yields an empty modality code.
            modality.Items.Add(new ModalityCodeEntry { Code = string.Empty, Description = string.Empty });
            modality.Items.AddRange(codes.ToArray());
            modality.SelectedIndex = 0;
        }

        /// <summary>
        /// Offers the procedure descriptions, whose first, empty item is the choice for any
        /// procedure.
        /// </summary>
        public void SetProcedureDescriptions(List<string> descriptions)
        {
            requestedProcedureDescription.Items.Clear();
            requestedProcedureDescription.Items.AddRange(descriptions.ToArray());
            // An empty list leaves nothing selected (-1), so GetSearchParameters then leaves
            // RequestedProcedureDescription unset.
            requestedProcedureDescription.SelectedIndex = descriptions.Count > 0 ? 0 : -1;
        }

        /// <summary>
        /// The search that the fields describe.
        /// </summary>
        public MWLSearchParemeters GetSearchParameters()
        {
            MWLSearchParemeters searchParams = new MWLSearchParemeters();
            searchParams.PatientName = patientName.Text;
            searchParams.InternalId = internalId.Text;
            searchParams.AccessionNumber = accessionNumber.Text;
            searchParams.ScheduledStationAETitle = scheduledStationAETitle.Text;
            // Null before SetModalityCodes has run, in which case Modality is left unset.
            if (modality.SelectedItem != null)
            {
                searchParams.Modality = ((ModalityCodeEntry)modality.SelectedItem).Code;
            }
            if (requestedProcedureDescription.SelectedItem != null)
            {
                searchParams.RequestedProcedureDescription = requestedProcedureDescription.SelectedItem.ToString();
            }
            // The constructor selects index 0 and DropDownList prevents clearing the selection, so
            // status always has an item to read here.
            searchParams.status = status.SelectedItem.ToString();
            // The Period items were added as boxed SearchPeriod values, so the unboxing cast
            // matches.
            searchParams.Period = (SearchPeriod)period.SelectedItem;
            searchParams.IsFromDate = fromDate.Checked;
            searchParams.FromDate = fromDate.Value;
            searchParams.IsToDate = toDate.Checked;
            searchParams.ToDate = toDate.Value;
            return searchParams;
        }
    }

    public class ModalityCodeEntry
    {
        /// <summary>
        /// Creates a new empty object.
        /// </summary>
        public ModalityCodeEntry()
        { }
        /// <summary>
        /// Creates a new object
        /// </summary>
        /// <param name="CodeLine">The Line from the text file.</param>
        public ModalityCodeEntry(string CodeLine)
        {
            // For example "CT***Computed Tomography" gives Code "CT" and Description "CT -
            // Computed Tomography"; tabs are stripped from both parts, empty parts are dropped, a
            // one-part line leaves Description null, and an empty line leaves Code null.
            string[] seperators = { "***" };
            string[] CodeArray = CodeLine.Split(seperators, StringSplitOptions.RemoveEmptyEntries);
            if (CodeArray.Length >= 1)
            {
                Code = CodeArray[0].Replace("\t", "");
                if (CodeArray.Length >= 2)
                {
                    Description = Code + " - " + CodeArray[1].Replace("\t", "");
                }
            }
        }

        /// <summary>
        /// Retrieves or sets the code.
        /// </summary>
        public string Code { get; set; }
        /// <summary>
        /// Retrieves or sets the description.
        /// </summary>
        public string Description { get; set; }
    }
}
