/*
 * Shows a modal dialog that fills or edits one worklist entry. The constructor builds a two-column
 * table, with one caption and one control for each entry field, then an OK/Cancel row, and it
 * fills the drop-down lists from the modality codes and procedure descriptions it is given. For an
 * edit, the caller calls SetEntry before ShowDialog. After OK, the caller calls CreateEntry for a
 * new entry or ApplyTo for an edited one. Both of those read the same controls in the same order,
 * and ModalityCode turns the selected modality item back into its code.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ModalityWorklistViewer
{
    /// <summary>
    /// The dialog for a new or an edited worklist entry: one field for each parameter of
    /// MWLEntry's constructor with values and of SetValues, in that order.
    /// </summary>
    public class EntryForm : Form
    {
        /// <summary>
        /// There are seventeen controls, one for each argument that CreateEntry and ApplyTo pass,
        /// in the same order. A field added here must go into both calls at the same position.
        /// </summary>
        private readonly TextBox patientName = new TextBox();
        private readonly TextBox patientId = new TextBox();
        private readonly TextBox phoneNo = new TextBox();
        private readonly TextBox address = new TextBox();
        private readonly TextBox accessionNumber = new TextBox();
        private readonly DateTimePicker birthDate = new DateTimePicker();
        private readonly ComboBox sex = new ComboBox();
        private readonly TextBox requestingService = new TextBox();
        private readonly TextBox referringPhysician = new TextBox();
        private readonly TextBox requestingPhysician = new TextBox();
        private readonly TextBox studyInstanceUid = new TextBox();
        private readonly ComboBox requestedProcedureDescription = new ComboBox();
        private readonly ComboBox modality = new ComboBox();
        private readonly TextBox scheduledStationAETitle = new TextBox();
        private readonly DateTimePicker startDate = new DateTimePicker();
        private readonly TextBox performingPhysician = new TextBox();
        private readonly TextBox stepDescription = new TextBox();

        public EntryForm(List<ModalityCodeEntry> modalityCodes, List<string> procedureDescriptions)
        {
            Text = "Worklist entry";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            // Column 0 holds captions and column 1 holds controls; each AddField call takes the
            // next row.
            TableLayoutPanel table = new TableLayoutPanel();
            table.ColumnCount = 2;
            table.AutoSize = true;
            table.Dock = DockStyle.Fill;
            Controls.Add(table);

            AddField(table, "Patient name", patientName);
            AddField(table, "Patient ID", patientId);
            AddField(table, "Phone no.", phoneNo);
            AddField(table, "Address", address);
            AddField(table, "Accession no.", accessionNumber);
            AddField(table, "Birth date", birthDate);
            AddField(table, "Sex", sex);
            AddField(table, "Requesting service", requestingService);
            AddField(table, "Referring physician", referringPhysician);
            AddField(table, "Requesting physician", requestingPhysician);
            AddField(table, "Study Instance UID", studyInstanceUid);
            AddField(table, "Requested procedure", requestedProcedureDescription);
            AddField(table, "Modality", modality);
            AddField(table, "Station AE title", scheduledStationAETitle);
            AddField(table, "Start date", startDate);
            AddField(table, "Performing physician", performingPhysician);
            AddField(table, "Step description", stepDescription);

            // These settings come after the AddField calls, so the Study Instance UID width of 350
            // replaces the 250-pixel minimum that AddField set.
            birthDate.Format = DateTimePickerFormat.Short;
            startDate.Format = DateTimePickerFormat.Short;
            // Sex keeps the default DropDown style, so a value other than M, F or O can still be
            // typed, or shown by SetEntry.
            sex.Items.AddRange(new object[] { "M", "F", "O" });
            studyInstanceUid.Width = 350;
            // A description that is not in the list can be typed. Modality is DropDownList and
            // shows only listed items, which is why SetEntry adds a code the list lacks as a new
            // item.
            requestedProcedureDescription.DropDownStyle = ComboBoxStyle.DropDown;
            requestedProcedureDescription.Items.AddRange(procedureDescriptions.ToArray());
            modality.DropDownStyle = ComboBoxStyle.DropDownList;
            // The list shows each item's Description, while ModalityCode reads the Code of the
            // selected item.
            modality.DisplayMember = "Description";
            modality.Items.AddRange(modalityCodes.ToArray());

            Button ok = new Button();
            ok.Text = "OK";
            // A button's DialogResult closes ShowDialog with that result. AcceptButton and
            // CancelButton tie the Enter and Esc keys to OK and Cancel.
            ok.DialogResult = DialogResult.OK;
            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.DialogResult = DialogResult.Cancel;
            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.AutoSize = true;
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);
            // By now RowCount is 17, one row for each field, so the buttons take column 1 of the
            // row below the last field.
            table.Controls.Add(buttons, 1, table.RowCount);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Widens any control narrower than 250 pixels to 250. It places the caption and control in
        /// the row that RowCount names and then raises RowCount, so the order of the calls is the
        /// order of the rows.
        /// </summary>
        private static void AddField(TableLayoutPanel table, string caption, Control field)
        {
            Label label = new Label();
            label.Text = caption;
            label.AutoSize = true;
            label.Anchor = AnchorStyles.Left;
            if (field.Width < 250)
            {
                field.Width = 250;
            }
            table.Controls.Add(label, 0, table.RowCount);
            table.Controls.Add(field, 1, table.RowCount);
            table.RowCount++;
        }

        /// <summary>
        /// The Study Instance UID that a new entry starts with.
        /// </summary>
        public string StudyInstanceUid
        {
            get { return studyInstanceUid.Text; }
            set { studyInstanceUid.Text = value; }
        }

        /// <summary>
        /// Fills the fields from an entry to be edited.
        /// </summary>
        public void SetEntry(MWLEntry entry)
        {
            patientName.Text = entry.PatientName;
            patientId.Text = entry.PatientId;
            phoneNo.Text = entry.PhoneNo;
            address.Text = entry.Address;
            accessionNumber.Text = entry.AccessionNumber;
            SetDate(birthDate, entry.PatientBirthDateDT);
            sex.Text = entry.PatientSex;
            requestingService.Text = entry.RequestingService;
            referringPhysician.Text = entry.ReferringPhysician;
            requestingPhysician.Text = entry.RequestingPhysician;
            studyInstanceUid.Text = entry.StudyInstanceUid;
            requestedProcedureDescription.Text = entry.ReqProcDesc;
            // The loop does not stop at a match, so a code listed twice ends up with its last item
            // selected. The dialog is new for each edit, so nothing is selected before this loop.
            foreach (ModalityCodeEntry code in modality.Items)
            {
                if (code.Code == entry.Modality)
                {
                    modality.SelectedItem = code;
                }
            }
            // An empty code selects nothing, so ModalityCode later gives an empty string back for
            // it.
            if (modality.SelectedItem == null && entry.Modality != string.Empty)
            {
                // A code that the file lacks is offered as it is, so that an edit keeps it.
                modality.SelectedIndex = modality.Items.Add(new ModalityCodeEntry { Code = entry.Modality, Description = entry.Modality });
            }
            scheduledStationAETitle.Text = entry.ScheduledStationAETitle;
            SetDate(startDate, entry.StartDateDT);
            performingPhysician.Text = entry.PerformingPhysician;
            stepDescription.Text = entry.StepDescription;
        }

        /// <summary>
        /// A date that could not be read stays 0001-01-01, before what a picker can show; the
        /// picker then keeps today.
        /// </summary>
        private static void SetDate(DateTimePicker picker, DateTime value)
        {
            if (value >= picker.MinDate)
            {
                picker.Value = value;
            }
        }

        private string ModalityCode
        {
            // Gives an empty string when no modality is chosen, for example in a new entry where
            // the list was left alone.
            get { return modality.SelectedItem == null ? string.Empty : ((ModalityCodeEntry)modality.SelectedItem).Code; }
        }

        /// <summary>
        /// A new entry made from the fields.
        /// </summary>
        public MWLEntry CreateEntry()
        {
            // .Date drops the time of day. Where SetDate skipped an unreadable date, the picker
            // still holds today, so the entry is saved with today's date, not 0001-01-01.
            return new MWLEntry(patientName.Text, patientId.Text, phoneNo.Text, address.Text, accessionNumber.Text,
                birthDate.Value.Date, sex.Text, requestingService.Text, referringPhysician.Text, requestingPhysician.Text,
                studyInstanceUid.Text, requestedProcedureDescription.Text, ModalityCode, scheduledStationAETitle.Text,
                startDate.Value.Date, performingPhysician.Text, stepDescription.Text);
        }

        /// <summary>
        /// Writes the fields into an edited entry.
        /// </summary>
        public void ApplyTo(MWLEntry entry)
        {
            // Writes into the given object itself; MainForm passes the one bound to the grid's
            // selected row.
            entry.SetValues(patientName.Text, patientId.Text, phoneNo.Text, address.Text, accessionNumber.Text,
                birthDate.Value.Date, sex.Text, requestingService.Text, referringPhysician.Text, requestingPhysician.Text,
                studyInstanceUid.Text, requestedProcedureDescription.Text, ModalityCode, scheduledStationAETitle.Text,
                startDate.Value.Date, performingPhysician.Text, stepDescription.Text);
        }
    }
}
