/*
 * Runs the converter's Main on three tab-separated text inputs in a fresh temp folder, then opens
 * the workbook it writes with EPPlus and checks cells on each sheet. MakeInputs writes the inputs
 * and returns the summary path. Each test finds the workbook from that path, or checks that none
 * was written.
 */
using System.IO;
using System.Reflection;
using OfficeOpenXml;
using Xunit;

namespace LeaningForceDataExcelWriter.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Main is non-public and static, so the lookup needs both flags; Invoke wraps the string
        /// array in an object array because Main takes one string[] parameter.
        /// </summary>
        static readonly MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);

        static string MakeInputs(out string points, out string compressions)
        {
            // A random folder per call keeps each test's inputs and workbook apart from other
            // runs.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            points = Path.Combine(dir, "points.txt");
            compressions = Path.Combine(dir, "compressions.txt");
            string summary = Path.Combine(dir, "summary.txt");
            // Two lines before the column header, two numeric rows and a row that parses as no
            // number; the test expects that row to come out as -1 and 42 in row 5.
            File.WriteAllText(points, "2026-12-13 10:00:00\nheader\nTime\tHeight\n0.5\t10\n1.5\t7.25\nbad\tline\n");
            // The compressions input has a title line and three labelled rows of two numbers each.
            File.WriteAllText(compressions, "Compressions\nStart:\t0.5\t10\nLowest point:\t1\t5\nStop:\t1.5\t9\n");
            // A header row, a row whose note "abc" is not a number, and a row whose value is text
            // while its note "2" is numeric.
            File.WriteAllText(summary, "Name\tValue\tNote\nDepth\t4.5\tabc\nRate\tPossible change of rate\t2\n");
            return summary;
        }

        [Fact]
        public void WritesWorkbookWithSheetsAndChart()
        {
            string summary = MakeInputs(out string points, out string compressions);
            main.Invoke(null, new object[] { new[] { points, compressions, summary } });

            // The workbook is expected next to the summary under the same name, with .xlsx in
            // place of .txt.
            using (var package = new ExcelPackage(new FileInfo(summary.Replace(".txt", ".xlsx"))))
            {
                var sheets = package.Workbook.Worksheets;
                var pointsSheet = sheets["Measurement points"];
                Assert.Equal("2026-12-13 10:00:00", pointsSheet.Cells["A1"].Value);
                // Row 4 holds the second data row, so the two lines before the column header and
                // the header itself take rows 1 to 3.
                Assert.Equal(1.5, pointsSheet.Cells["A4"].Value);
                Assert.Equal(7.25, pointsSheet.Cells["B4"].Value);
                Assert.Equal(-1.0, pointsSheet.Cells["A5"].Value);
                Assert.Equal(42.0, pointsSheet.Cells["B5"].Value);

                var compressionSheet = sheets["Compressions"];
                // The "Lowest point:" row is written as "Low" in column A, with its second number
                // in column C.
                Assert.Equal("Low", compressionSheet.Cells["A3"].Value);
                Assert.Equal(5.0, compressionSheet.Cells["C3"].Value);
                Assert.Equal(9.0, compressionSheet.Cells["C4"].Value);

                var summarySheet = sheets["Session summary"];
                Assert.Equal("Value", summarySheet.Cells["B1"].Value);
                Assert.Equal(4.5, summarySheet.Cells["B2"].Value);
                // A note that fails to parse keeps its text with a marker appended, while "2" in
                // the next row comes back as the double 2.0.
                Assert.Equal("abc[BadParse]", summarySheet.Cells["C2"].Value);
                Assert.Equal("Possible change of rate", summarySheet.Cells["B3"].Value);
                Assert.Equal(2.0, summarySheet.Cells["C3"].Value);
                Assert.NotNull(summarySheet.Drawings["Measured data"]);
            }
        }

        [Fact]
        public void SummaryWithoutTxtIsKeptAndTheWorkbookGoesBesideIt()
        {
            string summary = MakeInputs(out string points, out string compressions);
            // ChangeExtension with null strips ".txt", leaving a summary file with no extension.
            string session = Path.ChangeExtension(summary, null);
            File.Move(summary, session);
            main.Invoke(null, new object[] { new[] { points, compressions, session } });
            Assert.True(File.Exists(session));
            // Without ".txt" to replace, the workbook name is the whole summary path with ".xlsx"
            // appended, and the input itself stays in place.
            Assert.True(File.Exists(session + ".xlsx"));
        }

        [Fact]
        public void MissingInputWritesNothing()
        {
            string summary = MakeInputs(out string points, out string compressions);
            // With one of the three inputs gone, Main is expected to write no workbook at all.
            File.Delete(compressions);
            main.Invoke(null, new object[] { new[] { points, compressions, summary } });
            Assert.False(File.Exists(summary.Replace(".txt", ".xlsx")));
        }
    }
}
