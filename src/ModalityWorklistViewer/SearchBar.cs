using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace ModalityWorklistViewer
{
    public enum SearchPeriod
    {
        None,
        Today,
        ThisWeek,
        ThisMonth,
        ThisYear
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
            // Fields are separated by a literal triple asterisk, so a line like "CT***Computed
            // Tomography" gives the code "CT" and the description "CT - Computed Tomography".
            string[] seperators = { "***" };
            // Empty pieces are dropped, so a leading separator shifts the description into the
            // code slot.
            string[] CodeArray = CodeLine.Split(seperators, StringSplitOptions.RemoveEmptyEntries);
            if (CodeArray.Length >= 1)
            {
                // Tabs are stripped from the code, but other whitespace is kept.
                Code = CodeArray[0].Replace("\t", "");
                if (CodeArray.Length >= 2)
                {
                    // With no second field the description stays null.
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
