using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace ModalityWorklistViewer
{
    public class ModalityCodes
    {
        /// <summary>
        /// Retrieves or sets the Modality Codes.
        /// </summary>
        public List<ModalityCodeEntry> ModalityCodeEntries { get; set; }

        /// <summary>
        /// Creates a new object, retrieves the Modality Codes from the given file path.
        /// </summary>
        /// <param name="pathToFile">The path to the file.</param>
        public ModalityCodes(string pathToFile)
        {
            ModalityCodeEntries = new List<ModalityCodeEntry>();
            // A missing file is not an error; the list simply stays empty.
            if (File.Exists(pathToFile))
            {
                using (StreamReader sr = new StreamReader(pathToFile))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        ModalityCodeEntry tempModCode = new ModalityCodeEntry(line);
                        // Blank lines and lines holding only separators leave the code null or
                        // empty and are skipped; duplicate codes are kept.
                        if (tempModCode.Code != null && tempModCode.Code != String.Empty)
                        {
                            ModalityCodeEntries.Add(tempModCode);
                        }
                    }
                }
            }
        }
    }
}
