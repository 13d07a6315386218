/*
 * Converts three tab-separated text files from a measuring session into an EPPlus workbook saved
 * beside the session summary with an .xlsx extension. WriteDataToExcel checks that all three files
 * exist, reads the measurement points, then groups Start, Lowest point and Stop lines into
 * compressions, and hands both lists to DoExcelWrite. DoExcelWrite writes one sheet for points and
 * one for compressions, then copies the summary file cell by cell into a third sheet. It adds a
 * scatter chart of the point sheet to the summary sheet and saves the package.
 */
using OfficeOpenXml;
using OfficeOpenXml.Drawing.Chart;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LeaningForceDataExcelWriter
{
    class Program
    {
        /// <summary>
        /// Result codes of WriteDataToExcel: zero means success and failures are negative.
        /// </summary>
        const int NO_ERROR = 0;
        const int FILES_NOT_FOUND = -1;
        const int COULD_NOT_WRITE_EXCEL_FILE = -2;
        const int OTHER_ERROR = -3;
        const int FILE_OPEN_ERROR = -4;

        static void Main(string[] args)
        {
            // Arguments are positional: points file, compression file, then session summary; with
            // fewer than three the program does nothing.
            if (args.Length >= 3)
            {
                WriteDataToExcel(args[0], args[1], args[2]);
            }
        }

        /// <summary>
        /// Returns FILES_NOT_FOUND before opening anything if any of the three paths is missing,
        /// otherwise NO_ERROR after the workbook is written.
        /// </summary>
        static int WriteDataToExcel(String dataPointTxtFileWithPath, String compressionDataTxtFileWithPath, String sessionSummaryTxtFileWithPath)
        {
            if (!File.Exists(dataPointTxtFileWithPath) || !File.Exists(compressionDataTxtFileWithPath) || !File.Exists(sessionSummaryTxtFileWithPath))
            {
                return FILES_NOT_FOUND;
            }

            String firstValueTime;
            List<measurementPoint> points;
            List<compressionInfo> compressions;
            bool didSucceed = false;

            using (TextReader tr_points = new StreamReader(dataPointTxtFileWithPath))
            {
                // The first line of the points file is kept verbatim and ends up in cell A1 of the
                // points sheet; the next two lines are skipped as headers.
                firstValueTime = tr_points.ReadLine();
                tr_points.ReadLine();
                tr_points.ReadLine();

                points = new List<measurementPoint>();
                String line = tr_points.ReadLine();
                while(line != null)
                {
                    String[] linePieces = line.Split('\t');
                    if (linePieces.Length >= 1)
                    {
                        // A line with fewer than two fields, or an empty line, still adds a point,
                        // because the parser returns its fallback point instead of throwing.
                        points.Add(measurementPoint.GetValuesFromStringArray(linePieces));
                    }

                    line = tr_points.ReadLine();
                }

                didSucceed = true;
            }

            if (!didSucceed) { return FILE_OPEN_ERROR; }

            didSucceed = false;
            using (TextReader tr = new StreamReader(compressionDataTxtFileWithPath))
            {
                measurementPoint start;
                measurementPoint low;
                measurementPoint stop;

                String line;
                String[] linePieces;
                
                tr.ReadLine();

                // Start and low are zeroed so that a Stop line seen before any Start or Lowest
                // point line yields zeros for the missing points. The values also carry over
                // between blocks, so a block without its own Lowest point line reuses the previous
                // one.
                start.time = 0;
                start.height = 0;
                low.time = 0;
                low.height = 0;
                compressions = new List<compressionInfo>();
                
                line = tr.ReadLine();
                while(line != null)
                {
                    linePieces = line.Split('\t');

                    if (linePieces.Length >= 2)
                    {
                        if (linePieces[0].Equals("Start:"))
                        {
                            // Skip(1) drops the label field so the parser sees time at index 0 and
                            // height at index 1.
                            start = measurementPoint.GetValuesFromStringArray(linePieces.Skip(1).ToArray());
                        }
                        else if (linePieces[0].Equals("Lowest point:"))
                        {
                            low = measurementPoint.GetValuesFromStringArray(linePieces.Skip(1).ToArray());
                        }
                        else if (linePieces[0].Equals("Stop:"))
                        {
                            stop = measurementPoint.GetValuesFromStringArray(linePieces.Skip(1).ToArray());
                            // Only a Stop line closes a compression, so a trailing Start without a
                            // Stop is dropped.
                            compressions.Add(new compressionInfo(start, low, stop));
                        }
                    }

                    line = tr.ReadLine();
                }

                didSucceed = true;
            }

            if (!didSucceed) { return FILE_OPEN_ERROR; }

            DoExcelWrite(sessionSummaryTxtFileWithPath, points, compressions, firstValueTime);

            return NO_ERROR;
        }

        struct measurementPoint
        {
            public double time; public double height;

            public measurementPoint(double Time, double Height)
            {
                this.time = Time;
                this.height = Height;
            }

            /// <summary>
            /// Parses time and height with the invariant culture, so "1.5" means one and a half
            /// whatever the machine locale. On any failure it logs the pieces it could reach and
            /// returns the fixed point (-1, 42) rather than throwing.
            /// </summary>
            public static measurementPoint GetValuesFromStringArray(String[] vals)
            {
                try
                {
                    return new measurementPoint(double.Parse(vals[0], CultureInfo.InvariantCulture), double.Parse(vals[1], CultureInfo.InvariantCulture));
                }
                catch (Exception e)
                {
                    Console.WriteLine("Tried to parse: " + (vals.Length > 0 ? vals[0] : "") + " and " + (vals.Length > 1 ? vals[1] : ""));
                    return new measurementPoint(-1, 42);
                }
            }
        }

        struct compressionInfo
        {
            public measurementPoint start;
            public measurementPoint low;
            public measurementPoint stop;

            public compressionInfo(measurementPoint Start, measurementPoint Low, measurementPoint Stop)
            {
                this.start = Start;
                this.low = Low;
                this.stop = Stop;
            }
        }

        static void DoExcelWrite(String nameOfTextFileWithPath, List<measurementPoint> points, List<compressionInfo> compressions, String firstValueTime)
        {
            // The workbook goes next to the session summary, with the summary's extension
            // replaced by ".xlsx" (or added), so it is never the summary itself. An existing
            // workbook is deleted first so EPPlus creates a new package instead of opening the old
            // one and failing on duplicate sheet names.
            FileInfo excelFile = new FileInfo(Path.ChangeExtension(nameOfTextFileWithPath, ".xlsx"));
            if (excelFile.Exists)
            {
                excelFile.Delete();
                // A fresh FileInfo is created because FileInfo caches its state, and the old
                // instance would still report the deleted file.
                excelFile = new FileInfo(Path.ChangeExtension(nameOfTextFileWithPath, ".xlsx"));
            }

            using (ExcelPackage excelPackage = new ExcelPackage(excelFile))
            {
                // points
                var pointsSheet = excelPackage.Workbook.Worksheets.Add("Measurement points");
                pointsSheet.Cells["A1"].Value = firstValueTime;
                pointsSheet.Cells["A2"].Value = "Time";
                pointsSheet.Cells["B2"].Value = "Height";

                // Point rows start at 3 because row 1 holds the first line and row 2 the column
                // headers.
                int row = 3;
                foreach(measurementPoint m in points)
                {
                    pointsSheet.Cells[row, 1].Value = m.time;
                    pointsSheet.Cells[row, 2].Value = m.height;
                    row++;
                }

                // compressions
                var compressionSheet = excelPackage.Workbook.Worksheets.Add("Compressions");

                compressionSheet.Cells["A1"].Value = "Point type";
                compressionSheet.Cells["B1"].Value = "Time";
                compressionSheet.Cells["C1"].Value = "Height";

                // Each compression takes three consecutive rows labelled Start, Low and Stop, so
                // compression n begins at row 2 + 3n.
                row = 2;
                foreach(compressionInfo z in compressions)
                {
                    compressionInfo c = z;

                    compressionSheet.Cells[row, 1].Value = "Start";
                    compressionSheet.Cells[row, 2].Value = c.start.time;
                    compressionSheet.Cells[row, 3].Value = c.start.height;
                    row++;

                    compressionSheet.Cells[row, 1].Value = "Low";
                    compressionSheet.Cells[row, 2].Value = c.low.time;
                    compressionSheet.Cells[row, 3].Value = c.low.height;
                    row++;

                    compressionSheet.Cells[row, 1].Value = "Stop";
                    compressionSheet.Cells[row, 2].Value = c.stop.time;
                    compressionSheet.Cells[row, 3].Value = c.stop.height;
                    row++;
                }

                using (TextReader tr = new StreamReader(nameOfTextFileWithPath))
                {
                    // "simple" data
                    var simpleSheet = excelPackage.Workbook.Worksheets.Add("Session summary");

                    row = 1;
                    String line;
                    String[] linePieces;

                    line = tr.ReadLine();
                    while (line != null)
                    {
                        linePieces = line.Split('\t');
                        // The column index runs from 1, one column per tab-separated field. For
                        // example, "Depth\t12.5\tx" in row 3 writes "Depth" to column A, 12.5 as a
                        // number to B and "x[BadParse]" to C.
                        int type = 1;
                        foreach (String linePiece in linePieces)
                        {
                            // The first row and the first column are copied as text, as are empty
                            // fields; every other field is parsed as a number.
                            if (type > 1 && row > 1 && !linePiece.Equals(""))
                            {
                                // Fields starting with "Possible change of" are kept as text
                                // without an attempt to parse them.
                                if (!linePiece.StartsWith("Possible change of"))
                                {
                                    try
                                    {
                                        simpleSheet.Cells[row, type].Value = double.Parse(linePiece, CultureInfo.InvariantCulture);
                                    }
                                    catch (Exception e)
                                    {
                                        Console.WriteLine("Tried to parse: \"" + linePiece + "\"");
                                        // The suffix keeps the raw text visible in the cell while
                                        // marking that it was not numeric.
                                        simpleSheet.Cells[row, type].Value = linePiece + "[BadParse]";
                                    }
                                }
                                else
                                {
                                    simpleSheet.Cells[row, type].Value = linePiece;
                                }
                            }
                            else
                            {
                                simpleSheet.Cells[row, type].Value = linePiece;
                            }
                            type++;
                        }
                        line = tr.ReadLine();
                        row++;
                    }

                    // The three-decimal format applies to the fixed block B2:R5 whatever the
                    // summary's actual size.
                    simpleSheet.Cells["B2:R5"].Style.Numberformat.Format = "0.000";

                    ExcelChart cht = simpleSheet.Drawings.AddChart("Measured data", eChartType.XYScatterLines);
                    // The chart is offset 110 pixels from the top and 20 from the left of the
                    // summary sheet and sized 2000 by 1000 pixels.
                    cht.SetPosition(110, 20);
                    cht.SetSize(2000, 1000);
                    var valuesSheet = excelPackage.Workbook.Worksheets["Measurement points"];
                    
                    // Both ranges run from row 3 to the last used row of the points sheet, so they
                    // cover every point written above.
                    var yValues = valuesSheet.Cells[3, 1, valuesSheet.Dimension.End.Row, 1];
                    var xValues = valuesSheet.Cells[3, 2, valuesSheet.Dimension.End.Row, 2];
                    // EPPlus takes the value range first and the X range second, so height is
                    // plotted against time despite the variable names.
                    var jono = cht.Series.Add(xValues, yValues);
                    jono.Header = "Measured points";
                }

                // Nothing reaches disk until Save; an exception before this line leaves no new
                // workbook behind.
                excelPackage.Save();
            }
        }
    }
}
