/*
 * Runs a Windows Forms editor for trend files (.tnd). In viewer mode it instead receives trend
 * data that another process pushes through window messages. Main reads the command line, resolves
 * the trends folder and starts either TrendViewer or this editor; the static editorMode it sets is
 * read by the constructor and by the message handler, so it must be set before any form is built.
 * The constructor picks a UI culture, loads trend parameters from an XML file, registers named
 * window messages once per process and subclasses the form's window with WindowMessageHandler. In
 * editor mode, selection events from each TrendControl go through SetSelected into the toolbar
 * fields, and edits in those fields are written back into the selected curve's X and Y arrays;
 * LoadTrend and SaveTrend read and write the same line-based file format, and trends_changed links
 * every edit to the save prompts in Reset and on closing.
 */
using Lleap.Common.Configs;
using Lleap.EventHub.Handler.Services.LleapEventHubHandler;
using Zalrevel.Events.Models.Common;
using Zalrevel.Events.Models.Enums;
using UnifiedTools;
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO;
using System.Globalization;
using System.Threading;
using System.Security.Permissions;
using System.Drawing;
using US.GovUnitTests.SapsCommon;
using System.Windows.Forms;

namespace TrendEditor
{
	/// <summary>
	/// Sound types passed to MessageBeep; the toolbar uses Error when a delete command arrives with
	/// no trend selected.
	/// </summary>
	public enum MessageBeepType
	{
		SimpleBeep = -1,
		Information = 0x00000040,
		Warning = 0x00000030,
		Question = 0x00000020,
		Error = 0x00000010,
	}
}

namespace TrendEditor
{
	/// <summary>
	/// Summary description for TrendEditor.
	/// </summary>
	public class TrendEditor : System.Windows.Forms.Form
	{
		/// <summary>
		/// Guards the RegisterWindowMessage calls, so the static message ids are filled in only by
		/// the first form built in the process.
		/// </summary>
		private static bool registered = false;

		/// <summary>
		/// Id of the ready notification this form sends to the caller window; it stays zero until
		/// the constructor registers it.
		/// </summary>
		public static uint windowMessageTrendEditReady = 0;
		private const string windowMessageTrendEditReadyString = "TrendEditorReady";

		/// <summary>
		/// Compared with COPYDATASTRUCT.dwData, not with the message number: a WM_COPYDATA carrying
		/// this id asks the editor to open a named trend.
		/// </summary>
		public static uint windowMessageTrendEditFileOpen = 0;
		private const string windowMessageTrendEditFileOpenString = "TrendRequestFileOpen";

		/// <summary>
		/// Each name is registered with RegisterWindowMessage, and any process that registers the
		/// same string gets the same id; that is how both sides agree on the numbers stored in the
		/// int fields.
		/// </summary>
		public static string windowMessageGetTrendViewHandleString = "SimManGetTrendViewHandle";
		public static int    windowMessageGetTrendViewHandle = 0;

		public static string windowMessageSetTrendViewHandleString = "SimManSetTrendViewHandle";
		public static int    windowMessageSetTrendViewHandle = 0;

		public static string windowMessageSimManTrendViewClearDataString = "SimManTrendViewClearData";
		public static int    windowMessageSimManTrendViewClearData = 0;
		
		public static string windowMessageSimManTrendViewTrendControlString = "SimManTrendViewTrendControl";
		public static int    windowMessageSimManTrendViewTrendControl = 0;

		public static string frameText = "Trend Editor";

		// sim man extension
		public static bool    editorMode = true;

		/// <summary>
		/// Window handle that arrives with the get-handle request; the reply with this window's
		/// handle is posted back to it.
		/// </summary>
		protected static int mainSimManWindowHandle;

		/// <summary>
		/// Attached to the form's window through AssignHandle, so it sees WM_COPYDATA and the
		/// registered messages before the form does and passes everything else to base.WndProc.
		/// tRef is cast to TrendViewer only in branches that require editorMode to be false.
		/// </summary>
		public class WindowMessageHandler : NativeWindow {
			TrendEditor tRef;
		
			public WindowMessageHandler(TrendEditor _t) {
				tRef = _t;
			}

			/// <summary>
			/// Reads a 32-bit int at a byte offset in the copied payload. The check is done in long
			/// so that offset + 4 cannot wrap around. With cbData 32, offset 28 reads the last int
			/// and offset 29 throws ArgumentOutOfRangeException, which WndProc catches to stop
			/// parsing.
			/// </summary>
			private static int ReadPayloadInt32(Win32.COPYDATASTRUCT cds, int offset) {
				if(offset < 0 || (long)offset + 4 > (long)cds.cbData)
					throw new ArgumentOutOfRangeException("offset");
				return Marshal.ReadInt32((IntPtr)((long)cds.lpData + offset));
			}

			/// <summary>
			/// Reads a NUL-terminated ANSI string at offset by scanning byte by byte, and throws if
			/// no terminator occurs before cbData. The terminator is not part of the result, so
			/// callers advance by Length + 1.
			/// </summary>
			private static string ReadPayloadAnsiString(Win32.COPYDATASTRUCT cds, int offset) {
				long size = (long)cds.cbData;
				if(offset < 0)
					throw new ArgumentOutOfRangeException("offset");
				int length = 0;
				while(true) {
					if((long)offset + length >= size)
						throw new ArgumentOutOfRangeException("offset");
					if(Marshal.ReadByte((IntPtr)((long)cds.lpData + offset + length)) == 0)
						break;
					length++;
				}
				return Marshal.PtrToStringAnsi((IntPtr)((long)cds.lpData + offset), length);
			}

			/// <summary>
			/// Handles three kinds of message: WM_COPYDATA (an open-file request or, in viewer
			/// mode, a binary trend snapshot), the get-handle request and the clear-data request.
			/// WM_COPYDATA returns without reaching base.WndProc whatever its dwData.
			/// </summary>
			[PermissionSetAttribute(SecurityAction.Demand, Name="FullTrust")]
			protected override void WndProc(ref Message m)
			{
				if (m.Msg == Win32.WM_COPYDATA) {
					// The struct is copied out of lParam; the data lpData points to is only valid
					// while this synchronous message is being handled, so every read happens
					// before returning.
					Win32.COPYDATASTRUCT cds = (Win32.COPYDATASTRUCT)Marshal.PtrToStructure(m.LParam, typeof(Win32.COPYDATASTRUCT));
					if (cds.dwData == TrendEditor.windowMessageTrendEditFileOpen) {
						// The payload is read as a NUL-terminated string in the platform default
						// character set; it is a bare trend name, without folder or extension.
						string fileName = Marshal.PtrToStringAuto(cds.lpData);

						if((fileName != null) &&
						   (tRef.strTrendsFolder != null) &&
						   !(fileName.Equals("")) &&
						   !(tRef.strTrendsFolder.Equals(""))) {

							// Adds a trailing backslash when it is missing, so folder T and name
							// abc give T\abc.tnd.
							if (tRef.strTrendsFolder.LastIndexOf("\\") != tRef.strTrendsFolder.Length-1)
								tRef.strTrendsFolder += "\\";

							fileName = tRef.strTrendsFolder + fileName + ".tnd";
							
							if(File.Exists(fileName)) {
								// Reset may prompt to save the current trend; if the user cancels
								// or the save fails it returns false and the requested file is not
								// loaded.
								if(tRef.Reset()) {
									tRef.LoadTrend(fileName);
								}
							} else {
								MessageBox.Show(translate.CouldNotFind + " " + fileName);
							}
						} else if(tRef.strTrendsFolder == null || tRef.strTrendsFolder == ""){
							MessageBox.Show(translate.TrendFolderBlank);
							tRef.log("file to open: " + fileName + "But tRef.strTrendsfolder is blank!");
						}
					} else if (cds.dwData == 555 && TrendEditor.editorMode == false) {
						// A dwData of 555 carries a binary snapshot of trend data and is accepted
						// only in viewer mode. The lock on trendDataCriticalSection is held for
						// the whole parse, and the finally below releases it on every exit,
						// including the early return for a wrong version.
						Monitor.Enter(((TrendViewer)tRef).trendDataCriticalSection);
						try {
							// The header is eight ints: an unused first int, protocol version,
							// history row count, history width, current second, curve-name record
							// count, min/max record count and the all-paused flag. The variable
							// part therefore starts at byte 32.
							int offset = 0;
							// The first int is read only for its bounds check; its value is
							// discarded.
							ReadPayloadInt32(cds, offset);
							offset += 4;
							((TrendViewer)tRef).lastProtocolVersion = ReadPayloadInt32(
								cds, offset);

							// Any protocol version other than 1005 is ignored before any viewer
							// data is changed.
							if(((TrendViewer)tRef).lastProtocolVersion != 1005)
							{
								return;
							}

							offset += 4;
							int historyLen = ReadPayloadInt32(
								cds, offset);
							offset += 4;
							int historyWidth = ReadPayloadInt32(
								cds, offset);
							offset += 4;
							((TrendViewer)tRef).setCurrentSecond(
								ReadPayloadInt32(
								cds, offset) );
							offset += 4;
							int curveNameInfoLen = ReadPayloadInt32(
								cds, offset);
							offset += 4;
							int minMaxValsLen = ReadPayloadInt32(
								cds, offset);
							offset += 4;
							int allTrendsAreHalted = ReadPayloadInt32(
								cds, offset);
							offset += 4;
							((TrendViewer)tRef).setAllTrendsPaused(
								allTrendsAreHalted != 0);

							// History block: historyLen times historyWidth records of 16 bytes
							// each, read as denominator, prodId, parameterId, numerator, while
							// addHistoryData takes numerator before parameterId. With 2 rows of
							// width 3 the block is 96 bytes, and the min/max block starts at byte
							// 128.
							for(int i = 0; i < historyLen; i++) {
								for(int j = 0; j < historyWidth; j++) {
									int denominator = ReadPayloadInt32(
										cds, offset);
									offset += 4;
									int prodId = ReadPayloadInt32(
										cds, offset);
									offset += 4;
									int parameterId = ReadPayloadInt32(
										cds, offset);
									offset += 4;
									int numerator = ReadPayloadInt32(
										cds, offset);
									offset += 4;
								
									((TrendViewer)tRef).addHistoryData(
										denominator, prodId, numerator, parameterId);
 								}
							}

							// Min/max block: minMaxValsLen records of four ints each, passed on in
							// payload order.
							for(int i = 0; i < minMaxValsLen; i++) {
								int minVal0 = ReadPayloadInt32(
									cds, offset);
								offset += 4;
								int maxVal0 = ReadPayloadInt32(
									cds, offset);
								offset += 4;
								int minVal1 = ReadPayloadInt32(
									cds, offset);
								offset += 4;
								int maxVal1 = ReadPayloadInt32(
									cds, offset);
								offset += 4;
								((TrendViewer)tRef).setMinMaxVals(minVal0, maxVal0,
									minVal1, maxVal1);
							}

							((TrendViewer)tRef).clearTrendData();
							// Trend data is cleared only after history and min/max have been
							// parsed. A payload that runs short before that point leaves the
							// previous trends in place; one that runs short inside this loop
							// leaves a partial list and skips compareTrendLists. Each record is a
							// NUL-terminated name, six ints, then numCurves curve blocks.
							for(int i = 0; i < curveNameInfoLen; i++) {
								string trendName = ReadPayloadAnsiString(
									cds, offset);
								// Moves past the name and its terminator: the name HR advances the
								// offset by 3.
								offset += trendName.Length + 1;
								int minOrInfusion = ReadPayloadInt32(
									cds, offset);
								offset += 4;
								int minOrInfusion2 = ReadPayloadInt32(
									cds, offset);
								offset += 4;
								bool initialStateIsPaused = ReadPayloadInt32(
									cds, offset) != 0;
								offset += 4;
								int soundIndex = ReadPayloadInt32(
									cds, offset);
								offset += 4;
								int minMaxInfoIndex = ReadPayloadInt32(
									cds, offset);
								offset += 4;
								int numCurves = ReadPayloadInt32(
									cds, offset);
								offset += 4;
								// addTrendData returns the index that the curve blocks which
								// follow are attached to.
								int index = ((TrendViewer)tRef).addTrendData(trendName, minOrInfusion, 
									initialStateIsPaused, soundIndex,
									minMaxInfoIndex, minOrInfusion2);
								for(int j = 0; j < numCurves; j++) {
									int denominator = ReadPayloadInt32(
										cds, offset);
									offset += 4;
									int prodId = ReadPayloadInt32(
										cds, offset);
									offset += 4;
									int numberOfPoints = ReadPayloadInt32(
										cds, offset);
									offset += 4;
									// Each point takes 8 bytes (two ints), so the count is checked
									// against the bytes left before the arrays are allocated. A
									// count of one million in a small payload throws here and
									// allocates nothing.
									if(numberOfPoints < 0 ||
									   (long)numberOfPoints * 8 > (long)cds.cbData - offset)
										throw new ArgumentOutOfRangeException("numberOfPoints");
									int[] points0 = new int[numberOfPoints];
									int[] points1 = new int[numberOfPoints];
									for(int k = 0; k < numberOfPoints; k++) {
										points0[k] = ReadPayloadInt32(
											cds, offset);
										offset += 4;
										points1[k] = ReadPayloadInt32(
											cds, offset);
										offset += 4;
									}
									((TrendViewer)tRef).addTrendCurveData(
										index, denominator, prodId, points0, points1);
								}
							}
							
							((TrendViewer)tRef).compareTrendLists();
						} catch(ArgumentOutOfRangeException) {
						} finally {
							// Runs after the version return, after a full parse and after a caught
							// out-of-range read alike.
							Monitor.Exit(((TrendViewer)tRef).trendDataCriticalSection);
						}
					}
					// WM_COPYDATA never reaches base.WndProc, whatever its dwData.
					return;
					
				} else if(m.Msg == windowMessageGetTrendViewHandle && TrendEditor.editorMode == false) {
					// wParam holds the requester's window handle. The reply carries this window's
					// handle as wParam and is sent with PostMessage, so the requester is not
					// blocked waiting for it.
					mainSimManWindowHandle = (int)m.WParam;

					Console.WriteLine("windowMessageGetTrendViewHandle received with wParam="
						+ mainSimManWindowHandle.ToString());
					Console.WriteLine("\t PostMessage( "
						+ mainSimManWindowHandle.ToString() + ","
						+ windowMessageSetTrendViewHandle.ToString() + ","
						+ this.Handle.ToInt32().ToString() + ","
						+ 0.ToString() + ")");
					Win32.PostMessage(mainSimManWindowHandle,
						windowMessageSetTrendViewHandle,
						this.Handle.ToInt32(), 0);

				} else if(m.Msg == windowMessageSimManTrendViewClearData && TrendEditor.editorMode == false) {
					((TrendViewer)tRef).clearHistoryData();
					((TrendViewer)tRef).clearTrendData();
				
				} else {
					// Every other message keeps the form's normal processing.
					base.WndProc(ref m);
				}
			}
		};

		private const string strLongestYLabel = "-100";

		/// <summary>
		/// Created on the first Print command and reused afterwards.
		/// </summary>
		private TrendPrintDocument printDoc;

		private ParameterINI   iniParams;
		protected System.Windows.Forms.Panel    trendCtrlPanel;
		protected System.Windows.Forms.Splitter splitter1;

		/// <summary>
		/// Maps each trend name in the parameter file to its index string; filled once by
		/// initAllTrendIDs.
		/// </summary>
		private SortedList     allTrendIDs;
		/// <summary>
		/// The trend graphs in display order; layout in TrendEditor_Resize and the curve order
		/// written by SaveTrend follow this order.
		/// </summary>
		protected TrendControlList displayedTrendsList;

