/*
 * Checks how one line of the modality file becomes a code and a description, how ModalityCodes
 * reads a whole file, and that the file shipped with the program holds common codes.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ModalityWorklistViewer.Tests
{
    public class ModalityCodesTests
    {
        [Fact]
        public void ALineGivesTheCodeAndTheDescription()
        {
            // "***" separates the code from the text, and the description becomes "code - text".
            ModalityCodeEntry entry = new ModalityCodeEntry("CT***Computed Tomography");
            Assert.Equal("CT", entry.Code);
            Assert.Equal("CT - Computed Tomography", entry.Description);

            // Tabs are removed everywhere in the line, including inside the description.
            ModalityCodeEntry tabbed = new ModalityCodeEntry("\tMR\t***Magnetic\tResonance");
            Assert.Equal("MR", tabbed.Code);
            Assert.Equal("MR - MagneticResonance", tabbed.Description);

            ModalityCodeEntry codeOnly = new ModalityCodeEntry("US");
            Assert.Equal("US", codeOnly.Code);
            // A line without "***" gives a code and no description.
            Assert.Null(codeOnly.Description);
        }

        [Fact]
        public void TheFileSkipsLinesWithoutACode()
        {
            string path = Path.GetTempFileName();
            // The empty line and "******" have no code and are skipped. The repeated CT is kept,
            // and file order is kept.
            File.WriteAllLines(path, new[] { "CT***Computed Tomography", "", "******", "MR***Magnetic Resonance", "CT***Again" });

            Assert.Equal(new[] { "CT", "MR", "CT" }, new ModalityCodes(path).ModalityCodeEntries.Select(e => e.Code));
            // A missing file gives an empty list rather than an error.
            Assert.Empty(new ModalityCodes(path + ".missing").ModalityCodeEntries);
        }

        [Fact]
        public void TheShippedFileHoldsTheCommonCodes()
        {
            // The file is read from the test output folder, next to the test assembly.
            string[] codes = new ModalityCodes(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "ModalityCodes.txt")).ModalityCodeEntries.Select(e => e.Code).ToArray();
            Assert.Contains("CT", codes);
            Assert.Contains("MR", codes);
            Assert.Contains("US", codes);
        }
    }
}
