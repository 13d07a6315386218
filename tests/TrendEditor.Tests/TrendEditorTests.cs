/*
 * Drives the trend editor and viewer forms directly, reaching private fields and handlers through
 * Field and Call, which search the runtime type and each of its base types. Before each
 * construction a test sets the static CommandLineArgs and TrendEditor.editorMode, so tests share
 * static state, and the assembly attribute stops them from running in parallel. StartEditor mimics
 * startup by pressing OK on the select dialog with the default trends checked. Mouse turns minutes
 * and values into pixels through the chart axes, so handler calls land on chosen points.
 * SendTrends packs a WM_COPYDATA message in unmanaged memory and hands it to the viewer's message
 * handler as the host program would.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using US.GovUnitTests.SapsCommon;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrendEditor.Tests
{
    public class TrendEditorTests
    {
        /// <summary>
        /// Covers public and private, instance and static members, so private handlers and fields
        /// can be found.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Walks up the hierarchy because GetField on a derived type does not return private fields
        /// declared in a base class; throws MissingFieldException when no type in the chain has the
        /// field.
        /// </summary>
        static object Field(object o, string name)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, Any);
                if (f != null) return f.GetValue(o);
            }
            throw new MissingFieldException(name);
        }

        /// <summary>
        /// Matches only by name and parameter count and invokes the first match, so overloads of
        /// equal arity are not told apart; exceptions from the target arrive wrapped in
        /// TargetInvocationException.
        /// </summary>
        static object Call(object o, string name, params object[] args)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(Any))
                    if (m.Name == name && m.GetParameters().Length == args.Length)
                        return m.Invoke(o, args);
            }
            throw new MissingMethodException(name);
        }

        static string TrendsFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        // The editor as Main starts it: the select dialog with the default trends checked, then OK.
        static TrendEditor StartEditor(string folder)
        {
            TrendEditor editor = NewEditor(folder);
            var dialog = (DialogTrendSelect)Field(editor, "trendSelectDialog");
            dialog.DialogMode = TrendDialogMode.New;
            dialog.Reset(true);
            // The OK handler is invoked directly, so the dialog is never shown and no modal loop
            // is entered.
            Call(dialog, "okButton_Click", dialog, EventArgs.Empty);
            return editor;
        }

        static TrendEditor NewEditor(string folder)
        {
            // The instance is discarded; only what its constructor does with the arguments matters
            // here.
            new CommandLineArgs(new[] { "trendsFolder=" + folder });
            TrendEditor.editorMode = true;
            TrendEditor editor = new TrendEditor(folder);
            // A fixed size gives the charts a layout before any pixel coordinates are computed.
            editor.Size = new Size(1000, 700);
            return editor;
        }

        static void Mouse(TrendControl tc, string handler, double x, double y)
        {
            // Transform maps an axis value to a pixel, rounded because MouseEventArgs takes
            // integers; the event is a single left click.
            var e = new MouseEventArgs(MouseButtons.Left, 1, (int)Math.Round(tc.GraphPane.XAxis.Transform(x)),
                (int)Math.Round(tc.GraphPane.YAxis.Transform(y)), 0);
            Call(tc, handler, tc, e);
        }

        [Fact]
        public void StartListsTrendsAndOkShowsTheirCharts()
        {
            TrendEditor editor = StartEditor(TrendsFolder());
            var dialog = (DialogTrendSelect)Field(editor, "trendSelectDialog");
            var names = new ArrayList();
            foreach (Control c in dialog.ParameterGroupBox.Controls) names.Add(c.Text);
            // The dialog's checkboxes list the five trends in this order.
            Assert.Equal(new[] { "Heart rate", "Blood pressure", "SpO2", "Respiration rate", "etCO2" }, names.ToArray());

            // The default selection shows four of the five trends; Blood pressure is second and
            // has two curves.
            Assert.Equal(4, editor.DisplayedTrendList.Count);
            Assert.Equal("Blood pressure", editor.DisplayedTrendList[1].GraphPane.Title);
            Assert.Equal(2, editor.DisplayedTrendList[1].NCurves);
        }

        [Fact]
        public void TrendParametersAfterTheStartDialogShowAnEnabledDialog()
        {
            TrendEditor editor = NewEditor(TrendsFolder());
            var dialog = (DialogTrendSelect)Field(editor, "trendSelectDialog");
            // As Main starts it: the dialog shown modeless over the disabled editor, then OK.
            editor.Show();
            dialog.DialogMode = TrendDialogMode.New;
            dialog.Reset(true);
            dialog.Show();
            editor.Enabled = false;
            var open = (Button)Field(dialog, "openButton");
            var cancel = (Button)Field(dialog, "cancelButton");
            Assert.True(open.Visible && !cancel.Visible);
            Call(dialog, "okButton_Click", dialog, EventArgs.Empty);

            // The toolbar handler is expected to block while its dialog is up, so a timer ticking
            // inside that message loop records the dialog's state and presses OK.
            bool enabled = false, selectButtons = false;
            var timer = new Timer { Interval = 200 };
            timer.Tick += delegate
            {
                timer.Stop();
                enabled = dialog.Enabled;
                selectButtons = cancel.Visible && !open.Visible;
                ((CheckBox)dialog.ParameterGroupBox.Controls[4]).Checked = true;
                Call(dialog, "okButton_Click", dialog, EventArgs.Empty);
            };
            timer.Start();
            var add = new ToolBarButtonClickEventArgs((ToolBarButton)Field(editor, "btnTb7Add"));
            Call(editor, "toolBar1_ButtonClick", editor, add);
            // The dialog reached from the toolbar must be enabled and show Cancel in place of
            // Open.
            Assert.True(enabled && selectButtons);
            Assert.Equal(5, editor.DisplayedTrendList.Count);
            editor.Dispose();
        }

        [Fact]
        public void ClickAddsPointThatCanBeDraggedAndDeleted()
        {
            TrendEditor editor = StartEditor(TrendsFolder());
            TrendControl tc = editor.DisplayedTrendList[0];
            // The chart needs a real size for pixel transforms; its curve starts with two points.
            tc.Size = new Size(900, 150);
            CurveItem curve = tc.GraphPane.CurveList[0];

            // A click at minute 3 falls between the two end points, so the new point becomes index
            // 1 and is selected.
            Mouse(tc, "MyMouseDown", 3.0, 0.0);
            Assert.Equal(3, curve.NPts);
            Assert.Equal(1, curve.SelectedIndex);
            Assert.Equal(3.0, curve.X[1], 1);

            // Dragging moves the selected point; the value is checked in a range because pixel
            // rounding shifts it slightly.
            Mouse(tc, "MyMouseMove", 4.0, 100.0);
            Call(tc, "MyMouseUp", tc, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            Assert.Equal(4.0, curve.X[1], 1);
            Assert.InRange(curve.Y[1], 95.0, 105.0);

            // A click away from existing points adds a fourth point; DeleteAllPoints then leaves
            // only the two end points.
            Mouse(tc, "MyMouseDown", 6.0, 100.0);
            Assert.Equal(4, curve.NPts);
            tc.DeleteAllPoints(null, EventArgs.Empty);
            Assert.Equal(2, curve.NPts);

            // Blood pressure's two curves are edited together: deleting the second-last point
            // takes the same point from both.
            TrendControl bp = editor.DisplayedTrendList[1];
            bp.Size = new Size(900, 150);
            // Points at 2.5 and 5 minutes give 0, 2.5, 5 and the end point; deleting the
            // second-last leaves three with 2.5 at index 1.
            Mouse(bp, "MyMouseDown", 2.5, 0.0);
            Mouse(bp, "MyMouseDown", 5.0, 0.0);
            bp.DeletePoint(null, EventArgs.Empty);
            foreach (CurveItem each in bp.GraphPane.CurveList)
            {
                Assert.Equal(3, each.NPts);
                Assert.Equal(2.5, each.X[1], 1);
            }
        }

        [Fact]
        public void ZoomHalvesAndRestoresTheValueRange()
        {
            TrendEditor editor = StartEditor(TrendsFolder());
            TrendControl tc = editor.DisplayedTrendList[0];
            double range = tc.GraphPane.YAxis.Max - tc.GraphPane.YAxis.Min;
            // ZoomIn halves the value range around the given value; ZoomOut restores it, after
            // which no further zoom-out is possible.
            tc.ZoomIn(0.0);
            Assert.Equal(range / 2, tc.GraphPane.YAxis.Max - tc.GraphPane.YAxis.Min, 6);
            tc.ZoomOut(0.0);
            Assert.Equal(range, tc.GraphPane.YAxis.Max - tc.GraphPane.YAxis.Min, 6);
            Assert.False(tc.CanZoomOut);
        }

        [Fact]
        public void SavedInfusionTrendOpensWithTheSamePointsAndSeconds()
        {
            string folder = TrendsFolder();
            TrendEditor editor = StartEditor(folder);
            TrendControl bp = editor.DisplayedTrendList[1];
            // Only the first curve gets the point; AlignCurves brings the second curve into line
            // before the trend is saved.
            bp.GraphPane.CurveList[0].AddPoint(2.5, 120.0);
            bp.AlignCurves();
            string file = Path.Combine(folder, "saved.tnd");
            // As SaveTrend writes an infusion trend.
            string infusion = string.Join(Environment.NewLine, "Infusion", "true", "NormalizeTime", "30", "");
            File.WriteAllText(file, "saved.tnd" + Environment.NewLine + infusion + bp.Save());

            TrendEditor reopened = NewEditor(folder);
            // Show comes after loading because a control reports Visible as false while its form
            // is hidden.
            Call(reopened, "LoadTrend", file);
            reopened.Show();
            var seconds = (Control)Field(reopened, "txtInfusionSec");
            Assert.True(reopened.Infusion);
            Assert.True(seconds.Visible);
            Assert.Equal("30", seconds.Text);
            TrendControl back = reopened.DisplayedTrendList[0];
            Assert.Equal("Blood pressure", back.GraphPane.Title);
            // The reopened trend is expected to hold the added point at 2.5 minutes between the
            // end points at 0 and 10, with 120 in the middle of the second curve.
            Assert.Equal(new[] { 0.0, 2.5, 10.0 }, back.GraphPane.CurveList[0].X);
            Assert.Equal(new[] { 0.0, 120.0, 0.0 }, back.GraphPane.CurveList[1].Y);
            Assert.False(back.EditEach);
            reopened.Dispose();
        }

        [Fact]
        public void PrintDrawsEachChartInBlackOnThePage()
        {
            TrendEditor editor = StartEditor(TrendsFolder());
            TrendControl tc = editor.DisplayedTrendList[0];
            // SetBounds gives the chart a definite size, and the added point lies inside its value
            // range.
            tc.SetBounds(0, 0, 800, 200);
            tc.GraphPane.CurveList[0].AddPoint(5.0, 250.0);
            using (var page = new Bitmap(800, 400))
            using (Graphics g = Graphics.FromImage(page))
            {
                g.Clear(Color.White);
                // The offset of 100 moves the chart down the page.
                tc.DrawToPrint(g, 100, false);
                // The next chart on the page gets the page's width.
                Assert.Equal(new RectangleF(0, 0, 800, 400), g.VisibleClipBounds);
                // Nothing above the offset; the curve, printed black, rises to 250 at 5 minutes,
                // 100 pixels lower than on the screen.
                Assert.Equal(Color.White.ToArgb(), page.GetPixel(400, 50).ToArgb());
                // The screen transforms give the point's pixel; the printed copy lies 100 pixels
                // lower.
                int x = (int)tc.GraphPane.XAxis.Transform(5.0);
                int y = (int)tc.GraphPane.YAxis.Transform(250.0) + 100;
                Assert.Equal(Color.Black.ToArgb(), page.GetPixel(x, y).ToArgb());
            }
        }

        [Fact]
        public void PrintSendsEveryChartToThePrinter()
        {
            TrendEditor editor = StartEditor(TrendsFolder());
            // The setup's CUPS PDF printer writes each job to ~/PDF.
            string printouts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
            // One second earlier, so a printout written within the same second still counts as
            // new.
            DateTime start = DateTime.Now.AddSeconds(-1);
            var document = new TrendPrintDocument(editor);
            document.Print();
            // After one print run every chart has been placed, so the last placed index is the
            // last chart's.
            Assert.Equal(editor.DisplayedTrendList.Count - 1, (int)Field(document, "pageLastControlIndex"));
            // Room for between one and two trends a page: each trend gets a page of its own.
            editor.DisplayedTrendList[0].Height = 600;
            document.Print();
            // One page per chart: the page count equals the number of charts.
            Assert.Equal(editor.DisplayedTrendList.Count, (int)Field(document, "currentPageNum"));
            Assert.Equal(editor.DisplayedTrendList.Count - 1, (int)Field(document, "pageLastControlIndex"));
            bool written = false;
            // Polls every half second, for about a minute at most, for a PDF written since the
            // start.
            for (int i = 0; i < 120 && !written; i++)
            {
                System.Threading.Thread.Sleep(500);
                written = Directory.Exists(printouts) &&
                    Array.Exists(Directory.GetFiles(printouts, "*.pdf"), f => File.GetLastWriteTime(f) >= start);
            }
            Assert.True(written);
        }

        [Fact]
        public void HelpStartsTheDocumentationViewer()
        {
            // ShowHelp starts a separate process; the test scans each process's command line under
            // /proc, where arguments are separated by NUL bytes.
            TrendEditor.ShowHelp();
            string started = null;
            for (int i = 0; i < 100 && started == null; i++)
            {
                System.Threading.Thread.Sleep(100);
                foreach (string process in Directory.GetDirectories("/proc"))
                {
                    string commandLine;
                    // A process can exit between the folder listing and the read, which raises
                    // IOException; such entries are skipped.
                    try { commandLine = File.ReadAllText(Path.Combine(process, "cmdline")).Replace('\0', ' '); }
                    catch (IOException) { continue; }
                    if (commandLine.Contains("DocumentationViewer.exe"))
                    {
                        started = commandLine;
                        // The viewer found is killed so that it does not outlive the test.
                        System.Diagnostics.Process.GetProcessById(int.Parse(Path.GetFileName(process))).Kill();
                    }
                }
            }
            Assert.Contains("doc=trendEditorHelp", started);
        }

        // A WM_COPYDATA message of the host program: the header (reserved, protocol, history
        // rows, history width, current second, trend count, min/max rows, all halted), the
        // history's items, then each trend's name and the numbers after it.
        static void SendTrends(TrendEditor.WindowMessageHandler handler, int[] header, int[] history, params Tuple<string, int[]>[] trends)
        {
            var payload = new MemoryStream();
            var w = new BinaryWriter(payload);
            // BinaryWriter writes each int as four little-endian bytes; trend names follow as
            // NUL-terminated ASCII.
            foreach (int v in header) w.Write(v);
            foreach (int v in history) w.Write(v);
            foreach (var trend in trends)
            {
                w.Write(Encoding.ASCII.GetBytes(trend.Item1 + "\0"));
                foreach (int v in trend.Item2) w.Write(v);
            }
            byte[] data = payload.ToArray();

            // The payload and the COPYDATASTRUCT pointing at it go into unmanaged memory; both
            // blocks are freed once WndProc returns, so the handler must copy anything it keeps.
            IntPtr buffer = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, buffer, data.Length);
            var cds = new Win32.COPYDATASTRUCT { dwData = 555, cbData = data.Length, lpData = buffer };
            IntPtr pcds = Marshal.AllocHGlobal(Marshal.SizeOf(cds));
            Marshal.StructureToPtr(cds, pcds, false);
            // WndProc is protected, so it is called through reflection with a message that has no
            // window handle.
            Call(handler, "WndProc", Message.Create(IntPtr.Zero, Win32.WM_COPYDATA, IntPtr.Zero, pcds));
            Marshal.FreeHGlobal(pcds);
            Marshal.FreeHGlobal(buffer);
        }

        [Fact]
        public void ViewerShowsTrendsFromCopyDataMessage()
        {
            new CommandLineArgs(new[] { "trendViewer=1", "trendsFolder=" + TrendsFolder() });
            // Viewer mode; the finally block sets editorMode back because it is static and the
            // other tests expect the editor.
            TrendEditor.editorMode = false;
            try
            {
                var viewer = new TrendViewer();
                var handler = new TrendEditor.WindowMessageHandler(viewer);
                var history = new System.Collections.Generic.List<int>();
                for (int i = 0; i < 3; i++)
                {
                    // trend id, curve id, value * 1000, seconds: heart rate and SpO2
                    history.AddRange(new[] { 0, 0, (70 + i) * 1000, i * 60, 2, 0, 95000, i * 60 });
                }
                // A trend: minimum or infusion, its second value, paused, sound, min/max row,
                // curves, then each curve's trend id, curve id, point count and points.
                Func<int, int, int[]> oneCurve = (id, curve) => new[] { 7, 0, 0, 0, 0, 1, id, curve, 2, 0, 0, 600, 1000 };
                // Header: protocol 1005, 3 history rows of 2 entries, current second 120, 2
                // trends, no min/max rows, not halted.
                SendTrends(handler, new[] { 0, 1005, 3, 2, 120, 2, 0, 0 }, history.ToArray(),
                    Tuple.Create("Trend A", oneCurve(0, 0)), Tuple.Create("Trend B", oneCurve(2, 0)));
                Call(viewer, "onTimer", viewer, EventArgs.Empty);

                var combo = (ComboBox)Field(viewer, "TrendNamesListbox");
                // The list holds one more item than there are trends, so the second trend sits at
                // index 2.
                Assert.Equal(3, combo.Items.Count);
                Assert.Equal("Trend B", combo.Items[2]);
                // One chart for each trend id in the history, heart rate and SpO2.
                Assert.Equal(2, viewer.DisplayedTrendList.Count);
                Assert.Equal("SpO2", viewer.DisplayedTrendList[1].GraphPane.Title);
                // The cursor sits at the current second: 120 seconds is 2 minutes.
                Assert.Equal(2.0, viewer.DisplayedTrendList[0].GraphPane.CursorPos, 6);
                CurveItem heartRate = viewer.DisplayedTrendList[0].GraphPane.CurveList[0];
                // Minutes and values; a gap of a minute holds the last value until a second before.
                Assert.Equal(new[] { 0.0, 59 / 60.0, 1.0, 119 / 60.0, 2.0 }, new ArraySegment<double>(heartRate.X, 0, 5));
                Assert.Equal(new[] { 70.0, 70.0, 71.0, 71.0, 72.0 }, new ArraySegment<double>(heartRate.Y, 0, 5));

                // The jump cursor dragged out of the plot goes back to where it was.
                TrendControl tc = viewer.DisplayedTrendList[0];
                tc.Size = new Size(900, 150);
                // The press at the cursor's minute grabs it; the move then goes to twice the axis
                // maximum, outside the plot.
                Mouse(tc, "MyMouseDown", 2.0, tc.GraphPane.YAxis.Min + 1);
                Mouse(tc, "MyMouseMove", 2.5, tc.GraphPane.YAxis.Max * 2);
                Assert.Equal(2.0, tc.GraphPane.CursorPos, 6);

                // The host clears its data, then sends trends before their history comes: the
                // heart rate without history, and blood pressure with history for a curve that
                // has no current data.
                Call(handler, "WndProc", Message.Create(IntPtr.Zero, TrendEditor.windowMessageSimManTrendViewClearData, IntPtr.Zero, IntPtr.Zero));
                // One history entry for blood pressure's second curve, 80 at 150 seconds (2.5
                // minutes), with the current second at 180.
                SendTrends(handler, new[] { 0, 1005, 1, 1, 180, 2, 0, 0 }, new[] { 1, 1, 80000, 150 },
                    Tuple.Create("Trend A", oneCurve(0, 0)), Tuple.Create("Trend C", oneCurve(1, 0)));
                Call(viewer, "onTimer", viewer, EventArgs.Empty);
                // IndexOfId looks the chart up by trend id, since its position in the list is not
                // fixed here.
                TrendControl bp = viewer.DisplayedTrendList[viewer.DisplayedTrendList.IndexOfId(1)];
                Assert.Equal(new[] { 2.5, 3.0 }, bp.GraphPane.CurveList[1].X);
                // With no current data for that curve, the history value is held from 2.5 minutes
                // to the current 3 minutes.
                Assert.Equal(new[] { 80.0, 80.0 }, bp.GraphPane.CurveList[1].Y);
            }
            finally
            {
                TrendEditor.editorMode = true;
            }
        }
    }
}