		/// <summary>
		/// Curve that holds the selected point, or null; its SelectedIndex is the point edited
		/// through the toolbar fields.
		/// </summary>
		private CurveItem      selectedCurve;
		private TrendControl   selectedTrendControl;
		private DialogTrendSelect trendSelectDialog;

		/// <summary>
		/// Folder for the open and save dialogs and for names in open-file requests. It is set by
		/// the folder constructor and stays empty if the user cancels the folder browser.
		/// </summary>
		private string strTrendsFolder = null;

		protected int ctrlWidth;
		protected int ctrlHeight;

		protected System.Windows.Forms.ToolBar toolBar1;
		protected System.Windows.Forms.ImageList imageList1;
		protected System.Windows.Forms.ToolBarButton btnTb1New;
		protected System.Windows.Forms.ToolBarButton btnTb2Open;
		protected System.Windows.Forms.ToolBarButton btnTb3Save;
		protected System.Windows.Forms.ToolBarButton btnTb4Print;
		protected System.Windows.Forms.ToolBarButton btnTb5Help;
		protected System.Windows.Forms.ToolBarButton btnTb7Add;
		private System.Windows.Forms.ToolBarButton btnTb8DeleteAll;
		
		private System.Windows.Forms.ToolTip toolbarToolTip;

		/// <summary>
		/// Current time span of every graph, in minutes, as last set by SetTimeRange.
		/// </summary>
		protected int trendWindowLength;
		/// <summary>
		/// Last integer parsed from the normalize-seconds field; zero when parsing fails.
		/// </summary>
		private int secondsToNormalize;

		protected System.Windows.Forms.CheckBox chckBxInfusion;
		protected System.Windows.Forms.TextBox txtInfusionSec;
		protected System.Windows.Forms.Label lblSecToNorm;
		protected System.Windows.Forms.TextBox txtTrendLength;

		/// <summary>
		/// Re-entry guard shared by the two text-field handlers: their message boxes and Clear
		/// calls can raise Leave or KeyDown again while a handler is still running.
		/// </summary>
		private bool flag = false;

		/// <summary>
		/// Unsaved-changes flag: set by edits and by SetTimeRange, cleared by Reset, LoadTrend and
		/// a successful SaveTrend.
		/// </summary>
		protected bool trends_changed;
		private string trendName = "New Trend";

		protected int lastTimeUpDownSelectedIndex;

		protected System.Windows.Forms.NumericUpDown numUpDownX;
		protected System.Windows.Forms.NumericUpDown numUpDownY;

		protected System.Windows.Forms.Label lblTrendLength1;
		protected System.Windows.Forms.Label lblControlName;
		protected System.Windows.Forms.Label lblTrendLength2;
		protected System.Windows.Forms.Label lblCurveName;

		protected System.Windows.Forms.CheckBox chckBxEditEach;
		protected System.Windows.Forms.Button btnMoveTrendUp;
		protected System.Windows.Forms.Button btnMoveTrendDown;
		protected System.Windows.Forms.Label lblTime;
		protected System.Windows.Forms.Label lblValue;
		protected System.Windows.Forms.DomainUpDown timeUpDownX;
		private System.Windows.Forms.ToolBarButton btnTb7_5DeletePoint;
		
		/// <summary>
		/// Number of graph columns used by TrendEditor_Resize; with 1, every graph spans the panel
		/// width.
		/// </summary>
		protected int cols = 1;

		/// <summary>
		/// Caller window handle from the command line; a nonzero value means the caller is told
		/// when the editor is ready.
		/// </summary>
		protected static int callerFrameWindowHandle = 0;

		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem menuItem4;
		private System.Windows.Forms.MenuItem menuItem12;
		private System.Windows.Forms.MenuItem menuItemFile;
		private System.Windows.Forms.MenuItem menuItemNew;
		private System.Windows.Forms.MenuItem menuItemOpen;
		private System.Windows.Forms.MenuItem menuItemSave;
		private System.Windows.Forms.MenuItem menuItemExit;
		private System.Windows.Forms.MenuItem menuItemPrint;
		private System.Windows.Forms.MenuItem menuItemEdit;
		private System.Windows.Forms.MenuItem menuItemDeleteAll;
		private System.Windows.Forms.MenuItem menuItemDeleteOne;
		private System.Windows.Forms.MenuItem menuItemHelp;
		private System.Windows.Forms.MenuItem menuItemMoveUp;
		private System.Windows.Forms.MenuItem menuItemMoveDown;
		private System.Windows.Forms.MenuItem menuItemView;
		private System.Windows.Forms.MenuItem menuItemZoomIn;
		private System.Windows.Forms.MenuItem menuItemZoomOut;
		private System.Windows.Forms.MenuItem menuItemHelp2;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.MenuItem menuItemAbout;
		private System.Windows.Forms.MenuItem menuItemTrends;
		private System.Windows.Forms.MenuItem menuItem7;
		private System.Windows.Forms.ToolBarButton TbSeparator1;
		private System.Windows.Forms.ToolBarButton btnTbZoomIn;
		private System.Windows.Forms.ToolBarButton btnTbZoomOut;
		private System.Windows.Forms.ToolBarButton TbSeparator2;
		private System.Windows.Forms.ToolBarButton btnTb6Exit;
		private System.Windows.Forms.ToolBarButton btnTbZoomZero;
		private System.Windows.Forms.MenuItem menuItemZoom11;
		private System.Windows.Forms.FolderBrowserDialog folderBrowserDialogSetTrendsFolder;
		private System.Windows.Forms.MenuItem menuItemShowWarnings;
	
		public SortedList AllTrendIDs {
			get { return allTrendIDs; }
		}
		public TrendControlList DisplayedTrendList {
			get { return displayedTrendsList; }
		}
		public System.Windows.Forms.Panel TrendControlsPanel {
			get { return trendCtrlPanel; }
		}
		/// <summary>
		/// Parses the trend length field on every read, and throws FormatException when the text is
		/// not an integer, for example right after an invalid entry cleared it.
		/// </summary>
		public int TrendLength {
				get {
					return Convert.ToInt32(txtTrendLength.Text);
				} }
		public bool Infusion {
				get { return chckBxInfusion.Checked; } }
		/// <summary>
		/// Parses the normalize-seconds field on every read and throws in the same way on
		/// non-integer text.
		/// </summary>
		public int InfusionTime {
				get {
					return Convert.ToInt32(txtInfusionSec.Text);
				} }

		/// <summary>
		/// Holds the full path after LoadTrend but only the file name after SaveTrend. Both dialogs
		/// take the part after the last separator, so either form suggests the same name.
		/// </summary>
		protected string lastOpenFile = "";

		/// <summary>
		/// Set once log has created the file; Dispose uses it to decide whether closeLog must run.
		/// </summary>
		private bool logFileOpened = false;

		private System.IO.StreamWriter logFile;

		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Returns the system default locale id, which the constructor uses as the first UI
		/// culture.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("kernel32.dll")]
		private static extern int GetSystemDefaultLCID();

		[System.Runtime.InteropServices.DllImport("user32.dll", SetLastError=true)]
		public static extern bool MessageBeep(MessageBeepType type);

		private string codeBase;

		/// <summary>
		/// Kept in fields so that SetChange and SetTimeRange can detach and reattach the same
		/// delegate around values they set themselves.
		/// </summary>
		private System.EventHandler numUpDownXHandler;

		private System.EventHandler numUpDownYHandler;

		/// <summary>
		/// Time of the selected point in seconds. It is shown as m:ss in timeUpDownX and kept
		/// between timeXValueMin and timeXValueMax.
		/// </summary>
		private double timeXValue = 0.0;
		private int timeXValueMin = 0;
        /// <summary>
        /// The default upper bound of 600 seconds matches the 10-minute default trend length.
        /// </summary>
        private int timeXValueMax = (10 * 60);
        private string timeXValueString = "0:00";
		private System.Windows.Forms.SaveFileDialog saveFileDialog1;
		private System.Windows.Forms.OpenFileDialog openFileDialog1;

		/// <summary>
		/// Order matters here: the culture is set before any translated text is read,
		/// InitializeComponent runs before any control is touched, iniParams is built before
		/// initAllTrendIDs and the selection dialog, and the messages are registered before WndProc
		/// compares against them.
		/// </summary>
		public TrendEditor()
		{
			// set locale to OS' locale
			Thread.CurrentThread.CurrentUICulture = new CultureInfo(GetSystemDefaultLCID());
			
			// change locale to command line arg
			string lang = CommandLineArgs.getValueOfArg("lang");
			// Without a lang argument, the language stored in the product's registry entry is
			// used. A failed lookup is ignored, and a null result becomes empty so that the system
			// culture stays.
			if(lang == "") {// check register if parameter is blank
				try {
					lang = UnifiedTools.InstallationManager.Instance.GetInstallation(UnifiedTools.InstallationManager.InstallationEnum.SapsCommon).GetProductRegistryEntry(Path.Combine("Languages", "Trend Editor"), "Selected");
				} catch {}

				if(lang == null) {
					lang = "";
				}
			}
			if(lang != "") {
				// Maps two short codes to names the CultureInfo constructor accepts: us becomes en
				// and zh becomes zh-CN.
				if(lang == "us")
					lang="en";				
				if(lang == "zh")
					lang="zh-CN";

				Thread.CurrentThread.CurrentUICulture = new CultureInfo(lang);
				// The formatting culture follows the UI culture, so Convert calls without their
				// own format info parse with the chosen language.
				Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture;
			}

			// load parameter folder depending on which language, english is default
			
			// get default file
			string codeBase = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			string trendFileName = "TrendParamSimMan.xml";
			string defaultTrendFilePath = Path.Combine(codeBase, trendFileName);
			string trendFilePath = defaultTrendFilePath;

			// check for file in country specific folder
			string countryTrendFilePath = Path.Combine(codeBase, Path.Combine(Thread.CurrentThread.CurrentUICulture.Name, trendFileName));
			// The lookup order is the full culture folder (de-DE), then the language folder (de),
			// then the executable folder; the first file that exists is used.
			string langTrendFilePath = Path.Combine(codeBase, Path.Combine(Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName, trendFileName));	

			if(File.Exists(countryTrendFilePath)) {
				trendFilePath = countryTrendFilePath;
			} else if(File.Exists(langTrendFilePath)) {
				trendFilePath = langTrendFilePath;
			}

			InitializeComponent();

			// In viewer mode every top-level menu is hidden.
			if(editorMode == false) {
				foreach(MenuItem m in mainMenu1.MenuItems) {
					m.Visible = false;
				}
			}

			toolbarToolTip = new System.Windows.Forms.ToolTip();
			toolbarToolTip.SetToolTip(btnMoveTrendUp, translate.MoveDiagramUp);
			toolbarToolTip.SetToolTip(btnMoveTrendDown, translate.MoveDiagramDown);

			// Reads the designer default of 10 minutes.
			trendWindowLength = Convert.ToInt32(txtTrendLength.Text);
			
			trendName = translate.trendselectNewTrendText;
			frameText = translate.TrendEditor;
			this.Text = frameText + " - " + trendName;

			iniParams      = new ParameterINI(trendFilePath);
			allTrendIDs    = new SortedList();
			
			// The handlers are attached only in editor mode, so the viewer never writes spin-box
			// values into curves.
			numUpDownXHandler = new EventHandler(numUpDownX_ValueChanged);
			numUpDownYHandler = new EventHandler(numUpDownY_ValueChanged);
			if(editorMode) {
				numUpDownX.ValueChanged += numUpDownXHandler;
				numUpDownY.ValueChanged += numUpDownYHandler;
				EnableToolbarFields(false);

				// timeUpDownX keeps three items with the real value in the middle. Moving to index
				// 0 adds 10 seconds and moving to index 2 subtracts 10; setTimeXValue then writes
				// the new text back into index 1 and selects it again.
				timeUpDownX.Items.Add("dummy");
				timeUpDownX.Items.Add("0:00");
				timeUpDownX.Items.Add("dummy");
				timeUpDownX.SelectedIndex = 1;
			}

			initAllTrendIDs();
			displayedTrendsList = new TrendControlList(trendCtrlPanel);
			
			trendSelectDialog = new DialogTrendSelect();
			trendSelectDialog.ParameterOrder = TrendDialogParameterOrder.ByXmlTrendId;
			trendSelectDialog.Initialize(this);
			trendSelectDialog.DialogTrendOk += new DialogTrendSelect.DialogTrendOkHandler(DisplaySelectedParameters);
			trendSelectDialog.DialogTrendOpen += new DialogTrendSelect.DialogTrendOpenHandler(OpenFile);

			// strTrendsFolder is still null at this point, because the folder constructors assign
			// it only after this constructor returns; OpenFile sets the initial directory again
			// when it runs.
			if (strTrendsFolder != null && !strTrendsFolder.Equals("")) {
				openFileDialog1.InitialDirectory = strTrendsFolder;
			}
			// Registered once per process; later forms reuse the static ids.
			if(registered == false) {
				windowMessageGetTrendViewHandle =
					(int)Win32.RegisterWindowMessage(windowMessageGetTrendViewHandleString);
				windowMessageSetTrendViewHandle =
					(int)Win32.RegisterWindowMessage(windowMessageSetTrendViewHandleString);
				windowMessageSimManTrendViewClearData =
					(int)Win32.RegisterWindowMessage(windowMessageSimManTrendViewClearDataString);
				windowMessageSimManTrendViewTrendControl =
					(int)Win32.RegisterWindowMessage(windowMessageSimManTrendViewTrendControlString);

				windowMessageTrendEditReady = Win32.RegisterWindowMessage(windowMessageTrendEditReadyString);
				windowMessageTrendEditFileOpen = Win32.RegisterWindowMessage(windowMessageTrendEditFileOpenString);
				registered = true;
			}

			WindowMessageHandler messageHandler = new WindowMessageHandler(this);
			// Reading Handle creates the window here, so the subclass is attached before the
			// handle is given to any caller.
			IntPtr hwnd = this.Handle;
			if(!hwnd.Equals(null)) {
				messageHandler.AssignHandle(hwnd);
			}
			
			setCodeBase();


			// extraUtil keeps a reference to this item, which is shown only while warnings are
			// disabled.
			menuItemShowWarnings.Text = translate.menuItemShowWarnings;
			extraUtil.menuItemToUpdate = menuItemShowWarnings;
			
			menuItemShowWarnings.Visible = extraUtil.warningsDisabled();
			
			// Runs last, so its title text replaces the title set above.
			translateGUI();

			KeyDown += new KeyEventHandler (KeyDownHandler);
			// KeyPreview lets the form see F1 before the focused child control does, so help opens
			// from anywhere in the form.
			KeyPreview = true;
		}
	
		private void KeyDownHandler (object sender, KeyEventArgs e){

			if (e.KeyCode == Keys.F1){

				ShowHelp();

				e.Handled = true;
			}
		}

		/// <summary>
		/// When the given folder is empty, a folder browser opens. If the user cancels, a warning
		/// is shown and the folder stays empty, which makes WndProc refuse open-file requests.
		/// </summary>
		public TrendEditor(string _trendsFolder) : this() {
			strTrendsFolder = _trendsFolder;
			if(strTrendsFolder.Equals("")) {
				folderBrowserDialogSetTrendsFolder.Description = translate.SelectTrendsFolder;
				folderBrowserDialogSetTrendsFolder.SelectedPath = "C:\\";
				if(folderBrowserDialogSetTrendsFolder.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) {
					strTrendsFolder = folderBrowserDialogSetTrendsFolder.SelectedPath;
				} else {
					MessageBox.Show(translate.LoadingTrendsWarning);
				}
			}
		}

		/// <summary>
		/// Used when the command line names a file to edit: loads it and, for a nonzero caller
		/// handle, sends the ready message synchronously with this form's handle as wParam.
		/// </summary>
		public TrendEditor(string _trendsFolder, 
						   string _callerFrameWindowHandle) : this(_trendsFolder) 
		{
			if(_callerFrameWindowHandle != "") {
				callerFrameWindowHandle = Convert.ToInt32(_callerFrameWindowHandle);
				string fileToLoad = CommandLineArgs.getValueOfArg("fileToEdit");
				string filePath = fileToLoad;
				// With a caller handle, fileToEdit is a bare trend name inside the trends folder;
				// with handle 0 it is used as a path, unchanged.
				if(callerFrameWindowHandle != 0) {
					filePath = _trendsFolder + System.IO.Path.DirectorySeparatorChar + fileToLoad + ".tnd";
				}
				if(File.Exists(filePath)) {
					LoadTrend(filePath);
				} else {
					// A missing file is only logged, and the editor opens empty.
					log("LoadTrend(" + filePath);
				}
				if(callerFrameWindowHandle != 0) {
					Win32.SendMessage(callerFrameWindowHandle, 
									  windowMessageTrendEditReady, this.Handle.ToInt32(), 777);
				}
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Also disposes the trend selection dialog, which is not in the components container,
			// and closes the log file only if log opened one.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
				if (trendSelectDialog != null)
				{
					trendSelectDialog.Dispose();
				}
				if (logFileOpened == true)
					closeLog();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TrendEditor));
			this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
			this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
			this.trendCtrlPanel = new System.Windows.Forms.Panel();
			this.splitter1 = new System.Windows.Forms.Splitter();
			this.toolBar1 = new System.Windows.Forms.ToolBar();
			this.btnTb1New = new System.Windows.Forms.ToolBarButton();
			this.btnTb2Open = new System.Windows.Forms.ToolBarButton();
			this.btnTb3Save = new System.Windows.Forms.ToolBarButton();
			this.btnTb4Print = new System.Windows.Forms.ToolBarButton();
			this.btnTb5Help = new System.Windows.Forms.ToolBarButton();
			this.btnTb6Exit = new System.Windows.Forms.ToolBarButton();
			this.btnTb7Add = new System.Windows.Forms.ToolBarButton();
			this.TbSeparator1 = new System.Windows.Forms.ToolBarButton();
			this.btnTb7_5DeletePoint = new System.Windows.Forms.ToolBarButton();
			this.btnTb8DeleteAll = new System.Windows.Forms.ToolBarButton();
			this.TbSeparator2 = new System.Windows.Forms.ToolBarButton();
			this.btnTbZoomIn = new System.Windows.Forms.ToolBarButton();
			this.btnTbZoomOut = new System.Windows.Forms.ToolBarButton();
			this.btnTbZoomZero = new System.Windows.Forms.ToolBarButton();
			this.imageList1 = new System.Windows.Forms.ImageList(this.components);
			this.chckBxInfusion = new System.Windows.Forms.CheckBox();
			this.txtInfusionSec = new System.Windows.Forms.TextBox();
			this.lblSecToNorm = new System.Windows.Forms.Label();
			this.txtTrendLength = new System.Windows.Forms.TextBox();
			this.lblTrendLength1 = new System.Windows.Forms.Label();
			this.numUpDownX = new System.Windows.Forms.NumericUpDown();
			this.lblControlName = new System.Windows.Forms.Label();
			this.lblTrendLength2 = new System.Windows.Forms.Label();
			this.numUpDownY = new System.Windows.Forms.NumericUpDown();
			this.lblCurveName = new System.Windows.Forms.Label();
			this.lblTime = new System.Windows.Forms.Label();
			this.lblValue = new System.Windows.Forms.Label();
			this.chckBxEditEach = new System.Windows.Forms.CheckBox();
			this.btnMoveTrendUp = new System.Windows.Forms.Button();
			this.btnMoveTrendDown = new System.Windows.Forms.Button();
			this.timeUpDownX = new System.Windows.Forms.DomainUpDown();
			this.mainMenu1 = new System.Windows.Forms.MainMenu(this.components);
			this.menuItemFile = new System.Windows.Forms.MenuItem();
			this.menuItemNew = new System.Windows.Forms.MenuItem();
			this.menuItemOpen = new System.Windows.Forms.MenuItem();
			this.menuItemSave = new System.Windows.Forms.MenuItem();
			this.menuItemPrint = new System.Windows.Forms.MenuItem();
			this.menuItemShowWarnings = new System.Windows.Forms.MenuItem();
			this.menuItem4 = new System.Windows.Forms.MenuItem();
			this.menuItemExit = new System.Windows.Forms.MenuItem();
			this.menuItemEdit = new System.Windows.Forms.MenuItem();
			this.menuItemTrends = new System.Windows.Forms.MenuItem();
			this.menuItem7 = new System.Windows.Forms.MenuItem();
			this.menuItemDeleteOne = new System.Windows.Forms.MenuItem();
			this.menuItemDeleteAll = new System.Windows.Forms.MenuItem();
			this.menuItem12 = new System.Windows.Forms.MenuItem();
			this.menuItemMoveUp = new System.Windows.Forms.MenuItem();
			this.menuItemMoveDown = new System.Windows.Forms.MenuItem();
			this.menuItemView = new System.Windows.Forms.MenuItem();
			this.menuItemZoomIn = new System.Windows.Forms.MenuItem();
			this.menuItemZoomOut = new System.Windows.Forms.MenuItem();
			this.menuItemZoom11 = new System.Windows.Forms.MenuItem();
			this.menuItemHelp = new System.Windows.Forms.MenuItem();
			this.menuItemHelp2 = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.menuItemAbout = new System.Windows.Forms.MenuItem();
			this.folderBrowserDialogSetTrendsFolder = new System.Windows.Forms.FolderBrowserDialog();
			this.trendCtrlPanel.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.numUpDownX)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numUpDownY)).BeginInit();
			this.SuspendLayout();
			// 
			// trendCtrlPanel
			// 
			this.trendCtrlPanel.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.trendCtrlPanel.AutoScroll = true;
			this.trendCtrlPanel.Controls.Add(this.splitter1);
			this.trendCtrlPanel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.trendCtrlPanel.Location = new System.Drawing.Point(0, 51);
			this.trendCtrlPanel.Name = "trendCtrlPanel";
			this.trendCtrlPanel.Size = new System.Drawing.Size(1039, 342);
			this.trendCtrlPanel.TabIndex = 17;
			// 
			// splitter1
			// 
			this.splitter1.Location = new System.Drawing.Point(0, 0);
			this.splitter1.Name = "splitter1";
			this.splitter1.Size = new System.Drawing.Size(3, 342);
			this.splitter1.TabIndex = 0;
			this.splitter1.TabStop = false;
			// 
			// toolBar1
			// 
			this.toolBar1.AutoSize = false;
			this.toolBar1.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
																						this.btnTb1New,
																						this.btnTb2Open,
																						this.btnTb3Save,
																						this.btnTb4Print,
																						this.btnTb5Help,
																						this.btnTb6Exit,
																						this.btnTb7Add,
																						this.TbSeparator1,
																						this.btnTb7_5DeletePoint,
																						this.btnTb8DeleteAll,
																						this.TbSeparator2,
																						this.btnTbZoomIn,
																						this.btnTbZoomOut,
																						this.btnTbZoomZero});
			this.toolBar1.Divider = false;
			this.toolBar1.Dock = System.Windows.Forms.DockStyle.None;
			this.toolBar1.DropDownArrows = true;
			this.toolBar1.ImageList = this.imageList1;
			this.toolBar1.Location = new System.Drawing.Point(0, 0);
			this.toolBar1.Name = "toolBar1";
			this.toolBar1.ShowToolTips = true;
			this.toolBar1.Size = new System.Drawing.Size(311, 32);
			this.toolBar1.TabIndex = 1;
			this.toolBar1.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.toolBar1_ButtonClick);
			// 
			// btnTb1New
			// 
			this.btnTb1New.ImageIndex = 0;
			this.btnTb1New.Name = "btnTb1New";
			this.btnTb1New.ToolTipText = "New...";
			// 
			// btnTb2Open
			// 
			this.btnTb2Open.ImageIndex = 1;
			this.btnTb2Open.Name = "btnTb2Open";
			this.btnTb2Open.ToolTipText = "Open...";
			// 
			// btnTb3Save
			// 
			this.btnTb3Save.ImageIndex = 2;
			this.btnTb3Save.Name = "btnTb3Save";
			this.btnTb3Save.ToolTipText = "Save to file...";
			// 
			// btnTb4Print
			// 
			this.btnTb4Print.ImageIndex = 3;
			this.btnTb4Print.Name = "btnTb4Print";
			this.btnTb4Print.ToolTipText = "Print...";
			// 
			// btnTb5Help
			// 
			this.btnTb5Help.ImageIndex = 4;
			this.btnTb5Help.Name = "btnTb5Help";
			this.btnTb5Help.ToolTipText = "Help...";
			// 
			// btnTb6Exit
			// 
			this.btnTb6Exit.ImageIndex = 5;
			this.btnTb6Exit.Name = "btnTb6Exit";
			this.btnTb6Exit.ToolTipText = "Exit...";
			// 
			// btnTb7Add
			// 
			this.btnTb7Add.ImageIndex = 6;
			this.btnTb7Add.Name = "btnTb7Add";
			this.btnTb7Add.ToolTipText = "Trend Parameters...";
			// 
			// TbSeparator1
			// 
			this.TbSeparator1.Name = "TbSeparator1";
			this.TbSeparator1.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
			// 
			// btnTb7_5DeletePoint
			// 
			this.btnTb7_5DeletePoint.Enabled = false;
			this.btnTb7_5DeletePoint.ImageIndex = 11;
			this.btnTb7_5DeletePoint.Name = "btnTb7_5DeletePoint";
			this.btnTb7_5DeletePoint.ToolTipText = "Delete selected point in trend";
			// 
			// btnTb8DeleteAll
			// 
			this.btnTb8DeleteAll.Enabled = false;
			this.btnTb8DeleteAll.ImageIndex = 12;
			this.btnTb8DeleteAll.Name = "btnTb8DeleteAll";
			this.btnTb8DeleteAll.ToolTipText = "Delete all points in selected trend";
			// 
			// TbSeparator2
			// 
			this.TbSeparator2.Name = "TbSeparator2";
			this.TbSeparator2.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
			// 
			// btnTbZoomIn
			// 
			this.btnTbZoomIn.Enabled = false;
			this.btnTbZoomIn.ImageIndex = 8;
			this.btnTbZoomIn.Name = "btnTbZoomIn";
			this.btnTbZoomIn.ToolTipText = "Zoom in on selected trend";
			// 
			// btnTbZoomOut
			// 
			this.btnTbZoomOut.Enabled = false;
			this.btnTbZoomOut.ImageIndex = 9;
			this.btnTbZoomOut.Name = "btnTbZoomOut";
			this.btnTbZoomOut.ToolTipText = "Zoom out on selected trend";
			// 
			// btnTbZoomZero
			// 
			this.btnTbZoomZero.Enabled = false;
			this.btnTbZoomZero.ImageIndex = 10;
			this.btnTbZoomZero.Name = "btnTbZoomZero";
			this.btnTbZoomZero.ToolTipText = "Zoom to 1:1";
			// 
			// imageList1
			// 
			this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
			this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
			this.imageList1.Images.SetKeyName(0, "");
			this.imageList1.Images.SetKeyName(1, "");
			this.imageList1.Images.SetKeyName(2, "");
			this.imageList1.Images.SetKeyName(3, "");
			this.imageList1.Images.SetKeyName(4, "");
			this.imageList1.Images.SetKeyName(5, "");
			this.imageList1.Images.SetKeyName(6, "");
			this.imageList1.Images.SetKeyName(7, "");
			this.imageList1.Images.SetKeyName(8, "");
			this.imageList1.Images.SetKeyName(9, "");
			this.imageList1.Images.SetKeyName(10, "");
			this.imageList1.Images.SetKeyName(11, "");
			this.imageList1.Images.SetKeyName(12, "");
			// 
			// chckBxInfusion
			// 
			this.chckBxInfusion.AutoSize = true;
			this.chckBxInfusion.Enabled = false;
			this.chckBxInfusion.Location = new System.Drawing.Point(714, 4);
			this.chckBxInfusion.Name = "chckBxInfusion";
			this.chckBxInfusion.Size = new System.Drawing.Size(63, 17);
			this.chckBxInfusion.TabIndex = 7;
			this.chckBxInfusion.Text = "Infusion";
			this.chckBxInfusion.CheckedChanged += new System.EventHandler(this.chckBxInfusion_CheckStateChanged);
			// 
			// txtInfusionSec
			// 
			this.txtInfusionSec.Enabled = false;
			this.txtInfusionSec.Location = new System.Drawing.Point(714, 26);
			this.txtInfusionSec.Name = "txtInfusionSec";
			this.txtInfusionSec.Size = new System.Drawing.Size(34, 20);
			this.txtInfusionSec.TabIndex = 8;
			this.txtInfusionSec.Text = "0";
			this.txtInfusionSec.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.txtInfusionSec.Visible = false;
			this.txtInfusionSec.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtInfusion_KeyDown);
			this.txtInfusionSec.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtInfosion_KeyPressed);
			this.txtInfusionSec.Leave += new System.EventHandler(this.txtInfusion_Leave);
			// 
			// lblSecToNorm
			// 
			this.lblSecToNorm.AutoSize = true;
			this.lblSecToNorm.Enabled = false;
			this.lblSecToNorm.Location = new System.Drawing.Point(749, 27);
			this.lblSecToNorm.Name = "lblSecToNorm";
			this.lblSecToNorm.Size = new System.Drawing.Size(106, 13);
			this.lblSecToNorm.TabIndex = 21;
			this.lblSecToNorm.Text = "seconds to normalize";
			this.lblSecToNorm.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
			this.lblSecToNorm.Visible = false;
			// 
			// txtTrendLength
			// 
			this.txtTrendLength.Location = new System.Drawing.Point(896, 27);
			this.txtTrendLength.Name = "txtTrendLength";
			this.txtTrendLength.Size = new System.Drawing.Size(32, 20);
			this.txtTrendLength.TabIndex = 9;
			this.txtTrendLength.Text = "10";
			this.txtTrendLength.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.txtTrendLength.TextChanged += new System.EventHandler(this.txtTrendLength_TextChanged);
			this.txtTrendLength.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtTrendLength_KeyDown);
			this.txtTrendLength.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtTrendLength_KeyPressed);
			this.txtTrendLength.Leave += new System.EventHandler(this.txtTrendLength_Leave);
			// 
			// lblTrendLength1
			// 
			this.lblTrendLength1.AutoSize = true;
			this.lblTrendLength1.Location = new System.Drawing.Point(894, 3);
			this.lblTrendLength1.Name = "lblTrendLength1";
			this.lblTrendLength1.Size = new System.Drawing.Size(66, 13);
			this.lblTrendLength1.TabIndex = 23;
			this.lblTrendLength1.Text = "Trend scale:";
			this.lblTrendLength1.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
			// 
			// numUpDownX
			// 
			this.numUpDownX.DecimalPlaces = 2;
			this.numUpDownX.Enabled = false;
			this.numUpDownX.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.numUpDownX.Increment = new System.Decimal(new int[] {
																		 1,
																		 0,
																		 0,
																		 65536});
			this.numUpDownX.Location = new System.Drawing.Point(788, 1);
			this.numUpDownX.Name = "numUpDownX";
			this.numUpDownX.Size = new System.Drawing.Size(64, 23);
			this.numUpDownX.TabIndex = 24;
			this.numUpDownX.Visible = false;
			// 
			// lblControlName
			// 
			this.lblControlName.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblControlName.Location = new System.Drawing.Point(362, 5);
			this.lblControlName.Name = "lblControlName";
			this.lblControlName.Size = new System.Drawing.Size(216, 17);
			this.lblControlName.TabIndex = 25;
			this.lblControlName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// lblTrendLength2
			// 
			this.lblTrendLength2.AutoSize = true;
			this.lblTrendLength2.Location = new System.Drawing.Point(928, 27);
			this.lblTrendLength2.Name = "lblTrendLength2";
			this.lblTrendLength2.Size = new System.Drawing.Size(43, 13);
			this.lblTrendLength2.TabIndex = 26;
			this.lblTrendLength2.Text = "minutes";
			this.lblTrendLength2.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
			// 
			// numUpDownY
			// 
			this.numUpDownY.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.numUpDownY.Location = new System.Drawing.Point(642, 25);
			this.numUpDownY.Name = "numUpDownY";
			this.numUpDownY.Size = new System.Drawing.Size(64, 23);
			this.numUpDownY.TabIndex = 6;
			this.numUpDownY.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.numUpDownY.KeyDown += new System.Windows.Forms.KeyEventHandler(this.numUpDownY_KeyDown);
			this.numUpDownY.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.numUpDownY_KeyPressed);
			this.numUpDownY.Leave += new System.EventHandler(this.numUpDownY_Leave);
			// 
			// lblCurveName
			// 
			this.lblCurveName.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblCurveName.Location = new System.Drawing.Point(362, 29);
			this.lblCurveName.Name = "lblCurveName";
			this.lblCurveName.Size = new System.Drawing.Size(131, 17);
			this.lblCurveName.TabIndex = 28;
			this.lblCurveName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// lblTime
			// 
			this.lblTime.AutoSize = true;
			this.lblTime.Location = new System.Drawing.Point(569, 6);
			this.lblTime.Name = "lblTime";
			this.lblTime.Size = new System.Drawing.Size(46, 13);
			this.lblTime.TabIndex = 29;
			this.lblTime.Text = "Time(X):";
			this.lblTime.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// lblValue
			// 
			this.lblValue.AutoSize = true;
			this.lblValue.Location = new System.Drawing.Point(569, 30);
			this.lblValue.Name = "lblValue";
			this.lblValue.Size = new System.Drawing.Size(50, 13);
			this.lblValue.TabIndex = 30;
			this.lblValue.Text = "Value(Y):";
			this.lblValue.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// chckBxEditEach
			// 
			this.chckBxEditEach.AutoSize = true;
			this.chckBxEditEach.Checked = true;
			this.chckBxEditEach.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chckBxEditEach.Location = new System.Drawing.Point(492, 30);
			this.chckBxEditEach.Name = "chckBxEditEach";
			this.chckBxEditEach.Size = new System.Drawing.Size(65, 17);
			this.chckBxEditEach.TabIndex = 4;
			this.chckBxEditEach.Text = "Coupled";
			this.chckBxEditEach.Visible = false;
			this.chckBxEditEach.Click += new System.EventHandler(this.chckBxEditEach_Click);
			// 
			// btnMoveTrendUp
			// 
			this.btnMoveTrendUp.Image = ((System.Drawing.Image)(resources.GetObject("btnMoveTrendUp.Image")));
			this.btnMoveTrendUp.Location = new System.Drawing.Point(312, 1);
			this.btnMoveTrendUp.Name = "btnMoveTrendUp";
			this.btnMoveTrendUp.Size = new System.Drawing.Size(23, 24);
			this.btnMoveTrendUp.TabIndex = 2;
			this.btnMoveTrendUp.Click += new System.EventHandler(this.btnMoveTrendUp_Click);
			// 
			// btnMoveTrendDown
			// 
			this.btnMoveTrendDown.Image = ((System.Drawing.Image)(resources.GetObject("btnMoveTrendDown.Image")));
			this.btnMoveTrendDown.Location = new System.Drawing.Point(334, 1);
			this.btnMoveTrendDown.Name = "btnMoveTrendDown";
			this.btnMoveTrendDown.Size = new System.Drawing.Size(23, 24);
			this.btnMoveTrendDown.TabIndex = 3;
			this.btnMoveTrendDown.Click += new System.EventHandler(this.btnMoveTrendDown_Click);
			// 
			// timeUpDownX
			// 
			this.timeUpDownX.Enabled = false;
			this.timeUpDownX.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.timeUpDownX.Location = new System.Drawing.Point(642, 1);
			this.timeUpDownX.Name = "timeUpDownX";
			this.timeUpDownX.Size = new System.Drawing.Size(64, 22);
			this.timeUpDownX.TabIndex = 5;
			this.timeUpDownX.Text = "0:00";
			this.timeUpDownX.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.timeUpDownX.Wrap = true;
			this.timeUpDownX.SelectedItemChanged += new System.EventHandler(this.timeUpDownXSelectedItemChanged);
			this.timeUpDownX.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.timeUpDownXKeyPressed);
			this.timeUpDownX.Leave += new System.EventHandler(this.timeUpDownX_Leave);
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuItemFile,
																					  this.menuItemEdit,
																					  this.menuItemView,
																					  this.menuItemHelp});
			// 
			// menuItemFile
			// 
			this.menuItemFile.Index = 0;
			this.menuItemFile.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						 this.menuItemNew,
																						 this.menuItemOpen,
																						 this.menuItemSave,
																						 this.menuItemPrint,
																						 this.menuItemShowWarnings,
																						 this.menuItem4,
																						 this.menuItemExit});
			this.menuItemFile.Text = "File";
			// 
			// menuItemNew
			// 
			this.menuItemNew.Index = 0;
			this.menuItemNew.Text = "New...";
			this.menuItemNew.Click += new System.EventHandler(this.menuItemNew_Click);
			// 
			// menuItemOpen
			// 
			this.menuItemOpen.Index = 1;
			this.menuItemOpen.Text = "Open...";
			this.menuItemOpen.Click += new System.EventHandler(this.menuItemOpen_Click);
			// 
			// menuItemSave
			// 
			this.menuItemSave.Index = 2;
			this.menuItemSave.Text = "Save...";
			this.menuItemSave.Click += new System.EventHandler(this.menuItemSave_Click);
			// 
			// menuItemPrint
			// 
			this.menuItemPrint.Index = 3;
			this.menuItemPrint.Text = "Print...";
			this.menuItemPrint.Click += new System.EventHandler(this.menuItemPrint_Click);
			// 
			// menuItemShowWarnings
			// 
			this.menuItemShowWarnings.Index = 4;
			this.menuItemShowWarnings.Text = "Enable warnings";
			this.menuItemShowWarnings.Click += new System.EventHandler(this.menuItemShowWarnings_Click);
			// 
			// menuItem4
			// 
			this.menuItem4.Index = 5;
			this.menuItem4.Text = "-";
			// 
			// menuItemExit
			// 
			this.menuItemExit.Index = 6;
			this.menuItemExit.Text = "Exit";
			this.menuItemExit.Click += new System.EventHandler(this.menuItemExit_Click);
			// 
			// menuItemEdit
			// 
			this.menuItemEdit.Index = 1;
			this.menuItemEdit.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						 this.menuItemTrends,
																						 this.menuItem7,
																						 this.menuItemDeleteOne,
																						 this.menuItemDeleteAll,
																						 this.menuItem12,
																						 this.menuItemMoveUp,
																						 this.menuItemMoveDown});
			this.menuItemEdit.Text = "Edit";
			// 
			// menuItemTrends
			// 
			this.menuItemTrends.Index = 0;
			this.menuItemTrends.Text = "Trend Parameters...";
			this.menuItemTrends.Click += new System.EventHandler(this.menuItemTrends_Click);
			// 
			// menuItem7
			// 
			this.menuItem7.Index = 1;
			this.menuItem7.Text = "-";
			// 
			// menuItemDeleteOne
			// 
			this.menuItemDeleteOne.Enabled = false;
			this.menuItemDeleteOne.Index = 2;
			this.menuItemDeleteOne.Text = "Delete point";
			this.menuItemDeleteOne.Click += new System.EventHandler(this.menuItemDeleteOne_Click);
			// 
			// menuItemDeleteAll
			// 
			this.menuItemDeleteAll.Enabled = false;
			this.menuItemDeleteAll.Index = 3;
			this.menuItemDeleteAll.Text = "Delete all points";
			this.menuItemDeleteAll.Click += new System.EventHandler(this.menuItemDeleteAll_Click);
			// 
			// menuItem12
			// 
			this.menuItem12.Index = 4;
			this.menuItem12.Text = "-";
			// 
			// menuItemMoveUp
			// 
			this.menuItemMoveUp.Enabled = false;
			this.menuItemMoveUp.Index = 5;
			this.menuItemMoveUp.Text = "Move up";
			this.menuItemMoveUp.Click += new System.EventHandler(this.menuItemMoveUp_Click);
			// 
			// menuItemMoveDown
			// 
			this.menuItemMoveDown.Enabled = false;
			this.menuItemMoveDown.Index = 6;
			this.menuItemMoveDown.Text = "Move down";
			this.menuItemMoveDown.Click += new System.EventHandler(this.menuItemMoveDown_Click);
			// 
			// menuItemView
			// 
			this.menuItemView.Index = 2;
			this.menuItemView.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						 this.menuItemZoomIn,
																						 this.menuItemZoomOut,
																						 this.menuItemZoom11});
			this.menuItemView.Text = "View";
			// 
			// menuItemZoomIn
			// 
			this.menuItemZoomIn.Enabled = false;
			this.menuItemZoomIn.Index = 0;
			this.menuItemZoomIn.Text = "Zoom in";
			this.menuItemZoomIn.Click += new System.EventHandler(this.menuItemZoomIn_Click);
			// 
			// menuItemZoomOut
			// 
			this.menuItemZoomOut.Enabled = false;
			this.menuItemZoomOut.Index = 1;
			this.menuItemZoomOut.Text = "Zoom out";
			this.menuItemZoomOut.Click += new System.EventHandler(this.menuItemZoomOut_Click);
			// 
			// menuItemZoom11
			// 
			this.menuItemZoom11.Enabled = false;
			this.menuItemZoom11.Index = 2;
			this.menuItemZoom11.Text = "Zoom to 1:1";
			this.menuItemZoom11.Click += new System.EventHandler(this.menuItemZoom11_Click);
			// 
			// menuItemHelp
			// 
			this.menuItemHelp.Index = 3;
			this.menuItemHelp.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						 this.menuItemHelp2,
																						 this.menuItem3,
																						 this.menuItemAbout});
			this.menuItemHelp.Text = "Help";
			// 
			// menuItemHelp2
			// 
			this.menuItemHelp2.Index = 0;
			this.menuItemHelp2.Text = "Trend Editor Help...     F1";
			this.menuItemHelp2.Click += new System.EventHandler(this.menuItemHelp2_Click);
			// 
			// menuItem3
			// 
			this.menuItem3.Index = 1;
			this.menuItem3.Text = "-";
			// 
			// menuItemAbout
			// 
			this.menuItemAbout.Index = 2;
			this.menuItemAbout.Text = "About...";
			this.menuItemAbout.Click += new System.EventHandler(this.menuItemAbout_Click);
			// 
			// TrendEditor
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(1039, 392);
			this.Controls.Add(this.lblValue);
			this.Controls.Add(this.btnMoveTrendDown);
			this.Controls.Add(this.btnMoveTrendUp);
			this.Controls.Add(this.chckBxEditEach);
			this.Controls.Add(this.lblTime);
			this.Controls.Add(this.lblCurveName);
			this.Controls.Add(this.numUpDownY);
			this.Controls.Add(this.lblTrendLength2);
			this.Controls.Add(this.lblControlName);
			this.Controls.Add(this.txtTrendLength);
			this.Controls.Add(this.txtInfusionSec);
			this.Controls.Add(this.lblTrendLength1);
			this.Controls.Add(this.lblSecToNorm);
			this.Controls.Add(this.chckBxInfusion);
			this.Controls.Add(this.toolBar1);
			this.Controls.Add(this.trendCtrlPanel);
			this.Controls.Add(this.timeUpDownX);
			this.Controls.Add(this.numUpDownX);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Menu = this.mainMenu1;
			this.Name = "TrendEditor";
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "Trend Editor - New Trend";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.TrendEditor_Closing);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.TrendEditor_FormClosing);
			this.Resize += new System.EventHandler(this.TrendEditor_Resize);
			this.trendCtrlPanel.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.numUpDownX)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numUpDownY)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		/// <summary>
		/// Entry point: reports an application session start, resolves the trends folder and runs
		/// either TrendViewer or the editor. editorMode is assigned before the form is created
		/// because the constructor and WindowMessageHandler read it.
		/// </summary>
		[STAThread]
		private static void Main(string[] args)
		{
            Lleap.Common.Configs.SharedConfigurations.ITimeouts timeouts = new ConfigStore(null, null).Build<Lleap.Common.Configs.SharedConfigurations.ITimeouts>();
            try {
                // The session-start send is not awaited, so only an exception thrown synchronously
                // is caught here; in that case an error event is sent and awaited for at most the
                // configured web request timeout.
                Lleap.EventHub.Handler.Services.LleapEventHubHandler.LleapEventHubHandlerService.Instance(Assembly.GetExecutingAssembly()).SendApplicationSessionStartEventAsync().ConfigureAwait(false);
            } catch(Exception ex) {
                Lleap.EventHub.Handler.Services.LleapEventHubHandler.LleapEventHubHandlerService.Instance().SendGenericLogEventAsync(LogLevel.Error, ex.Message, ex, null).Wait(timeouts.WebRequestTimeoutMs);
            }

            CommandLineArgs cmdLineArgs = new CommandLineArgs(args);

			string trendsFolder = "";

			trendsFolder = CommandLineArgs.getValueOfArg("trendsFolder");
			// Without a trendsFolder argument, FileLocationManager resolves a trends path for the
			// current locale under the common application data folder.
			if(trendsFolder == "") {
                var trendsFolderPathTemplate = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zalrevel Medical\\SimSW");

                trendsFolder = new FileLocationManager(
                        true,
                        trendsFolderPathTemplate,
                        Translator.Locale)
                    .GetPath(
                        FileLocationEnum.Trends,
                        true);
			} else if(trendsFolder == "#SimDesignerTrendFolder") {
                var iniFilePath = $@"{Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)}\Laerdal Medical\SimSW\settings.xml";
                // The special argument value selects a different base under common application
                // data; the folder is created if it does not exist. Any failure leaves the folder
                // empty, which makes the editor constructor show the folder browser.
                try {
                    string simDesignerPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                    trendsFolder = new FileLocationManager(
                            true,
                            $@"{simDesignerPath}\Laerdal Medical\SimSW\",
                            Translator.Locale)
                        .GetPathWithoutCategory(
                            FileLocationEnum.Trends,
                            true,
                            true);
                    if(!Directory.Exists(trendsFolder)) {
                        Directory.CreateDirectory(trendsFolder);
                    }
                } catch(Exception) {
                    // do not use, setting file does not exist
                    trendsFolder = "";
                }
			}
			
			string trendViewer = "";
			trendViewer = CommandLineArgs.getValueOfArg("trendViewer");
			// trendViewer=1 starts the viewer; any other value, including none, starts the editor.
			if(trendViewer == "1") {
				editorMode = false;
				Application.Run(new TrendViewer());
			} else {
				editorMode = true;
				string openFileHandle = "";
				openFileHandle = CommandLineArgs.getValueOfArg("callerFrameHandle");
				string fileToEdit = "";
				fileToEdit = CommandLineArgs.getValueOfArg("fileToEdit");
				// A missing caller handle becomes 0, which the two-argument constructor treats as
				// no caller.
				if(openFileHandle == "") {
					openFileHandle = "0";
				}
				
				// With a file to edit, the constructor loads it. Otherwise the form starts with
				// the selection dialog in New mode and stays disabled until
				// DisplaySelectedParameters or OpenFile enables it.
				if(fileToEdit != "") {
					Application.Run(new TrendEditor(trendsFolder, openFileHandle));
				} else {
				
					TrendEditor f = new TrendEditor(trendsFolder);
					f.trendSelectDialog.DialogMode = TrendDialogMode.New;
					f.trendSelectDialog.Reset(true);
					// Under Mono a form disabled before Application.Run stays disabled for input
					// after it is enabled again, so this waits until the main form is loaded.
					f.Load += delegate {
						f.trendSelectDialog.Show();
						f.Enabled = false;
					};
					if(openFileHandle != "") {
						Win32.SendMessage(Convert.ToInt32(openFileHandle),
										  windowMessageTrendEditReady,
										  f.Handle.ToInt32(), 777);
					}
					Application.Run(f);
				}
			}
		}

		/// <summary>
		/// Appends the message and a blank line and flushes after each call. The first call creates
		/// a file in the working directory named log_ plus year-month-day_hour-minute without zero
		/// padding. Any I/O failure is written to the console instead.
		/// </summary>
		public void log(string message) {
			try {
				if(logFileOpened == false) {
					logFile = File.CreateText(
						".\\log_" + System.DateTime.Now.Year + "-" +
						System.DateTime.Now.Month + "-" +
						System.DateTime.Now.Day + "_" +
						System.DateTime.Now.Hour + "-" +
						System.DateTime.Now.Minute + ".txt");
					logFileOpened = true;
				}

				logFile.WriteLine(message);
				logFile.WriteLine("");
				logFile.Flush();
			} catch (Exception e) {
				Console.WriteLine(
					"Log file has closed unexpectedly. Exception trace: "
					+ e.ToString());
			}
		}

		/// <summary>
		/// Writes a final blank line and closes the file, ignoring a failure to close; the next log
		/// call opens a new file.
		/// </summary>
		public void closeLog() {
			logFile.WriteLine("");
			logFile.Flush();
			logFileOpened = false;			
			try {
				logFile.Close();
			} catch (Exception e) {
				e.ToString();
				// The log file is already closed apparently.
			}
		}

		/// <summary>
		/// Enabling still leaves the point fields disabled while no curve is selected; disabling
		/// also resets both spin boxes to zero. Setting numUpDownY.Value raises its ValueChanged
		/// handler in editor mode, which writes nothing while selectedCurve is null.
		/// </summary>
		private void EnableToolbarFields(bool val) {
			numUpDownY.Enabled		= val;
			txtTrendLength.Enabled	= val;
			chckBxInfusion.Enabled	= val;
			timeUpDownX.Enabled		= val;

			if((val == false) || (selectedCurve == null)) {
				numUpDownY.Enabled		= false;
				timeUpDownX.Enabled		= false;
				chckBxEditEach.Visible	= false;

				numUpDownY.Value			= Convert.ToDecimal(0.0);
				numUpDownY.Increment		= Convert.ToDecimal(0.0);
				numUpDownX.Value			= Convert.ToDecimal(0.0);
				numUpDownX.Increment		= Convert.ToDecimal(0.1);
			}
		}

		/// <summary>
		/// Adds one entry per trend index from 0 to NumOfTrends-1, keyed by the trend's name.
		/// SortedList.Add throws on a duplicate key, so names in the parameter file must be unique.
		/// </summary>
		private void initAllTrendIDs()
		{
			var numTrends	= iniParams.NumOfTrends;
			var idStr		= "";
			var name		= "";

			for(var i=0; i < numTrends; i++) {
				idStr = Convert.ToString(i);
				name = iniParams.ReadTrendValue(idStr, "name", "Unknown name");
				allTrendIDs.Add(name, idStr);
			}

		}

		protected void AddTrend(string id)
		{
			AddTrend(id, false);
		}

		/// <summary>
		/// Creates a graph for parameter trend id and appends it to the display list; the first
		/// graph added in editor mode enables the toolbar fields. A length field that cannot be
		/// read, or is not positive, falls back to 10 minutes. The graph's TrendChange and
		/// PointSelected events drive SetChange and SetSelected.
		/// </summary>
		protected void AddTrend(string id, bool absScale)
		{
			if((displayedTrendsList.Count == 0) && (editorMode == true)) {
				EnableToolbarFields(true);
			}
			int length;
			try {
				length = Convert.ToInt32(txtTrendLength.Text);
			} catch(Exception) {
				length = 10;
			}
			if(length <= 0)
				length = 10;
			var tc = new TrendControl(this, iniParams, id, length, editorMode, absScale);
			tc.Parent = trendCtrlPanel;
			tc.TrendChange += new TrendControl.TrendChangeHandler(SetChange);
			tc.PointSelected += new TrendControl.SetSelectedHandler(SetSelected);
			tc.GraphPane.YAxis.LongestYLabel = strLongestYLabel;
			
			displayedTrendsList.Add(tc);
			trends_changed = true;
		}

		/// <summary>
		/// Clears the editor before a new or loaded trend. It returns false and changes nothing
		/// when the user cancels the save prompt, or when the save itself is cancelled or refused;
		/// callers must then skip their new or load action.
		/// </summary>
		protected bool Reset() {
			if((trends_changed) && (editorMode == true)) {
				var q  = translate.SaveChanges;
				var c = translate.TrendEditor;
				var mb = MessageBoxButtons.YesNoCancel;
				var r  = MessageBox.Show(this, q, c, mb, MessageBoxIcon.Question,
									 MessageBoxDefaultButton.Button1);
				if(r == DialogResult.Yes) {
					if(SaveTrend() == false)
						return false;
				} else if(r == DialogResult.Cancel) {
					return false;
				}
			}
			// Removes from the end so the remaining indexes stay valid.
			for(int i = displayedTrendsList.Count - 1; i >= 0; i--) {
				displayedTrendsList.Remove(i);
			}
			trendSelectDialog.Reset(true);
			selectedCurve		= null;
			selectedTrendControl= null;
			EnableToolbarFields(false);
			SetSelected(null, null);
			// SetTimeRange marks the trend as changed, so trends_changed is cleared only
			// afterwards, at the end of the method.
			SetTimeRange(10);
			txtTrendLength.Text		= "10";
			chckBxInfusion.Checked	= false;
			txtInfusionSec.Text		= "0";
			txtInfusionSec.Enabled	= false;
			lblControlName.Text		= "";
			lblCurveName.Text		= "";

			trendName = "Default";
			this.Text = frameText + " - " + trendName;
			trends_changed = false;
			lastOpenFile = "";
			return true;
		}

		/// <summary>
		/// Refreshes the spin-box ranges and values from the selected graph and point, and requires
		/// selectedTrendControl to be non-null. A SelectedIndex of 0 counts as no editable point
		/// and leaves the fields disabled.
		/// </summary>
		private void UpdateNumUpDown() {

			if(editorMode == false)
				return;

						
			// The Y value is cached before anything is set. Assigning numUpDownY.Value, or
			// narrowing its range, raises ValueChanged, and that handler writes the control's
			// value into the selected point; the cached value is written back at the end.
			var cachedYAxisValue = new decimal();
			if(selectedCurve != null && selectedCurve.SelectedIndex > 0)
				cachedYAxisValue = Convert.ToDecimal(selectedCurve.Y[selectedCurve.SelectedIndex]);
			else
				numUpDownX.Value = Convert.ToDecimal(0.0);
			
			numUpDownY.Value = Convert.ToDecimal(0.0);
			numUpDownX.Minimum = Convert.ToDecimal(selectedTrendControl.GraphPane.XAxis.Min);
			// The axis bounds are in minutes and the time field in seconds, rounded: an axis from
			// 0 to 10 gives 0 to 600.
			timeXValueMin = (int) ((selectedTrendControl.GraphPane.XAxis.Min * 60) + 0.5);
			numUpDownX.Maximum = Convert.ToDecimal(selectedTrendControl.GraphPane.XAxis.Max);
			timeXValueMax = (int) ((selectedTrendControl.GraphPane.XAxis.Max * 60) + 0.5);
			numUpDownY.Minimum = Convert.ToDecimal(selectedTrendControl.RelMin);
			numUpDownY.Maximum = Convert.ToDecimal(selectedTrendControl.RelMax);
			numUpDownY.Increment = selectedTrendControl.IncrementY;

			// Decimal places follow the Y increment: 0.05 shows 2, 0.5 shows 1, and 1 or more
			// shows 0.
			if(selectedTrendControl.IncrementY < new Decimal(1.0)) {
				if(selectedTrendControl.IncrementY < new Decimal(0.1)) {
					numUpDownY.DecimalPlaces = 2;
				} else {
					numUpDownY.DecimalPlaces = 1;
				}
			} else {
				numUpDownY.DecimalPlaces = 0;
			}
			if (selectedCurve!= null && selectedCurve.SelectedIndex > 0) {

				numUpDownX.Value = Convert.ToDecimal(selectedCurve.X[selectedCurve.SelectedIndex]);

				timeXValue = selectedCurve.X[selectedCurve.SelectedIndex] * 60.0;
				setTimeXValue();
				numUpDownY.Value = cachedYAxisValue;

                numUpDownX.Enabled = true;
				timeUpDownX.Enabled = true;
				numUpDownY.Enabled = true;
				numUpDownY.Focus();
			} else {
				numUpDownX.Enabled = false;
				timeUpDownX.Enabled = false;
				numUpDownY.Enabled = false;
			}
		}

		/// <summary>
		/// Moves the dark blue axis background to the new graph. The Coupled box is shown only for
		/// graphs with more than one curve, and is checked when EditEach is false. The fields and
		/// buttons are refreshed even when the graph did not change.
		/// </summary>
		private void SetSelectedTrend(TrendControl newTC) {
			if(selectedTrendControl != newTC) {
				if(selectedTrendControl != null) {
					selectedTrendControl.GraphPane.AxisBackColor = System.Drawing.Color.Black;
				}
				selectedTrendControl = newTC;
				selectedTrendControl.GraphPane.AxisBackColor = System.Drawing.Color.DarkBlue;
				selectedTrendControl.Invalidate();

				lblControlName.Text = Translator.compressString(newTC.GraphPane.Title);

				if(selectedTrendControl.NCurves > 1) {
					chckBxEditEach.Checked = !(selectedTrendControl.EditEach);

					chckBxEditEach.Visible = true;

				} else {
					chckBxEditEach.Visible = false;
				}
			}
			UpdateNumUpDown();

			ConsiderEnableTrendButtons();
		}

		/// <summary>
		/// Deselects the previous curve and selects the new one, invalidating the graph shown
		/// before so its curve highlight is redrawn; the label shows the new curve's name.
		/// </summary>
		private void SetSelectedTrend(TrendControl newTC, CurveItem newCI) {
			if(selectedCurve != newCI) {
				if(selectedCurve != null) {
					selectedCurve.Selected = false;
				}
				if(selectedTrendControl != null) {
					selectedTrendControl.Invalidate();
				}
				selectedCurve = newCI;
				selectedCurve.Selected = true;
				

				lblCurveName.Text = selectedCurve.Label;
			} else {
				UpdateNumUpDown();
			}
			SetSelectedTrend(newTC);
		}

		/// <summary>
		/// Dispatches a selection event. A graph plus a curve selects both, a graph alone clears
		/// the curve, and two nulls clear everything. Every case ends with a relayout.
		/// </summary>
		private void SetSelected(TrendControl sender, CurveItem curve) {
			if(sender != null && curve != null) {
				SetSelectedTrend(sender, curve);
			} else if(sender != null && curve == null) {
				lblCurveName.Text = "";
				if(selectedCurve != null) {
					selectedCurve.Selected = false;
					selectedCurve = null;
				}
				SetSelectedTrend(sender);
			} else if(sender == null && curve == null) {
				if(selectedTrendControl != null) {
					selectedTrendControl = null;
				}
				lblControlName.Text = "";
				if(selectedCurve != null) {
					selectedCurve.Selected = false;
					selectedCurve = null;
				}
				lblCurveName.Text = "";
			}
			TrendEditor_Resize(null, null);
		}

	    /// <summary>
	    /// Runs when a point changes in a graph: enables the fields, adds an asterisk to the title
	    /// and copies the selected point into the fields. The ValueChanged handlers are detached
	    /// during the copy so the update is not written back into the curve. Requires a selected
	    /// curve.
	    /// </summary>
	    private void SetChange(double x, double y)
		{
			if(editorMode == true) {
				EnableToolbarFields(true);
			}
			trends_changed = true;
			this.Text = frameText + " - " + trendName + "*";
			
			numUpDownX.ValueChanged -= numUpDownXHandler;
			numUpDownX.Value = Convert.ToDecimal(selectedCurve.X[selectedCurve.SelectedIndex]);
			numUpDownX.ValueChanged += numUpDownXHandler;
			timeXValue = selectedCurve.X[selectedCurve.SelectedIndex] * 60.0;
			setTimeXValue();
			numUpDownY.ValueChanged -= numUpDownYHandler;
			numUpDownY.Value = Convert.ToDecimal(selectedCurve.Y[selectedCurve.SelectedIndex]);
			numUpDownY.ValueChanged += numUpDownYHandler;
			numUpDownY.Focus();
		}

		/// <summary>
		/// Sets every graph's span in minutes. When a point is selected, the time bounds become 0
		/// to minutes: 15 gives 0 to 900 seconds. The trend is always marked as changed.
		/// </summary>
		private void SetTimeRange(int minutes) {
			trendWindowLength = minutes;
			foreach(TrendControl tc in displayedTrendsList) {
				tc.SetTimeRange(minutes);
				tc.Invalidate();
			}
			if((selectedCurve != null) &&
			   (selectedCurve.Selected == true) &&
			   (selectedCurve.SelectedIndex > 0)) {
				numUpDownX.ValueChanged -= numUpDownXHandler;
				numUpDownX.Minimum = Convert.ToDecimal(0);
				numUpDownX.Maximum = Convert.ToDecimal(minutes);
				numUpDownX.ValueChanged += numUpDownXHandler;
				timeXValueMin = 0;
				timeXValueMax = minutes * 60;
				setTimeXValue();
			}

			trends_changed = true;
		}

		/// <summary>
		/// Searches every trend index, and each curve up to its numberofcurves value (default 1),
		/// for a savename equal to the given line, and returns the first match. strTrendId is set
		/// only on a match; curveId holds the last curve id tried in either case.
		/// </summary>
		private bool FindCurveInParams(string curveNameToFind,
									  ref string strTrendId,
									  ref string curveId)
		{
			var x = 1;
			for(int i=0; i < allTrendIDs.Count; i++) {
				var iStr = Convert.ToString(i);
				x = Convert.ToInt32(iniParams.ReadTrendValue(iStr, "numberofcurves", "1"));
				for(int j=0; j < x; j++) {
					curveId = Convert.ToString(j);

					if(iniParams.ReadCurveValue(iStr, curveId,
													"savename", "").Equals(curveNameToFind)) {
						Console.WriteLine("TrendEditor.FindCurveInParams(): "
										 +curveNameToFind+" is located in curve "+curveId
										 +", trend "+iStr);
						strTrendId = iStr;
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Parses a semicolon list with . as the decimal separator, whatever the current culture. A
		/// trailing ; is added if missing, so the last Split element is always an empty tail that
		/// is skipped: 0;1.5;3 becomes [0, 1.5, 3]. Any other empty or non-numeric element throws
		/// FormatException.
		/// </summary>
		private double[] StringToDoubleArray(string str) {
			if (!str.EndsWith(";"))
				str += ";";
			var formatInfo = new System.Globalization.NumberFormatInfo();
			formatInfo.NumberDecimalSeparator = ".";
			char[] delimiter = {';', '\n', '\r' };
			string[] tmpArray = str.Split(delimiter);
			var retVal = new double[(tmpArray.Length) - 1];
			for (var i = 0; i < (tmpArray.Length) - 1; i++)
				retVal[i] = Convert.ToDouble(tmpArray[i],formatInfo);
			return retVal;
        }       
		
		/// <summary>
		/// Re-enables the form, which Main disables while the New dialog is open, then shows the
		/// open dialog in the trends folder with the last file name suggested.
		/// </summary>
		private void OpenFile()
		{
			if(this.Enabled != true) {
				this.Enabled = true;
				this.BringToFront();
			}

			string pad1 = Translator.resTranslate("Trend file");
			string pad2 = Translator.resTranslate("All files");
			openFileDialog1.Filter = pad1 + " (*.tnd)|*.tnd|" + pad2 + " (*.*)|*.*";
			openFileDialog1.Title = Translator.resTranslate("Open trend file");

			if(strTrendsFolder != "") {
				openFileDialog1.InitialDirectory = strTrendsFolder;
				
				if(lastOpenFile != "") {
					// Takes the text after the last separator; with no separator, LastIndexOf
					// gives -1 and the whole string is used.
					openFileDialog1.FileName = lastOpenFile.Substring(lastOpenFile.LastIndexOf(
						System.IO.Path.DirectorySeparatorChar)+1);

				} else {
					openFileDialog1.FileName = "";
				}

			}

			if(openFileDialog1.ShowDialog() == DialogResult.OK) {
				if(System.IO.File.Exists(openFileDialog1.FileName) == true) {
					// The selection dialog is reset before loading, so LoadTrend can re-check only
					// the trends found in the file.
					trendSelectDialog.Reset(false);
					this.LoadTrend(openFileDialog1.FileName);
					var fi = new System.IO.FileInfo(openFileDialog1.FileName);
				}
			}
		}

		/// <summary>
		/// Reads a trend file line by line. The first line (the saved name) is skipped, each
		/// keyword line is followed by one value line, and any other line is taken as a curve
		/// savename followed by an X line and a Y line. Every caller in this class checks
		/// File.Exists first, because the StreamReader is opened before this method's own check and
		/// throws for a missing file.
		/// </summary>
		private void LoadTrend(string pathAndName) {
			lastOpenFile = pathAndName;
			using var sr = new StreamReader(pathAndName);
			var formatInfo = new System.Globalization.NumberFormatInfo();
			formatInfo.NumberDecimalSeparator = ".";
			if (System.IO.File.Exists(pathAndName)) {
				var str = "";
				var strTrendId = "";
				var strCurveId = "";
				trendName = System.IO.Path.GetFileName(pathAndName);
				sr.ReadLine();
				
				while ((str = sr.ReadLine()) != null) {
					// A bare true or false line is skipped, just as each keyword line is after its
					// value has been read.
					if((str.Equals("Version")) 
					   || (str.Equals("TrendLength"))
					   || (str.Equals("Infusion"))
					   || (str.Equals("NormalizeTime"))
					   || (str.Equals("EditEach"))
						|| (str.Equals("EditBothCurves"))
						|| (str.Equals("true"))
					   || (str.Equals("false")))
					{
						// Trend property, not curve
						if(str.Equals("Version")) {
							// The version is parsed only to report a malformed value; it does not
							// change how the rest of the file is read.
							var str1 = sr.ReadLine();
							try {
								Convert.ToDouble(str1, formatInfo);
							} catch(Exception e) {
								MessageBox.Show(translate.ErrorVersionParsing + " :" 
									+ Environment.NewLine + e.Message);
							}
						} // version
						if(str.Equals("TrendLength")) {
							txtTrendLength.Text = sr.ReadLine();
							// Convert.ToInt32 throws here on a non-integer length, and that
							// exception ends the load.
							SetTimeRange(Convert.ToInt32(txtTrendLength.Text));
						} // trend length
						if(str.Equals("Infusion")) {
							if(sr.ReadLine().Equals("true")) {
								chckBxInfusion.Checked = true;
								txtInfusionSec.Enabled = true;
							}
						} // infusion
						if(str.Equals("NormalizeTime")) {
							var str1 = sr.ReadLine();
							txtInfusionSec.Text = str1;
						} // normalize time
						if(str.Equals("EditEach")) {
							// EditEach applies to the graph added most recently, so in the file it
							// must follow that trend's curves; before any curve, the index is -1
							// and the access throws.
							var ee = Convert.ToBoolean(sr.ReadLine());
							displayedTrendsList[displayedTrendsList.Count-1].EditEach = ee;
						} // edit each
						if(str.Equals("EditBothCurves")) {
							var ee = Convert.ToBoolean(sr.ReadLine());
							displayedTrendsList[displayedTrendsList.Count-1].EditEach = ee;
						} // edit both curves
						continue;
					} else {
						var displayId = -1;
						// A line that matches no curve is skipped on its own, so each line after
						// it is examined as a name in turn.
						if(FindCurveInParams(str, ref strTrendId,
											     ref strCurveId)) {	
							var alreadyExists = false;
							// Several curves of one trend share one graph: a trend id that is
							// already displayed reuses its graph instead of adding another.
							for(int i=0; i <= displayedTrendsList.Count-1; i++) {
								if (strTrendId.Equals(displayedTrendsList[i].ID)) {
									Console.WriteLine(
										"TrendEditor.LoadTrend(): Trend "
										+displayedTrendsList[i].ID + " is already displayed");
									displayId = i;
									alreadyExists = true;
									break;
								}
							}
							if(alreadyExists == false) {
								AddTrend(strTrendId);
								displayId = displayedTrendsList.Count-1;
							}
							var trendIdInt = Convert.ToInt32(strTrendId);
							var curveIdInt = Convert.ToInt32(strCurveId);
							// A parse failure in an X or Y line is reported together with the ids,
							// and loading goes on with the next line.
							try {
								string sx = sr.ReadLine();
								string sy = sr.ReadLine();
								displayedTrendsList[displayId].PushDataIntoCurve(curveIdInt,
																	  StringToDoubleArray(sx),
																	  StringToDoubleArray(sy));

								displayedTrendsList[displayId].Invalidate();
							} catch(Exception e) {
								MessageBox.Show(translate.ErrorPopulatingCurves
									+Environment.NewLine+"Display id:"
									+Convert.ToString(displayId)+Environment.NewLine
									+"Trend id: "+strTrendId+Environment.NewLine
									+"Curve id: "+strCurveId+Environment.NewLine
									+e.StackTrace);
							}
						}
					}
				}

				// Checks each displayed trend's box in the selection dialog, matching the box text
				// against the graph title, so the dialog reflects the loaded file.
				for(int i = 0; i < displayedTrendsList.Count; i++) {
					var trendIdInt = Convert.ToInt32(displayedTrendsList[i].ID);
					var groupBoxId = trendSelectDialog.GroupBoxIdFromTrendId(trendIdInt);
					var checkBox = (CheckBox)trendSelectDialog.ParameterGroupBox.Controls[groupBoxId];
					if(displayedTrendsList[i].GraphPane.Title.Equals(checkBox.Text)) {
						checkBox.Checked = true;
					} else {
						checkBox.Checked = false;
					}
				}				
				
				
			}
			this.Text = frameText + " - " + trendName;
			// Loading leaves nothing marked as changed, even though SetTimeRange above set the
			// flag.
			trends_changed = false;
			TrendEditor_Resize(null, null);
			sr.Close();
		}

		/// <summary>
		/// Asks for a file name and writes the format LoadTrend reads: the name, Version 3.0,
		/// TrendLength, an optional Infusion true pair, NormalizeTime while its field is enabled,
		/// then each graph's own Save text in display order. Returns false when the dialog is
		/// cancelled or the file is read-only; Reset and the closing handler treat that as a
		/// cancel.
		/// </summary>
		private bool SaveTrend() {
			if(strTrendsFolder != null && !strTrendsFolder.Equals("")) {
				saveFileDialog1.InitialDirectory = strTrendsFolder;
			}
			string pad1 = Translator.resTranslate("Trend file");
			string pad2 = Translator.resTranslate("All files");

			saveFileDialog1.Filter = pad1 + " (*.tnd)|*.tnd|" + pad2 + " (*.*)|*.*";
			saveFileDialog1.Title = Translator.resTranslate("Save trend file");
			if(lastOpenFile != "") {
				saveFileDialog1.FileName =
					lastOpenFile.Substring(lastOpenFile.LastIndexOf(
					System.IO.Path.DirectorySeparatorChar)+1);
			}
			DialogResult result = saveFileDialog1.ShowDialog();
			if(saveFileDialog1.FileName != "" &&
				result == DialogResult.OK)
			{
				var fi = new System.IO.FileInfo(saveFileDialog1.FileName);
				trendName = System.IO.Path.GetFileName(saveFileDialog1.FileName);
				// A read-only target is refused with a message, and nothing is written.
				if(File.Exists(saveFileDialog1.FileName) &&
					((File.GetAttributes(saveFileDialog1.FileName) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly )) {
					MessageBox.Show(this, translate.FileReadOnly, translate.FileSaveError);
					return false;
				}
				lastOpenFile = trendName;
				this.Text = frameText + " - " + trendName;

				// StreamWriter replaces any existing content of the file.
				var sw = new StreamWriter(saveFileDialog1.FileName);
				sw.WriteLine(trendName);
				sw.WriteLine("Version");
				sw.WriteLine("3.0");
				sw.WriteLine("TrendLength");
				sw.WriteLine(txtTrendLength.Text);
				if(chckBxInfusion.Checked == true) {
					sw.WriteLine("Infusion");
					sw.WriteLine("true");
				}
				if(txtInfusionSec.Enabled == true) {
					sw.WriteLine("NormalizeTime");
					sw.WriteLine(txtInfusionSec.Text);
				}
				foreach(TrendControl tc in displayedTrendsList) {
					sw.Write(tc.Save());
				}
				sw.Close();
				trends_changed = false;
				return true;
			}
			return false;
		}
		/// <summary>
		/// Each step moves the selected point by 10 seconds; setTimeXValue clamps the result and
		/// applies it.
		/// </summary>
		private void handleTimeXUp() {
			timeXValue += 10.0;
			setTimeXValue();
		}

		private void handleTimeXDown() {
			timeXValue -= 10.0;
			setTimeXValue();
		}

		/// <summary>
		/// Clamps timeXValue to the allowed seconds, shows it as m:ss in the middle item and
		/// applies it, in minutes, to the selected point: 125 seconds shows 2:05 and applies
		/// 2.0833. Setting SelectedIndex back to 1 raises SelectedItemChanged again, which does
		/// nothing for index 1.
		/// </summary>
		private void setTimeXValue() {
			if(timeXValue > timeXValueMax)
				timeXValue = timeXValueMax;
			if(timeXValue < timeXValueMin)
				timeXValue = timeXValueMin;
			// Convert.ToInt32 rounds to the nearest integer, with halves going to the even
			// neighbour.
			var tmpValueInt = Convert.ToInt32(timeXValue);
			var display1 = tmpValueInt % 60;
			string str = (tmpValueInt/60).ToString() + ":" + display1.ToString("00");
			timeUpDownX.Items[1] = str;
			timeUpDownX.SelectedIndex = 1;

			selectedPointXAxisTextChanged(timeXValue/60.0);
		}

		/// <summary>
		/// Applied when the selection dialog closes with OK. Each check box's Name is a trend id:
		/// checked boxes that are not yet shown get a graph, and unchecked ones that are shown are
		/// removed. The selection is cleared if it was on a removed graph.
		/// </summary>
		private void DisplaySelectedParameters()
		{
			if(this.Enabled != true) {
				this.Enabled = true;
			}
			var groupBoxControlCount = trendSelectDialog.ParameterGroupBox.Controls.Count;
			for(var i=0; i < groupBoxControlCount; i++)
			{
				var ch = (CheckBox)trendSelectDialog.ParameterGroupBox.Controls[i];
				var control_TrendName = ch.Text;
				string trendId = ch.Name;
				var alreadyDisplayed = true;
				if(displayedTrendsList.IndexOfId(Convert.ToInt32(trendId)) == -1)
					alreadyDisplayed = false;
				if((ch.Checked == true) && (alreadyDisplayed == false)) {
					AddTrend(trendId);
					TrendEditor_Resize(null, null);
				}
				if((ch.Checked == false) && (alreadyDisplayed == true)) {
					if((selectedTrendControl != null)
						&& (trendId == selectedTrendControl.ID)) {
						lblControlName.Text = "";
						lblCurveName.Text = "";
						selectedTrendControl = null;
						selectedCurve = null;
					}
					displayedTrendsList.Remove(trendId);
					TrendEditor_Resize(null, null);
				}
			}
			if(displayedTrendsList.Count == 0) {
				lblControlName.Visible = false;
				lblCurveName.Visible = false;
				EnableToolbarFields(false);
			}
			TrendEditor_Resize(null, null);
			ConsiderEnableTrendButtons();
		}

		/// <summary>
		/// Enables buttons and their menu items from the current selection. Move up and down depend
		/// on the graph's position in the list, zoom on what the graph allows, delete point on a
		/// selected point past index 0, and delete all on a first curve with more than two points.
		/// </summary>
		private void ConsiderEnableTrendButtons()
		{
			if(selectedTrendControl != null) {
				var index = 0;
				for(int i=0; i < displayedTrendsList.Count; i++) {
					if(displayedTrendsList[i].ID == selectedTrendControl.ID) {
						index = i;
						break;
					}
				}
					btnMoveTrendUp.Enabled = index > 0;
					btnMoveTrendDown.Enabled = index < displayedTrendsList.Count-1;
			} else {
				btnMoveTrendUp.Enabled = false;
				btnMoveTrendDown.Enabled = false;
			}
			menuItemMoveUp.Enabled = btnMoveTrendUp.Enabled;
			menuItemMoveDown.Enabled = btnMoveTrendDown.Enabled;
			
			if(selectedTrendControl != null) {
				btnTbZoomZero.Enabled	= selectedTrendControl.CanZoomOut;
				btnTbZoomIn.Enabled		= selectedTrendControl.CanZoomIn;
				btnTbZoomOut.Enabled	= selectedTrendControl.CanZoomOut;
			} else {
				btnTbZoomZero.Enabled	= false;
				btnTbZoomIn.Enabled		= false;
				btnTbZoomOut.Enabled	= false;
			}
			menuItemZoom11.Enabled	= btnTbZoomZero.Enabled;
			menuItemZoomIn.Enabled	= btnTbZoomIn.Enabled;
			menuItemZoomOut.Enabled	= btnTbZoomOut.Enabled;

			btnTb7_5DeletePoint.Enabled = false;
			btnTb8DeleteAll.Enabled = false;
			if((selectedCurve != null) && (selectedCurve.SelectedIndex > 0))
				btnTb7_5DeletePoint.Enabled = true;
			if((selectedTrendControl != null)
				&& selectedTrendControl.GraphPane.CurveList[0].X.Length > 2)
			{
				btnTb8DeleteAll.Enabled = true;
			}
			menuItemDeleteOne.Enabled = btnTb7_5DeletePoint.Enabled;
			menuItemDeleteAll.Enabled = btnTb8DeleteAll.Enabled;
		}

		private void setCodeBase() {
			string codeBase = "";
			codeBase = Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase);
			if (codeBase.StartsWith("file:\\"))
			{
				codeBase = codeBase.Substring(6);
			}
			else if (codeBase.StartsWith("file://"))
			{
				codeBase = codeBase.Substring(7);
			}
			codeBase = codeBase.Replace('\\', Path.DirectorySeparatorChar);
			codeBase = codeBase.Replace('/', Path.DirectorySeparatorChar);
			this.codeBase = codeBase + ((char)Path.DirectorySeparatorChar);
		}

	

		/// <summary>
		/// Starts the documentation viewer found through a Path value in the registry, with the
		/// argument doc=trendEditorHelp. A missing key or file, or a failed start, is ignored, and
		/// F1 then does nothing.
		/// </summary>
		public static void ShowHelp()
		{
			try{
					String sDocumentationViewerProcesssName = "DocumentationViewer";
					String sDocName = "trendEditorHelp";					
					String sProcessFullName = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Zalrevel Medical\Zalrevel DOcumentation Viewer", false).GetValue("Path").ToString();
					String sDocumentationViewerPath = Path.Combine(sProcessFullName, String.Concat(sDocumentationViewerProcesssName, ".exe"));
					String sArguments = "doc=" + sDocName;
													
					System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(); 
					startInfo.FileName = sDocumentationViewerPath;
					startInfo.Arguments = sArguments;
	
					System.Diagnostics.Process helpProcess = new System.Diagnostics.Process();
					helpProcess.StartInfo = startInfo;
					helpProcess.Start();
				}catch(System.Exception ue){
				}
		}

		/// <summary>
		/// event handler for button bar 
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void toolBar1_ButtonClick(object sender,
			System.Windows.Forms.ToolBarButtonClickEventArgs e)
		{
			// Menu items forward here with a null sender, so each command is handled in this one
			// method. New and Open run only if Reset agrees.
			if(e.Button == btnTb1New) {
				if(Reset()) {
					trendSelectDialog.DialogMode = TrendDialogMode.New;
					if(trendSelectDialog.ShowDialog(this) == DialogResult.OK) {
						DisplaySelectedParameters();
					}
				}
			} else if(e.Button == btnTb2Open) {
				if(Reset() == true) {
					OpenFile();
				}
			} else if(e.Button == btnTb3Save) {
				SaveTrend();
			} else if(e.Button == btnTb4Print) {
				// The print document is created once and reused for later prints.
				if(printDoc == null) {
					printDoc = new TrendPrintDocument(this);
				}
				printDoc.ShowPrintDialog(this);
			} else if(e.Button == btnTb5Help) {
				ShowHelp();
			} else if(e.Button == btnTb6Exit) {
				Close();
			} else if(e.Button == btnTb7Add) {
				trendSelectDialog.DialogMode = TrendDialogMode.Select;
				if(trendSelectDialog.ShowDialog(this) == DialogResult.OK) {
					DisplaySelectedParameters();
				}
				// Scrolls to the last graph, where a newly added trend is placed.
				trendCtrlPanel.ScrollControlIntoView(displayedTrendsList[displayedTrendsList.Count-1]);
			} else if(e.Button == btnTb7_5DeletePoint) {
				if(selectedTrendControl == null) {
					MessageBeep(MessageBeepType.Error);
					return;
				}
				selectedTrendControl.DeletePoint(e.Button, null);
				ConsiderEnableTrendButtons();
			} else if(e.Button == btnTb8DeleteAll) {
				if(selectedTrendControl == null) {
					MessageBeep(MessageBeepType.Error);
					return;
				}
				selectedTrendControl.DeleteAllPoints(e.Button, null);
				ConsiderEnableTrendButtons();
			} else if(e.Button == btnTbZoomIn) {
				if(selectedTrendControl != null) {
					selectedTrendControl.ZoomIn(0.0);
					ConsiderEnableTrendButtons();
					selectedTrendControl.Invalidate();
				}
			} else if(e.Button == btnTbZoomOut) {
				if(selectedTrendControl != null) {
					selectedTrendControl.ZoomOut(0.0);
					ConsiderEnableTrendButtons();
					selectedTrendControl.Invalidate();
				}
			} else if(e.Button == btnTbZoomZero) {
				if(selectedTrendControl != null) {
					// Zooms out step by step until the graph reports step 1.
					while(selectedTrendControl.ZoomStep > 1)
						selectedTrendControl.ZoomOut(0.0);
					ConsiderEnableTrendButtons();
					selectedTrendControl.Invalidate();
				}
			} else {
				// Reached only for a button not listed above.
				MessageBox.Show(translate.ErrorToolbarEvent
					+": "+Convert.ToString(e.Button));
			}
		}

		/// <summary>
		/// Lays the graphs out in a grid of cols columns and 150-pixel rows. Positions add
		/// AutoScrollPosition, which is negative while scrolled, so graphs keep their place in the
		/// scrolled content. With a 1039-pixel panel and one column, each graph is 1021 wide and
		/// the third sits at y 300 plus the scroll offset.
		/// </summary>
		protected void TrendEditor_Resize(object sender, EventArgs e)
		{
			
			ctrlWidth = (trendCtrlPanel.Width) / cols - 18;
			ctrlHeight = 150;
			var trendsCount = displayedTrendsList.Count;

			for(var i=0; i < trendsCount; i++) {
				var xIndex = i % cols;
				var yIndex = i / cols;
				var scrollPos = trendCtrlPanel.AutoScrollPosition;
				var posX = xIndex * ctrlWidth + scrollPos.X;
				var posY = yIndex * ctrlHeight + scrollPos.Y;
				displayedTrendsList[i].SetBounds(posX, posY, ctrlWidth, ctrlHeight);
				displayedTrendsList[i].Invalidate();
			}
		}

	    /// <summary>
	    /// Offers to save unsaved editor changes. Choosing Cancel, or a save that is cancelled or
	    /// refused, keeps the form open.
	    /// </summary>
	    private void TrendEditor_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if((trends_changed) && (editorMode == true)) {
				var q  = Translator.resTranslate("Save changes?");
				var c  = "Trend Editor";
				var mb = MessageBoxButtons.YesNoCancel;
				var r  = MessageBox.Show(this, q, c, mb, MessageBoxIcon.Question,
										 MessageBoxDefaultButton.Button1);
				if(r == DialogResult.Yes) {
					if(SaveTrend() == false)
						e.Cancel = true;
						
				} else if(r == DialogResult.Cancel) {
					e.Cancel = true;
				}
			}
		} // TrendEditor_Closing

		/// <summary>
		/// The normalize-seconds field and its label are shown only while Infusion is checked;
		/// SaveTrend writes NormalizeTime only while that field is enabled.
		/// </summary>
		private void chckBxInfusion_CheckStateChanged(object sender, System.EventArgs e)
		{
			if(chckBxInfusion.Checked  == true) {
				txtInfusionSec.Enabled = true;
				lblSecToNorm.Enabled = true;
				txtInfusionSec.Visible = true;
				lblSecToNorm.Visible = true;
			} else {
				txtInfusionSec.Enabled = false;
				lblSecToNorm.Enabled = false;
				txtInfusionSec.Visible = false;
				lblSecToNorm.Visible = false;
			}
			trends_changed = true;
			this.Invalidate();
		}

		/// <summary>
		/// Parses the normalize-seconds field; invalid text shows a message, clears the field and
		/// stores 0. The flag prevents a second entry while the message box is open.
		/// </summary>
		private void txtInfusion_ValueChangedHandle()
		{
			var ret = 0;
			if(flag == false) {
				flag = true;
				try {
					ret = Convert.ToInt32(txtInfusionSec.Text);
				} catch {
					MessageBox.Show(translate.NotValidInteger, translate.TrendEditor);
					txtInfusionSec.Clear();
				}
				flag = false;
				secondsToNormalize = ret;
				trends_changed = true;
			}
		}
		
		/// <summary>
		/// Parses the trend length in minutes and applies it to every graph. Non-integer or
		/// non-positive text shows a message and clears the field, leaving the range unchanged.
		/// </summary>
		private void txtTrendLength_ValueChangedHandler()
		{
			var ret = 10;
			if(flag == false) {
				flag = true;
				try {
					ret = Convert.ToInt32(txtTrendLength.Text);
				} catch  {
					ret = -1;
				}
				if(ret <= 0) {
					MessageBox.Show(translate.NotValidPositiveInteger, translate.TrendEditor);
					txtTrendLength.Clear();
				} else {
					SetTimeRange(ret);
				}
				flag = false;
			}
		}

		private void txtInfusion_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e) {
			if(e.KeyCode == Keys.Enter) {
				txtInfusion_ValueChangedHandle();
			}
		}
		
		private void txtTrendLength_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e) {
			if(e.KeyCode == Keys.Enter) {
				txtTrendLength_ValueChangedHandler();
			}
		}

		private void numUpDownX_ValueChanged(object sender, System.EventArgs e)
		{
			
		}

		/// <summary>
		/// Moves the selected point to a time in minutes if that time lies between its neighbours,
		/// on the selected curve alone or on every curve when coupled. Outside that range the time
		/// is clamped to the nearer neighbour, and setTimeXValue calls back here with an allowed
		/// value: with neighbours at 2.0 and 3.0, 3:30 becomes 3:00. The point needs a neighbour on
		/// each side.
		/// </summary>
		private void selectedPointXAxisTextChanged(double newValue) {
			if((selectedCurve != null)
				&& (newValue >= selectedCurve.X[selectedCurve.SelectedIndex-1])
				&& (newValue <= selectedCurve.X[selectedCurve.SelectedIndex+1]))
			{
				if(selectedTrendControl.EditEach == true) {
					selectedCurve.X[selectedCurve.SelectedIndex] = newValue;
				} else if(selectedTrendControl.EditEach == false) {
					for(int i = 0;
							i < selectedTrendControl.GraphPane.CurveList.Count;
							i++) {
						selectedTrendControl.GraphPane.CurveList[i]
							.X[selectedCurve.SelectedIndex] = newValue;
					}
				}
				selectedTrendControl.Invalidate();
				
			} else if(selectedCurve != null) {
				if (newValue < selectedCurve.X[selectedCurve.SelectedIndex-1])
					timeXValue = selectedCurve.X[selectedCurve.SelectedIndex-1]*60.0;
				if (newValue > selectedCurve.X[selectedCurve.SelectedIndex+1])
					timeXValue = selectedCurve.X[selectedCurve.SelectedIndex+1]*60.0;
				numUpDownX.Value = Convert.ToDecimal(timeXValue/60.0);
				setTimeXValue();
			}
		}

		/// <summary>
		/// Writes the Y field into the selected point of the selected curves, or of every curve
		/// when coupled. When the point is second to last, the last point gets the same value, so
		/// the two stay equal.
		/// </summary>
		private void numUpDownY_CommonValueChangedHandler() {
			if(selectedCurve != null) {
				if(selectedTrendControl.EditEach == true) {
					foreach(CurveItem c in selectedTrendControl.GraphPane.CurveList) {
						if(c.Selected == true) {
							c.Y[selectedCurve.SelectedIndex] = Convert.ToDouble(numUpDownY.Value);

							if(selectedCurve.SelectedIndex == selectedCurve.X.Length - 2) {
								selectedCurve.Y[selectedCurve.SelectedIndex + 1] = Convert.ToDouble(numUpDownY.Value);
							}

						}
					}
					
				} else if(selectedTrendControl.EditEach == false) {
					for(int i = 0;
							i < selectedTrendControl.GraphPane.CurveList.Count;
							i++) {
						selectedTrendControl.GraphPane.CurveList[i]
							.Y[selectedCurve.SelectedIndex] = Convert.ToDouble(numUpDownY.Value);

						if(selectedCurve.SelectedIndex == selectedCurve.X.Length - 2) {
							selectedTrendControl.GraphPane.CurveList[i]
								.Y[selectedCurve.SelectedIndex + 1] = Convert.ToDouble(numUpDownY.Value);
						}
					}
				}
				selectedTrendControl.Invalidate();
			}
		}

		private void numUpDownY_ValueChanged(object sender, System.EventArgs e)
		{
			numUpDownY_CommonValueChangedHandler();
		}

		/// <summary>
		/// Unchecking Coupled makes the curves editable one by one. Checking it first asks for
		/// confirmation: Yes aligns the curves and clears the point selection, No restores the
		/// unchecked state.
		/// </summary>
		private void chckBxEditEach_Click(object sender, System.EventArgs e)
		{
			if(chckBxEditEach.Checked == false) {
				selectedTrendControl.EditEach = true;
			} else if(chckBxEditEach.Checked == true) {
				var q  = translate.AlignAllCurves + " (" + selectedTrendControl.GraphPane.Title + ")";
				var c  = Translator.resTranslate("Edit Trends");
				var mb = MessageBoxButtons.YesNo;
				if(MessageBox.Show(this, q, c, mb, MessageBoxIcon.Question,
					MessageBoxDefaultButton.Button1) == DialogResult.Yes)
				{
					selectedTrendControl.EditEach = false;
					selectedTrendControl.AlignCurves();
					chckBxEditEach.Checked = true;
					SetSelected(selectedTrendControl, null);
				} else {
					selectedTrendControl.EditEach = true;
					chckBxEditEach.Checked = false;
				}
			}
			numUpDownY.Focus();
		}

		/// <summary>
		/// Swaps the selected graph with the one above and lays the graphs out again; the graph
		/// that is now last gets its X axis labels shown.
		/// </summary>
		private void btnMoveTrendUp_Click(object sender, System.EventArgs e)
		{
			if(selectedTrendControl != null) {
				var targetIndex = 0;
				for(int i=0; i < displayedTrendsList.Count; i++) {
					if(displayedTrendsList[i].ID == selectedTrendControl.ID) {
						targetIndex = i;
					}
				}
				if(targetIndex > 0) {
					TrendControl tmp = displayedTrendsList[targetIndex-1];
					displayedTrendsList[targetIndex-1]
						= displayedTrendsList[targetIndex];
					displayedTrendsList[targetIndex] = tmp;
					trends_changed = true;
					trendCtrlPanel.ScrollControlIntoView(tmp);
					ConsiderEnableTrendButtons();
				}
				
				// display axis labels for the last graph
				displayedTrendsList[displayedTrendsList.Count-1].GraphPane.XAxis.IsShowLabels = true;
				
				TrendEditor_Resize(null, null);
				numUpDownY.Focus();
			}
		}

		/// <summary>
		/// Swaps the selected graph with the one below, shows labels on the last graph, lays the
		/// graphs out again and scrolls to the position after the original index.
		/// </summary>
		private void btnMoveTrendDown_Click(object sender, System.EventArgs e)
		{
			if(this.selectedTrendControl != null) {
				var targetIndex = 0;
				for(int i=0; i < displayedTrendsList.Count; i++) {
					if(this.displayedTrendsList[i].ID == this.selectedTrendControl.ID) {
						targetIndex = i;
					}
				}
				if(targetIndex < this.displayedTrendsList.Count-1) {
					TrendControl tmp = this.displayedTrendsList[targetIndex];
					this.displayedTrendsList[targetIndex]
						= this.displayedTrendsList[targetIndex+1];
					this.displayedTrendsList[targetIndex+1] = tmp;
					trends_changed = true;
					ConsiderEnableTrendButtons();
				}

				// display axis labels for the last graph
				displayedTrendsList[displayedTrendsList.Count-1].GraphPane.XAxis.IsShowLabels = true;

				TrendEditor_Resize(null, null);
				numUpDownY.Focus();
				trendCtrlPanel.ScrollControlIntoView(
					displayedTrendsList[targetIndex+1]);
			}
		}

		/// <summary>
		/// Enter applies the typed time; setting Handled keeps the key from the control's default
		/// processing.
		/// </summary>
		private void timeUpDownXKeyPressed(object sender, KeyPressEventArgs e) {
			if(e.KeyChar == '\r') {
				timeUpDownX_ValueChangedHandler();
				e.Handled = true;
			}
		}

		private void timeUpDownXSelectedItemChanged(object sender, System.EventArgs e) {
			if(timeUpDownX.SelectedIndex != -1) {
				if(timeUpDownX.SelectedIndex == 0) {
					handleTimeXUp();
				} else if(timeUpDownX.SelectedIndex == 2) {
					handleTimeXDown();
				}
			}
		}

		/// <summary>
		/// Enter is swallowed here, because the value is applied by the KeyDown handler.
		/// </summary>
		private void txtTrendLength_KeyPressed(object sender, KeyPressEventArgs e) {
			if(e.KeyChar == '\r')
				e.Handled = true;
		}

		private void txtInfosion_KeyPressed(object sender, KeyPressEventArgs e) {
			if(e.KeyChar == '\r')
				e.Handled = true;
		}

		/// <summary>
		/// Alt+Left and Alt+Right step the selected point within 1 to NPts-2, so it always has
		/// neighbours on both sides for the time edit.
		/// </summary>
		private void numUpDownY_KeyDown(object sender, KeyEventArgs e)
		{
			if(Control.ModifierKeys == Keys.Alt)
			{
				if(e.KeyCode == Keys.Left) {
					if((selectedCurve!= null) && (selectedCurve.SelectedIndex > 1)) {
						selectedCurve.SelectedIndex--;
						SetSelected(selectedTrendControl, selectedCurve);
					}
				} else if(e.KeyCode == Keys.Right) {
					if((selectedCurve != null)
					   && (selectedCurve.SelectedIndex < (selectedCurve.NPts - 2))) {
						selectedCurve.SelectedIndex++;
						SetSelected(selectedTrendControl, selectedCurve);
					}
				}
			}
		}

		private void numUpDownY_KeyPressed(object sender, KeyPressEventArgs e) {
			if(e.KeyChar == '\r') {
				e.Handled = true;
			}
		}

		/// <summary>
		/// Leaving the field applies its value even when ValueChanged did not fire.
		/// </summary>
		private void numUpDownY_Leave(object sender, System.EventArgs e)
		{
			numUpDownY_CommonValueChangedHandler();
		}

		/// <summary>
		/// Parses m:ss, or whole minutes, into seconds: 2:30 gives 150 and 3 gives 180. Text that
		/// fails to parse keeps the previous value, which setTimeXValue then shows again.
		/// </summary>
		private void timeUpDownX_ValueChangedHandler() {
			try {
				var s	= timeUpDownX.Text;
				var i	= s.IndexOf(':');
				var a	= 0;
				var b	= 0;
				if(i == -1) {
					a = int.Parse(s);
				} else {
					b = int.Parse(s.Substring(i+1));
					a = int.Parse(s.Substring(0, i));
				}
				timeXValue = a*60 + b;
			} catch(Exception) {
			}
			setTimeXValue();
		}

		private void timeUpDownX_Leave(object sender, System.EventArgs e) {
			timeUpDownX_ValueChangedHandler();
		}

		private void txtInfusion_Leave(object sender, System.EventArgs e)
		{
			txtInfusion_ValueChangedHandle();
		}

		private void txtTrendLength_Leave(object sender, System.EventArgs e)
		{
			txtTrendLength_ValueChangedHandler();
		}

		#region menu event handlers
		
		/// <summary>
		/// Each menu item forwards to the toolbar handler with the matching button, so the command
		/// logic lives in one place.
		/// </summary>
		private void menuItemNew_Click(object sender, EventArgs e)
		{
			ToolBarButtonClickEventArgs ea
				= new ToolBarButtonClickEventArgs(btnTb1New);
			toolBar1_ButtonClick(null, ea);
		}

		private void menuItemOpen_Click(object sender, EventArgs e)
		{
			ToolBarButtonClickEventArgs ea
				= new ToolBarButtonClickEventArgs(btnTb2Open);
			toolBar1_ButtonClick(null, ea);
		}

		private void menuItemSave_Click(object sender, EventArgs e)
		{
			ToolBarButtonClickEventArgs ea
				= new ToolBarButtonClickEventArgs(btnTb3Save);
			toolBar1_ButtonClick(null, ea);
		}

		private void menuItemPrint_Click(object sender, EventArgs e)
		{
			ToolBarButtonClickEventArgs ea
				= new ToolBarButtonClickEventArgs(btnTb4Print);
			toolBar1_ButtonClick(null, ea);
		}

		private void menuItemExit_Click(object sender, EventArgs e)
		{
			ToolBarButtonClickEventArgs ea
				= new ToolBarButtonClickEventArgs(btnTb6Exit);
			toolBar1_ButtonClick(null, ea);
		}

		private void menuItemTrends_Click(object sender, EventArgs e)
		{
			ToolBarButtonClickEventArgs ea
				= new ToolBarButtonClickEventArgs(btnTb7Add);
			toolBar1_ButtonClick(null, ea);
		}

		private void menuItemDeleteOne_Click(object sender, EventArgs e)
		{
			ToolBarButtonClickEventArgs ea
				= new ToolBarButtonClickEventArgs(btnTb7_5DeletePoint);
			toolBar1_ButtonClick(null, ea);
		}

		private void menuItemDeleteAll_Click(object sender, EventArgs e)
		{
			ToolBarButtonClickEventArgs ea
				= new ToolBarButtonClickEventArgs(btnTb8DeleteAll);
			toolBar1_ButtonClick(null, ea);
		}

		private void menuItemMoveUp_Click(object sender, EventArgs e)
		{
			btnMoveTrendUp_Click(null, null);
		}

		private void menuItemMoveDown_Click(object sender, EventArgs e)
		{
			btnMoveTrendDown_Click(null, null);
		}

		private void menuItemZoomIn_Click(object sender, EventArgs e)
		{
			ToolBarButtonClickEventArgs ea
				= new ToolBarButtonClickEventArgs(btnTbZoomIn);
			toolBar1_ButtonClick(null, ea);
		}

		private void menuItemZoomOut_Click(object sender, EventArgs e)
		{
			ToolBarButtonClickEventArgs ea
				= new ToolBarButtonClickEventArgs(btnTbZoomOut);
			toolBar1_ButtonClick(null, ea);
		}

		private void menuItemZoom11_Click(object sender, EventArgs e)
		{
			ToolBarButtonClickEventArgs ea
				= new ToolBarButtonClickEventArgs(btnTbZoomZero);
			toolBar1_ButtonClick(null, ea);
		}

		private void menuItemHelp2_Click(object sender, EventArgs e)
		{
			ToolBarButtonClickEventArgs ea
				= new ToolBarButtonClickEventArgs(btnTb5Help);
			toolBar1_ButtonClick(null, ea);
		}

		/// <summary>
		/// Derives the build date from the assembly version: the build number counts days and the
		/// revision counts two-second units from the base date parsed below. Any failure leaves the
		/// minimum date. The version text shown comes from ver.txt.
		/// </summary>
		private void menuItemAbout_Click(object sender, EventArgs e)
		{
			DateTime dt;
			dt = new DateTime(0);

			String VersionString = "";
			try
			{
				int build = Assembly.GetExecutingAssembly().GetName().Version.Build;
				int revnum = Assembly.GetExecutingAssembly().GetName().Version.Revision;

				System.Diagnostics.FileVersionInfo versionInfoFile =
					System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);				

				VersionString = versionInfoFile.ProductMajorPart.ToString() + '.' + versionInfoFile.ProductMinorPart.ToString();

				IFormatProvider culture = new CultureInfo ("en-US", true);
				dt = DateTime.Parse ("1/1/2000 00:00:00", culture);
				System.TimeSpan ts = new System.TimeSpan (build, 0, 0, revnum*2, 0);
				dt = dt + ts;

			}
			catch (Exception)
			{
				//Ignore
			}

			String VerNumString = this.GetVersionAndBuildInfoFromFile();
			ElteNo.AboutDialog dlg = new ElteNo.AboutDialog(
				"Trend Editor",
				VerNumString, dt);
			dlg.ShowDialog();
		}

		/// <summary>
		/// Clears the stored no-warnings flag and hides this item.
		/// </summary>
		private void menuItemShowWarnings_Click(object sender, EventArgs e)
		{
			extraUtil.clearNoWarningsFlag();
			menuItemShowWarnings.Visible = false;
		}

		#endregion

		/// <summary>
		/// Replaces the designer texts with translated ones; it runs at the end of the constructor,
		/// so it also sets the final window title.
		/// </summary>
		private void translateGUI() {
			this.btnTb1New.ToolTipText = Translator.resTranslate("trendEditNew...Text");
			this.btnTb2Open.ToolTipText = Translator.resTranslate("trendEditOpen...Text");
			this.btnTb3Save.ToolTipText = Translator.resTranslate("trendEditSaveToFile...Text");
			this.btnTb4Print.ToolTipText = Translator.resTranslate("trendEditPrint...Text");
			this.btnTb5Help.ToolTipText = Translator.resTranslate("trendEditHelp...Text");
			this.btnTb6Exit.ToolTipText = Translator.resTranslate("trendEditExit...Text");
			this.btnTb7Add.ToolTipText = Translator.resTranslate("trendselectTrendParametersText");
			this.btnTb7_5DeletePoint.ToolTipText = Translator.resTranslate("trendEditDeleteSelectedPointInTrendText");
			this.btnTb8DeleteAll.ToolTipText = translate.trendEditDeleteAllPointsInSelectedTrendText;
			this.btnTbZoomIn.ToolTipText = translate.trendEditZoomInOnSelectedTrendText;
			this.btnTbZoomOut.ToolTipText = translate.trendEditZoomOutOnSelectedTrendText;
			this.btnTbZoomZero.ToolTipText = Translator.resTranslate("trendEditZoomTo1:1Text");

			this.chckBxInfusion.Text = translate.trendEditInfusionText;
			this.lblSecToNorm.Text = translate.trendEditSecondsToNormalizeText;
			this.lblTrendLength1.Text = translate.trendEditTrendScaleText;
			this.lblTrendLength2.Text = translate.trendEditMinutesText;
			this.lblTime.Text = Translator.resTranslate("trendEditTime(X)Text");
			this.lblValue.Text = Translator.resTranslate("trendEditValue(Y)Text");
			this.chckBxEditEach.Text = translate.trendEditCoupledText;
			
			this.menuItemFile.Text = translate.trendEditFileText;
			this.menuItemNew.Text = Translator.resTranslate("trendEditNew...Text");
			this.menuItemOpen.Text = Translator.resTranslate("trendEditOpen...Text");
			this.menuItemSave.Text = Translator.resTranslate("trendEditSave...Text");
			this.menuItemPrint.Text = Translator.resTranslate("trendEditPrint...Text");
			this.menuItemExit.Text = translate.trendEditExitText;
			this.menuItemEdit.Text = translate.trendEditEditText;
			this.menuItemTrends.Text = Translator.resTranslate("trendEditTrendParameters...Text");
			this.menuItemDeleteOne.Text = translate.trendEditDeletePointText;
			this.menuItemDeleteAll.Text = translate.trendEditDeleteAllPointsText;
			this.menuItemMoveUp.Text = translate.trendEditMoveUpText;
			this.menuItemMoveDown.Text = translate.trendEditMoveDownText;
			this.menuItemView.Text = translate.trendEditViewText;
			this.menuItemZoomIn.Text = translate.trendEditZoomInText;
			this.menuItemZoomOut.Text = translate.trendEditZoomOutText;
			this.menuItemZoom11.Text = Translator.resTranslate("trendEditZoomTo1:1Text");
			this.menuItemHelp.Text = translate.trendEditHelpText;
			this.menuItemHelp2.Text = translate.trendEditShowHelpText;
			this.menuItemAbout.Text = translate.trendEditAboutText;
			this.Text = translate.trendEditTrendEditorNewTrendText;
		}

		/// <summary>
		/// Reads the version and build info from the first line of ver.txt in the same directory as the executable.
		/// </summary>
		/// <returns></returns>
		private String GetVersionAndBuildInfoFromFile()
		{
			// Takes the first line of ver.txt. A single word is returned as it is; otherwise a
			// first word starting with Build is returned alone, or the first two words when the
			// second word starts with Build (1.2 Build7 x gives 1.2 Build7). Any other line, and
			// any read error such as an empty file, gives N/A.
			String BuildDateFiletext = Application.StartupPath + "\\ver.txt";
			if (File.Exists(BuildDateFiletext))
			{
				try
				{
					using (System.IO.StreamReader buildfile = new System.IO.StreamReader(BuildDateFiletext))
					{
						String line = "N/A";
						line = buildfile.ReadLine();
						String[] intheline = line.Split(' ');
						if (intheline.Length > 1)
						{
							if (intheline[0].StartsWith("Build"))
								return intheline[0];
							if (intheline[1].StartsWith("Build"))
								return intheline[0]+" "+intheline[1];
						}
						else
						{
							return line;
						}
					}
				}
				catch (Exception e)
				{
					Console.WriteLine(e);
				}
			}
			return "N/A";
		}

		/// <summary>
		/// Caps the length at 9999. The assignment raises TextChanged once more, and 9999 ends it.
		/// Non-numeric text is left for the Enter and Leave handlers.
		/// </summary>
		private void txtTrendLength_TextChanged(object sender, EventArgs e)
		{
			try{
				if (Convert.ToInt64(txtTrendLength.Text) > 9999){
					txtTrendLength.Text = "9999";
				}
			}catch(Exception ue){
			}
		}

		/// <summary>
		/// Prefixes basePath to a relative path unless the path starts with {, then expands it
		/// without walking up the folder tree.
		/// </summary>
		private static string ParseSimDesignerPath (string basePath, string path) {
			//if the path parameter is not rooted, it must be relative to SimDesigner's path
			if (!Path.IsPathRooted(path) && !path.StartsWith("{")) {
				path = basePath + Path.DirectorySeparatorChar + path;
			}

			return ExpandPath(path, false);
		}

		/// <summary>
		/// Reports the session end, as a user close or otherwise, waiting at most 3 seconds; a
		/// failure does not block closing.
		/// </summary>
		private void TrendEditor_FormClosing(object sender, FormClosingEventArgs e)
		{
			try
			{
				var appEndCause = e.CloseReason == CloseReason.UserClosing
					? AppEndCause.CloseDoneFromToolbarOrMenuForm
					: AppEndCause.Exception;

				LleapEventHubHandlerService.Instance().SendApplicationSessionEndEventAsync(appEndCause, (Context)null).Wait(3000);
			}catch(Exception ex)
			{
				//already closing out, if something fails just go ahead and close
			}
		}

		/// <summary>
		/// Expands a leading {Name} that names an Environment.SpecialFolder into that folder's
		/// path, then makes the path absolute. When asked, it cuts trailing segments until an
		/// existing directory remains. An unknown name in braces leaves the text unchanged.
		/// </summary>
		private static string ExpandPath (string expanded, bool moveUpIfNonExistent) {

			//expand paths with folder names, ie: {CommonDocuments} -> C:\Documents and Settings\All Users\Documents
			if (expanded.IndexOf('{') == 0) {
				int endIdx = expanded.IndexOf('}');
				Environment.SpecialFolder folder;
				if (Enum.TryParse<Environment.SpecialFolder>(expanded.Substring(1, endIdx-1), out folder)) {
					expanded = string.Format(@"{0}{1}{2}", Environment.GetFolderPath(folder), Path.DirectorySeparatorChar, expanded.Substring(endIdx+1));
				}
			}

			//expand relative paths to absolute paths
			expanded = Path.GetFullPath(expanded);

			//move up directory heirarchy if this one doesn't exist
			if (moveUpIfNonExistent) {
				// Stops when no separator is left, so a path with no existing part cannot loop
				// forever.
				while (!Directory.Exists(expanded)) {
					int finalBackslashPos = expanded.LastIndexOf(Path.DirectorySeparatorChar);
					//-1 means no backslash was found, break out of while loop to avoid infinite
					if (finalBackslashPos == -1)
					{
						break;
					}

					expanded = expanded.Substring(0, finalBackslashPos);
				}
			}
			return expanded;
		}
	}
}
