/*
 * Displays live trends read-only. Outside code feeds recorded samples through addHistoryData and
 * the current trend definitions through clearTrendData, addTrendData, addTrendCurveData and
 * compareTrendLists, and a one-second timer then rebuilds or refreshes the view. The combo box
 * lists an all-trends entry at index 0 followed by one entry per trendData item, so a selected
 * index i above 0 refers to trendData[i-1]. In the all-trends view each graph joins its recorded
 * history with a projected future curve; a single trend shows its own curve points. A scroll bar
 * counted in seconds pages through a window whose width in minutes comes from txtTrendLength, and
 * the buttons and jump methods send commands to the main application window with
 * Win32.PostMessage.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Collections;
using System.Threading;
using System.Resources;
using System.Xml.Serialization;

namespace TrendEditor
{
	/// <summary>
	/// Builds on TrendEditor's panel, graph list and layout code; the form setup hides or disables
	/// several of the editing controls it inherits, so they only display values.
	/// </summary>
	public class TrendViewer : TrendEditor
	{
        /// <summary>
        /// class defing trend historic data
        /// </summary>
        private class historyDataType
        {
            public int trendId;           // Trend id for current history item
            public int curveId;           // curve id for current history item
            public double maxVal;         // maximum alowed curve value
            public double minVal;         // minimum alowed curve value
            /// <summary>
            /// Minutes: addHistoryData divides the incoming seconds by 60.
            /// </summary>
            public ArrayList xVal;        // history array for x axis
            /// <summary>
            /// Values divided by 1000 on entry; both lists always grow and clear together, so they
            /// keep the same length.
            /// </summary>
            public ArrayList yVal;        // history array for y axis

            /// <summary>
            /// Starts the history with the sample that caused the entry to be created, and with
            /// limits of -10000 to 10000, the same fallback getMinMaxVals reports when no entry
            /// matches.
            /// </summary>
            public historyDataType( int _trendId, int _curveId, double _xVal, double _yVal )    // constructor
            {
                trendId = _trendId;
                curveId = _curveId;
                minVal = -10000;              // The default minimum value
                maxVal = 10000;               // The default maximum value
                xVal = new ArrayList();
                xVal.Add( (double)_xVal );
                yVal = new ArrayList();
                yVal.Add( (double)_yVal );
            }
            /// <summary>
            /// Set by setMinMaxVals; calcFutureTrendCurve clamps projected points to these limits
            /// through getMinMaxVals.
            /// </summary>
            public void setMinMax( double min, double max )
            {
                minVal = min;
                maxVal = max;
            }
        }

        /// <summary>
        /// One entry per trend id and curve id pair, created on the first sample for that pair;
        /// clearHistoryData empties the point lists but keeps the entries and their limits.
        /// </summary>
        protected ArrayList historyData = new ArrayList();  // array consist of historyDataType values
        /// <summary>
        /// Current trend definitions in combo-box order after the all-trends entry; filled by
        /// addTrendData and addTrendCurveData after clearTrendData.
        /// </summary>
        protected ArrayList trendData = new ArrayList();
        /// <summary>
        /// Shallow copy of trendData taken by clearTrendData, read only by compareTrendLists to
        /// detect a changed list of names.
        /// </summary>
        protected ArrayList oldTrendData = new ArrayList();
        private static bool registered = false;

        /// <summary>
        /// Set from outside to the sender's protocol version; onTimer closes the form when it
        /// differs from currentProtocolVersion in either direction. It starts equal, so nothing is
        /// reported until it is set.
        /// </summary>
        public int    lastProtocolVersion  = currentProtocolVersion;
        protected int    oldTrendIdx          = 0;
        /// <summary>
        /// Combo-box index of the shown view: 0 is all trends, otherwise
        /// trendData[lastSelectedTrendIdx-1].
        /// </summary>
        protected int    lastSelectedTrendIdx = 0;
        /// <summary>
        /// Tells the next timer tick to rebuild the combo box and graphs; raised by
        /// clearHistoryData and compareTrendLists, cleared in onTimer.
        /// </summary>
        protected bool   trendListChanged     = false;
        /// <summary>
        /// Local view of the pause state; flipped by the Pause All button and settable through
        /// setAllTrendsPaused.
        /// </summary>
        protected bool   allTrendsPaused      = false;
        protected string lastSelectedTrendName= "";
        /// <summary>
        /// Text for the disabled combo box and the message label when there are no trends; empty
        /// until compareTrendLists first runs.
        /// </summary>
        protected string noTrendsString       = "";
        /// <summary>
        /// The only protocol version this viewer accepts from the sender.
        /// </summary>
        public const int currentProtocolVersion   = 1005;
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private Label noTrendsMessage;
		/// <summary>
		/// 1000 ms interval and enabled at creation; each tick runs onTimer.
		/// </summary>
		private System.Windows.Forms.Timer timer1;
        /// <summary>
        /// Hidden until trends exist; its values are seconds.
        /// </summary>
        private HScrollBar timeScrollBar;
		private ComboBox TrendNamesListbox;
		private Button StopTrend;
		private Button StopAll;
		private Button PauseAll;
		private Label normalizingState;
		private Label lblWindowWidth;
		private System.ComponentModel.IContainer components;

		#region init

        /// <summary>
        /// Seconds; the all-trends view places the cursor and starts projected curves at
        /// currentSecond/60 minutes.
        /// </summary>
        public void setCurrentSecond( int now )
        {
            currentSecond = now;
        }

        public TrendViewer()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
            // trendData is still empty here, so this shows the no-trends state at once:
            // placeholder entry, disabled buttons and hidden scroll bar.
            handleTrendListbox( true );
		}


        /// <summary>
        /// Only the points are dropped, so the next sample for a pair is appended without the gap
        /// step in addHistoryData; the flag forces a full rebuild on the next tick.
        /// </summary>
        public void clearHistoryData()
        {
            foreach( historyDataType h in historyData )
            {
                h.xVal.Clear();
                h.yVal.Clear();
            }
            trendListChanged = true;
        }

        /// <summary>
        /// Scales a sample from seconds and thousandths to minutes and units, e.g. (600, 2500)
        /// becomes (10.0, 2.5), and appends it to the matching entry or creates one.
        /// </summary>
        public void addHistoryData( int _trendId, int _curveId, int _xVal, int _yVal )
        {
            double xVal = (double)_xVal / 60;
            double yVal = (double)_yVal / 1000;
            bool found = false;

            foreach( historyDataType h in historyData )
            {
                if( h.trendId == _trendId && h.curveId == _curveId )
                {
                    // If more than 4 seconds (2/30 min) passed since the last point, the last
                    // value is repeated one second before the new sample, so the graph holds flat
                    // over the gap and then steps. Example: last x 10.0, new 606 s = 10.1; 10.0 <
                    // 10.033, so (10.0833, previous y) is added first.
                    if( h.xVal.Count > 0 && (double)h.xVal[h.xVal.Count-1] < xVal-((double)2/30) )
                    {
                        h.xVal.Add( xVal-((double)1/60) );
                        h.yVal.Add( h.yVal[h.yVal.Count-1] );
                    }
                    found = true;
                    h.xVal.Add( xVal );
                    h.yVal.Add( yVal );
                    break;
                }
            }
            // An unseen pair gets a new entry holding this sample; until then setMinMaxVals has
            // nothing to update for it.
            if( !found )
            {
                historyDataType newData = new historyDataType( _trendId, _curveId, xVal, yVal );
                historyData.Add( newData );
            }
        }

        /// <summary>
        /// Limits arrive in thousandths, e.g. -5000 and 5000 become -5.0 and 5.0; every matching
        /// entry is updated, and a pair with no entry yet is ignored.
        /// </summary>
        public void setMinMaxVals( int trendId, int curveId, int minValx1000, int maxValx1000 )
        {
            foreach( historyDataType h in historyData )
            {
                if( h.trendId == trendId && h.curveId == curveId )
                {
                    h.setMinMax( (double)minValx1000/1000, (double)maxValx1000/1000 );
                }
            }
        }

        #region timer
        /// <summary>
        /// Start is skipped when the timer already runs; false stops it whatever its state.
        /// </summary>
        public void startTimer( bool start )
        {
            if( start )
            {
                if( timer1.Enabled == false )
                    timer1.Start();
            }
            else
                timer1.Stop();
        }
        #endregion
      
        #region data
        /// <summary>
        /// First step of a list update: the old list is kept for compareTrendLists before the new
        /// trends are added.
        /// </summary>
        public void clearTrendData()
        {
            oldTrendData = (ArrayList)trendData.Clone();
            trendData.Clear();
        }

        /// <summary>
        /// Last step of a list update. Unless a change is already flagged, the list counts as
        /// changed if the count differs or any name differs at the same position; equal names in
        /// the same order count as unchanged even when curves differ. It also sets the no-trends
        /// text that onTimer copies to the label.
        /// </summary>
        public void compareTrendLists()
        {
            if( !trendListChanged )
            {
                if( oldTrendData.Count == trendData.Count )
                {
                    for( int i = 0; i < trendData.Count; i++ )
                    {
                        if( ((TrendDataType)oldTrendData[i]).name != ((TrendDataType)trendData[i]).name )
                        {
                            trendListChanged = true;
                        }
                    }
                }
                else
                    trendListChanged = true;
            }
            if( noTrendsString != "No active trends" )
            {
                noTrendsString = "No active trends";
            }    
        }
        /// <summary>
        /// Returns the new trend's index in trendData, which callers pass as trendIdx to
        /// addTrendCurveData.
        /// </summary>
        public int addTrendData( string _name, int _uniqueId, bool _normalizing, int _normalizeTime, 
                                                                    int _normalizingStartPos, int _currentPos )
        {
            TrendDataType newTrend = new TrendDataType( _name, _uniqueId, _normalizing, _normalizeTime, 
                                                                            _normalizingStartPos, _currentPos );
            trendData.Add( newTrend );
            return(trendData.Count-1);
        }
        /// <summary>
        /// The trend at trendIdx must already exist. Curves sharing a trend id should be added one
        /// after another, since the single-trend view starts a new graph each time the trend id
        /// changes between consecutive curves.
        /// </summary>
        public void addTrendCurveData( int trendIdx, int _trendId, int _curveId, int[] _xVal, int[] _yval )
        {
            trendCurveDataType newTrendData = new trendCurveDataType( _trendId, _curveId, _xVal, _yval );
            ((TrendDataType)trendData[trendIdx]).curves.Add( newTrendData );
        }
        #endregion
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// The container holds timer1, so disposing it stops further ticks before the base form
			// is disposed.
			if( disposing )
			{
				if(components != null)
					components.Dispose();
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
            System.Resources.ResourceManager trendResources = new ResourceManager(typeof(TrendViewer));
            this.noTrendsMessage = new System.Windows.Forms.Label();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.timeScrollBar = new System.Windows.Forms.HScrollBar();
            this.TrendNamesListbox = new System.Windows.Forms.ComboBox();
            this.StopTrend = new System.Windows.Forms.Button();
            this.StopAll = new System.Windows.Forms.Button();
            this.PauseAll = new System.Windows.Forms.Button();
            this.normalizingState = new System.Windows.Forms.Label();
            this.lblWindowWidth = new System.Windows.Forms.Label();
            this.trendCtrlPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numUpDownX)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numUpDownY)).BeginInit();
            this.SuspendLayout();
            // 
            // trendCtrlPanel
            // 
            this.trendCtrlPanel.Controls.Add(this.timeScrollBar);
            this.trendCtrlPanel.Controls.Add(this.noTrendsMessage);
            this.trendCtrlPanel.Location = new System.Drawing.Point(0, 64);
            this.trendCtrlPanel.Name = "trendCtrlPanel";
            this.trendCtrlPanel.Size = new System.Drawing.Size(924, 344);
            this.trendCtrlPanel.Controls.SetChildIndex(this.noTrendsMessage, 0);
            this.trendCtrlPanel.Controls.SetChildIndex(this.timeScrollBar, 0);
            this.trendCtrlPanel.Controls.SetChildIndex(this.splitter1, 0);
            // 
            // splitter1
            // 
            this.splitter1.Name = "splitter1";
            this.splitter1.Size = new System.Drawing.Size(3, 344);
            this.toolBar1.Enabled = false;
            this.toolBar1.Name = "toolBar1";
            this.toolBar1.Visible = false;
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(trendResources.GetObject("imageList1.ImageStream")));
            this.chckBxInfusion.Location = new System.Drawing.Point(464, 5);
            this.chckBxInfusion.Name = "chckBxInfusion";
            this.chckBxInfusion.Visible = false;
            this.txtInfusionSec.Location = new System.Drawing.Point(464, 24);
            this.txtInfusionSec.Name = "txtInfusionSec";
            this.lblSecToNorm.Location = new System.Drawing.Point(504, 26);
            this.lblSecToNorm.Name = "lblSecToNorm";
            this.txtTrendLength.Enabled = true;
            this.txtTrendLength.Location = new System.Drawing.Point(624, 24);
            this.txtTrendLength.Name = "txtTrendLength";
            this.lblTrendLength1.Enabled = false;
            this.lblTrendLength1.Location = new System.Drawing.Point(592, 72);
            this.lblTrendLength1.Name = "lblTrendLength1";
            this.lblTrendLength1.Visible = false;
            this.lblControlName.Name = "lblControlName";
            this.lblControlName.Visible = false;
            this.lblTrendLength2.Location = new System.Drawing.Point(656, 26);
            this.lblTrendLength2.Name = "lblTrendLength2";
            this.lblCurveName.Name = "lblCurveName";
            this.lblCurveName.Visible = false;
            this.lblTime.Enabled = false;
            this.lblTime.Location = new System.Drawing.Point(545, 64);
            this.lblTime.Name = "lblTime";
            this.lblTime.Visible = false;
            this.lblValue.Enabled = false;
            this.lblValue.Location = new System.Drawing.Point(537, 88);
            this.lblValue.Name = "lblValue";
            this.lblValue.Visible = false;
            this.numUpDownX.Location = new System.Drawing.Point(504, 64);
            this.numUpDownX.Name = "numUpDownX";
            this.numUpDownY.Location = new System.Drawing.Point(593, 88);
            this.numUpDownY.Name = "numUpDownY";
            this.numUpDownY.Visible = false;
            this.chckBxEditEach.Enabled = false;
            this.chckBxEditEach.Location = new System.Drawing.Point(441, 88);
            this.chckBxEditEach.Name = "chckBxEditEach";
            this.btnMoveTrendUp.Enabled = false;
            this.btnMoveTrendUp.Name = "btnMoveTrendUp";
            this.btnMoveTrendUp.Visible = false;
            this.btnMoveTrendDown.Enabled = false;
            this.btnMoveTrendDown.Name = "btnMoveTrendDown";
            this.btnMoveTrendDown.Visible = false;
            this.timeUpDownX.Location = new System.Drawing.Point(593, 64);
            this.timeUpDownX.Name = "timeUpDownX";
            this.timeUpDownX.Visible = false;
            // 
            // noTrendsMessage
            // 
            this.noTrendsMessage.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.noTrendsMessage.Location = new System.Drawing.Point(272, 64);
            this.noTrendsMessage.Name = "noTrendsMessage";
            this.noTrendsMessage.Size = new System.Drawing.Size(352, 24);
            this.noTrendsMessage.TabIndex = 0;
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.onTimer);
            // 
            // timeScrollBar
            // 
            this.timeScrollBar.LargeChange = 100;
            this.timeScrollBar.Location = new System.Drawing.Point(32, 320);
            this.timeScrollBar.Name = "timeScrollBar";
            this.timeScrollBar.Size = new System.Drawing.Size(856, 17);
            this.timeScrollBar.SmallChange = 60;
            this.timeScrollBar.TabIndex = 1;
            this.timeScrollBar.Visible = false;
            this.timeScrollBar.ValueChanged += new System.EventHandler(this.onTimeScollChanged);
            // 
            // TrendNamesListbox
            // 
            this.TrendNamesListbox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.TrendNamesListbox.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.TrendNamesListbox.Location = new System.Drawing.Point(24, 8);
            this.TrendNamesListbox.Name = "TrendNamesListbox";
            this.TrendNamesListbox.Size = new System.Drawing.Size(216, 24);
            this.TrendNamesListbox.TabIndex = 2;
            this.TrendNamesListbox.SelectedIndexChanged += new System.EventHandler(this.onSelectionChanged);
            // 
            // StopTrend
            // 
            this.StopTrend.Location = new System.Drawing.Point(256, 8);
            this.StopTrend.Name = "StopTrend";
            this.StopTrend.TabIndex = 2;
            this.StopTrend.Text = "Stop Trend";
            this.StopTrend.Click += new System.EventHandler(this.onStopTrendClicked);
            // 
            // StopAll
            // 
            this.StopAll.Location = new System.Drawing.Point(256, 40);
            this.StopAll.Name = "StopAll";
            this.StopAll.TabIndex = 3;
            this.StopAll.Text = "Stop All";
            this.StopAll.Click += new System.EventHandler(this.onStopAllClicked);
            // 
            // PauseAll
            // 
            this.PauseAll.Location = new System.Drawing.Point(344, 8);
            this.PauseAll.Name = "PauseAll";
            this.PauseAll.Size = new System.Drawing.Size(96, 56);
            this.PauseAll.TabIndex = 4;
            this.PauseAll.Text = "Pause All";
            this.PauseAll.Click += new System.EventHandler(this.onPauseAllClicked);
            // 
            // normalizingState
            // 
            this.normalizingState.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.normalizingState.Location = new System.Drawing.Point(24, 40);
            this.normalizingState.Name = "normalizingState";
            this.normalizingState.Size = new System.Drawing.Size(176, 23);
            this.normalizingState.TabIndex = 34;
            this.normalizingState.Text = "Normalizing";
            this.normalizingState.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblWindowWidth
            // 
            this.lblWindowWidth.Location = new System.Drawing.Point(608, 8);
            this.lblWindowWidth.Name = "lblWindowWidth";
            this.lblWindowWidth.Size = new System.Drawing.Size(100, 16);
            this.lblWindowWidth.TabIndex = 2;
            this.lblWindowWidth.Text = "Window Width";
            // 
            // TrendViewer
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(952, 414);
            this.Controls.Add(this.lblWindowWidth);
            this.Controls.Add(this.normalizingState);
            this.Controls.Add(this.StopAll);
            this.Controls.Add(this.PauseAll);
            this.Controls.Add(this.StopTrend);
            this.Controls.Add(this.TrendNamesListbox);
            this.Name = "TrendViewer";
            this.Text = "TrendViewer";
            this.Load += new System.EventHandler(this.TrendViewer_Load);
            this.Controls.SetChildIndex(this.timeUpDownX, 0);
            this.Controls.SetChildIndex(this.trendCtrlPanel, 0);
            this.Controls.SetChildIndex(this.toolBar1, 0);
            this.Controls.SetChildIndex(this.chckBxInfusion, 0);
            this.Controls.SetChildIndex(this.lblSecToNorm, 0);
            this.Controls.SetChildIndex(this.lblTrendLength1, 0);
            this.Controls.SetChildIndex(this.txtInfusionSec, 0);
            this.Controls.SetChildIndex(this.txtTrendLength, 0);
            this.Controls.SetChildIndex(this.numUpDownX, 0);
            this.Controls.SetChildIndex(this.lblControlName, 0);
            this.Controls.SetChildIndex(this.lblTrendLength2, 0);
            this.Controls.SetChildIndex(this.numUpDownY, 0);
            this.Controls.SetChildIndex(this.lblCurveName, 0);
            this.Controls.SetChildIndex(this.lblTime, 0);
            this.Controls.SetChildIndex(this.chckBxEditEach, 0);
            this.Controls.SetChildIndex(this.btnMoveTrendUp, 0);
            this.Controls.SetChildIndex(this.btnMoveTrendDown, 0);
            this.Controls.SetChildIndex(this.lblValue, 0);
            this.Controls.SetChildIndex(this.TrendNamesListbox, 0);
            this.Controls.SetChildIndex(this.StopTrend, 0);
            this.Controls.SetChildIndex(this.PauseAll, 0);
            this.Controls.SetChildIndex(this.StopAll, 0);
            this.Controls.SetChildIndex(this.normalizingState, 0);
            this.Controls.SetChildIndex(this.lblWindowWidth, 0);
            this.trendCtrlPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.numUpDownX)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numUpDownY)).EndInit();
            this.ResumeLayout(false);

        }
		#endregion
		#endregion


        #region TrendViewWindow

		#region logic

        /// <summary>
        /// Seconds, set through setCurrentSecond.
        /// </summary>
        protected int currentSecond = 0;
        /// <summary>
        /// Cursor position in minutes from the previous showSelectedTrend call, used to detect the
        /// cursor crossing the right edge of the visible window.
        /// </summary>
        protected double lastCursorPos = 0;
        /// <summary>
        /// Calculates future trend appearance
        /// </summary>
        /// <param name="trendId"></param> identifies trend being calculated
        /// <param name="curveId"></param> identifies curve being calculated
        /// <param name="currentSec"></param> last value in seconds of current trend
        /// <param name="currentVal"></param> last value of current trend
        /// <param name="xVal"></param> future arrayX
        /// <param name="yVal"></param> future arrayY
        /// <returns> number of calculated points</returns>
        private int calcFutureTrendCurve( int trendId, int curveId, int currentSec, double currentVal, 
                                                                out double[] xVal, out double[] yVal )
        {
            // collect range of different series changes
            ArrayList pointsArr = new ArrayList(0);
            // Offset 0 is always present, so the projection starts at the current time even when
            // no curve reports offsets.
            pointsArr.Add( 0 );
            foreach( TrendDataType _trendsData in trendData )
            {
                foreach( trendCurveDataType _curveData in _trendsData.curves )
                {
                    if( _curveData.trendId == trendId && _curveData.curveId == curveId )
                    {
                        // Offsets are relative to now in thousandths of a minute, given the /1000
                        // scaling below; matching curves from every trend are merged into one
                        // list.
                        int[] futureCurveIndexes = _curveData.getFutureIndexess( _trendsData.currentPos, 
                            _trendsData.normalizing, _trendsData.normalizingStartPos, _trendsData.normalizeTime );

                        pointsArr.AddRange( futureCurveIndexes );
                    }
                }
            }
            pointsArr.Sort();
            // leave only one point before zero second
            bool foundZero = false;
            // Drops every offset before the last non-positive one. Because 0 is in the sorted
            // list, the first positive value sits at index 1 or later, so p-1 is never negative.
            // Example: [-3000, -1000, 0, 2000, 5000] finds 2000 at p=3 and removes two items,
            // leaving [0, 2000, 5000].
            for( int p = 0; p < pointsArr.Count; p++ )
            {
                if( (int)pointsArr[p] > 0 )
                {
                    pointsArr.RemoveRange( 0, p-1 );
                    foundZero = true;
                    break;
                }
            }
            // When no offset is positive, only the last two are kept. The list always holds the
            // leading 0, so its count is at least 1; a lone 0 is kept as it is.
            if( !foundZero )
                pointsArr.RemoveRange( 0, Math.Max( 0, pointsArr.Count-2 ) );

            // alloc output arrays
            double[] trendX = new double[pointsArr.Count];
            double[] trendY = new double[pointsArr.Count];
            //init output values Y axys - current, X axys - offseted
            for( int p = 0; p < trendX.Length; p++ )
            {
                trendY[p] = currentVal;
                // x is minutes: offset/1000 plus the current time, e.g. offset 2000 at 600 s gives
                // 2.0 + 10.0 = 12.0.
                trendX[p] = (double)(int)pointsArr[p]/1000 + (double)currentSec/60;
            }
            // add differences between curves
            foreach( TrendDataType _trendsData in trendData )
            {
                foreach( trendCurveDataType _curveData in _trendsData.curves )
                {
                    if( _curveData.trendId == trendId && _curveData.curveId == curveId )
                    {
                        // Each curve adds its change relative to its value at the first kept
                        // offset, so point 0 stays at currentVal and contributions of several
                        // matching curves add up; if calcValue gives 4 first and 6 later, that
                        // later point gets currentVal + 2.
                        double firstVal = _curveData.calcValue( (int)pointsArr[0], _trendsData.currentPos, 
                            _trendsData.normalizing, _trendsData.normalizingStartPos, _trendsData.normalizeTime );
                        
                        for( int f = 1; f < trendX.Length; f++ )
                        {
                            trendY[f] += _curveData.calcValue( (int)pointsArr[f], 
                                _trendsData.currentPos, _trendsData.normalizing, 
                                _trendsData.normalizingStartPos, _trendsData.normalizeTime ) - firstVal;
                        }
                    }
                }
            }
            // check if trend is within curve limits
            double minVal, maxVal;
            // Points after the first are clamped to the pair's limits; point 0 keeps the recorded
            // value.
            if( getMinMaxVals( trendId, curveId, out minVal, out maxVal ) )
            {
                for( int f = 1; f < trendX.Length; f++ )
                {
                    if( trendY[f] > maxVal )
                        trendY[f] = maxVal;
                    else if( trendY[f] < minVal )
                        trendY[f] = minVal;
                }
            }

            xVal = trendX;
            yVal = trendY;
            // At least one point is returned, since the offset list never becomes empty.
            return( trendY.Length );
        }

        /// <summary>
        /// Uses the first entry for the pair; without one it reports the ±10000 defaults and
        /// returns false.
        /// </summary>
        private bool getMinMaxVals( int trendId, int curveId, out double minVal, out double maxVal )
        {
            foreach( historyDataType h in historyData )
            {
                if( h.trendId == trendId && h.curveId == curveId )
                {
                    minVal = h.minVal;
                    maxVal = h.maxVal;
                    return( true );
                }
            }
            minVal =-10000;
            maxVal = 10000;
            return( false );
        }

        /// <summary>
        /// With changed set, rebuilds the combo box and the enabled state of the list and buttons,
        /// then fully redraws view 0; otherwise only refreshes the current view. Setting
        /// SelectedIndex to 0 after clearing the items raises SelectedIndexChanged, so
        /// onSelectionChanged also runs.
        /// </summary>
        private void handleTrendListbox( bool changed )
        {
            if( changed )   // check if it is necessary to rebuild ComboBox items
            {
                TrendNamesListbox.BeginUpdate();
                if( TrendNamesListbox.Items.Count > 0 )    // clear the list
                    TrendNamesListbox.Items.Clear();
                if( trendData.Count > 0 )
                {
                    noTrendsMessage.Hide();
                    TrendNamesListbox.Enabled = true;
                    StopAll.Enabled = true;
                    PauseAll.Enabled = true;

                    // This entry at index 0 is why a selected index i is read as trendData[i-1]
                    // elsewhere.
                    TrendNamesListbox.Items.Add( translate.trendViewAllActiveTrendsText );
                    foreach( TrendDataType t in trendData )
                    {
                        TrendNamesListbox.Items.Add( t.name );
                    }
                    TrendNamesListbox.SelectedIndex = 0;
                    timeScrollBar.Show();
                }
                else
                {
                    TrendNamesListbox.Enabled = false;
                    StopAll.Enabled = false;
                    PauseAll.Enabled = false;

                    // The placeholder keeps SelectedIndex 0 valid while the list is disabled.
                    TrendNamesListbox.Items.Add( noTrendsString );
                    TrendNamesListbox.SelectedIndex = 0;
                    noTrendsMessage.Show();
                    timeScrollBar.Hide();
                }
                TrendNamesListbox.EndUpdate();
                lastSelectedTrendIdx = 0;
                showSelectedTrend( lastSelectedTrendIdx, true );
            }
            else
                showSelectedTrend( lastSelectedTrendIdx, false );
        }

        #endregion
        #region events
        /// <summary>
        /// Runs every 1000 ms. On a protocol mismatch the timer is stopped before the message box,
        /// so no further ticks run while it is open, and the form then closes.
        /// </summary>
        private void onTimer(object sender, EventArgs e)
		{
            if( lastProtocolVersion > currentProtocolVersion )
            {
                startTimer( false );
                MessageBox.Show( translate.trendViewConflictApplicationTooOldText, "Trend Viewer",
                    MessageBoxButtons.OK, MessageBoxIcon.Error );
                this.Close();
            }
            else if( lastProtocolVersion < currentProtocolVersion )
            {
                startTimer( false );
                MessageBox.Show( translate.trendViewConflictApplicationNewerThanSimManText, "Trend Viewer",
                    MessageBoxButtons.OK, MessageBoxIcon.Error );
                this.Close();
            }
            else
            {
                // handleTrendListbox reads trendData, so it runs while this tick holds
                // trendDataCriticalSection.
                object criticalSection = trendDataCriticalSection;
                Monitor.Enter( criticalSection );
                handleTrendListbox( trendListChanged );
                Monitor.Exit( criticalSection );
                trendListChanged = false;
            }
            // Copies the no-trends text set by compareTrendLists to the label only when it
            // differs.
            if( noTrendsMessage.Text != noTrendsString )
                noTrendsMessage.Text = noTrendsString;
		}

        private void onTimeScollChanged(object sender, System.EventArgs e)
        {
            // Records the scroll position in seconds and forces the graphs' visible range to
            // follow it.
            hscrollCurrentValue = timeScrollBar.Value;
            handleTimeScrollbar( true );
        }

        /// <summary>
        /// onTimer holds this lock while trendData is read; code on other threads that changes
        /// trendData has to hold it too for that to exclude it.
        /// </summary>
        public readonly object trendDataCriticalSection = new object();

        /// <summary>
        /// The window title shows the selected name. Stop Trend is enabled only for a single trend
        /// that is not normalizing, which also keeps onStopTrendClicked from reading index -1.
        /// </summary>
        private void onSelectionChanged(object sender, System.EventArgs e)
        {
            lastSelectedTrendIdx = TrendNamesListbox.SelectedIndex;
            lastSelectedTrendName = TrendNamesListbox.Text;

            this.Text = "TrendViewer - " + lastSelectedTrendName;

            if( lastSelectedTrendIdx == 0 || ((TrendDataType)trendData[lastSelectedTrendIdx-1]).normalizing )
            {
                StopTrend.Enabled = false;
            }
            else
            {
                StopTrend.Enabled = true;
            }

            // A normalizeTime of 0 or more shows the normalizing fields with that number of
            // seconds; they are disabled below, so they only display.
            if( lastSelectedTrendIdx > 0 && ((TrendDataType)trendData[lastSelectedTrendIdx-1]).normalizeTime >= 0 )
            {
                txtInfusionSec.Text = ((TrendDataType)trendData[lastSelectedTrendIdx-1]).normalizeTime.ToString();

                txtInfusionSec.Visible = true;
                lblSecToNorm.Visible = true;
                chckBxInfusion.Checked = true;
                chckBxInfusion.Visible = true;
            }
            else
            {
                txtInfusionSec.Visible = false;
                lblSecToNorm.Visible = false;
                chckBxInfusion.Visible = false;
            }
            txtInfusionSec.Enabled = false;
            chckBxInfusion.Enabled = false;
            // Hidden here so showSelectedTrend shows it again only for a normalizing trend.
            normalizingState.Visible = false;
            showSelectedTrend( lastSelectedTrendIdx, true );
        }

        #region scroll bar
        /// <summary>
        /// All scroll bar values are seconds; hscrollLargeStep is the window width.
        /// </summary>
        private int hscrollMinimum = 0;
        private int hscrollMaximum = 0;
        private int hscrollLargeStep    = 1;
        private int hscrollCurrentValue = 0;

        

        /// <summary>
        /// Redraws view idx, 0 meaning all trends. With clearFirst every graph is rebuilt; without
        /// it the all-trends view still refreshes its points each tick, while a single trend only
        /// moves its cursor.
        /// </summary>
        private void showSelectedTrend( int idx, bool clearFirst )
        {
            double   currentPosition        = 0;
            bool     hscrollBarNeedsUpdate  = false;

            #region current normalizing state display
            // When the shown trend starts normalizing, the label appears and a full rebuild is
            // forced so the curve is redrawn cut at the normalizing start.
            if( idx > 0 && ((TrendDataType)trendData[idx-1]).normalizing && !normalizingState.Visible )
            {
                normalizingState.Visible = true;
                clearFirst = true;
            }
            #endregion
            if( clearFirst )    // clear trendcontrol lists
            {
                // Repeats until displayedTrendsList reports no graphs.
                while( displayedTrendsList.Count > 0 )
                {
                    displayedTrendsList.Remove( 0 );
                }
            }

            #region show all trends
            if( idx == 0 )
            {
                // Rebuilt from the projected curve ends below, in seconds.
                hscrollMaximum = 0;
                foreach( historyDataType h in historyData )
                {
                    bool   exists = false;
                    int    control_idx = -1;
                    bool   needUpdate;

                    // Graphs are matched to history entries by trend id, so several curves of one
                    // trend share a graph.
                    for( int i = 0; i < displayedTrendsList.Count; i++ )
                    {
                        if( h.trendId == Convert.ToInt32( displayedTrendsList[i].ID ) )
                        {
                            control_idx = i;
                            exists = true;
                            break;
                        }
                    }
                    // A trend counts as active if any current curve has its id; history for ids no
                    // longer in trendData is not drawn.
                    needUpdate = false;
                    foreach( TrendDataType t in trendData )
                        foreach( trendCurveDataType c in t.curves )
                    {
                        if( c.trendId == h.trendId )
                            needUpdate = true;
                    }

                    if( !exists && needUpdate )
                    {
                        AddTrend( h.trendId.ToString(), true );
                        control_idx = displayedTrendsList.Count-1;
                    }
                
                    if( needUpdate && h.yVal.Count > 0 )     // update only if this trend is currently active and has history
                    {
                        double[] xHistory = (double[])h.xVal.ToArray( typeof(double) );
                        double[] yHistory = (double[])h.yVal.ToArray( typeof(double) );

                        double[] currentX;
                        double[] currentY;

                        // The maximum follows the latest projected end, e.g. a last x of 12.0
                        // minutes gives 720 s, stored as 721 when larger than the value held.
                        if( calcFutureTrendCurve( h.trendId, h.curveId, currentSecond, yHistory[yHistory.Length-1], out currentX, out currentY ) > 0 &&
                            (int)( currentX[currentX.Length - 1]*60 ) > hscrollMaximum )
                        {
                            hscrollMaximum = (int)( currentX[currentX.Length - 1]*60 ) + 1;
                        }

                        // History points come first, then the projection, which begins at the
                        // current time with the last recorded value.
                        double[] _xVal = new double[xHistory.Length + currentX.Length];
                        Array.Copy( xHistory, _xVal, xHistory.Length );
                        Array.Copy( currentX, 0, _xVal, xHistory.Length, currentX.Length );

                        double[] _yVal = new double[yHistory.Length + currentY.Length];
                        Array.Copy( yHistory, _yVal, yHistory.Length );
                        Array.Copy( currentY, 0, _yVal, yHistory.Length, currentY.Length );

                        // The cursor sits at the current time in minutes, e.g. 630 s gives 10.5.
                        displayedTrendsList[ control_idx ].GraphPane.CursorPos = (double)currentSecond/60;
                        currentPosition = (double)currentSecond / 60;

                        try
                        {
                            displayedTrendsList[control_idx].ReplaceCurveData(h.curveId, _xVal, _yVal);
                            displayedTrendsList[control_idx].Invalidate();
                        }
                        catch( Exception _e )
                        {
                            MessageBox.Show( translate.ErrorPopulatingCurves + Environment.NewLine +
                                            "Display id:" + Convert.ToString( control_idx ) + Environment.NewLine +
                                            "Trend id: " + h.trendId.ToString() + Environment.NewLine +
                                            "Curve id: " + h.curveId.ToString() + Environment.NewLine +
                                            _e.StackTrace );
                        }

                        if( !exists )
                        {
                            TrendEditor_Resize( null, null );
                            // A new graph changes the grid, so layout is redone and the scroll bar
                            // placed below the last row: (count + cols/2)/cols rows, e.g. 3 graphs
                            // in 2 columns give 2 rows, plus the panel's scroll offset and 20
                            // pixels.
                            timeScrollBar.Location = new Point( timeScrollBar.Location.X, ( displayedTrendsList.Count + cols / 2 ) / cols * ctrlHeight + trendCtrlPanel.AutoScrollPosition.Y + 20 );
                        }
                    }
                    else
                    {
                        // A shown graph whose trend is inactive or has no recorded points is
                        // removed and the layout redone.
                        if( exists )
                        {
                            displayedTrendsList.Remove( control_idx );
                            TrendEditor_Resize( null, null );
                            timeScrollBar.Location = new Point( timeScrollBar.Location.X, ( displayedTrendsList.Count + cols / 2 ) / cols * ctrlHeight + trendCtrlPanel.AutoScrollPosition.Y + 20 );
                        }
                    }
                }
            }
            #endregion
            #region selected trend
            else if( clearFirst )
            {
                // _trendId holds the previous curve's trend, so a new graph is added only when it
                // changes.
                int _trendId  = -1, control_id = -1;


                foreach( trendCurveDataType c in ((TrendDataType)trendData[idx-1]).curves )
                {
                    int _length;
                    double[] _xVal, _yVal;

                    if( _trendId != c.trendId )
                    {
                        AddTrend( c.trendId.ToString());
                        control_id = displayedTrendsList.Count-1;
                        _trendId = c.trendId;

                        // currentPos is seconds, shown in minutes.
                        displayedTrendsList[control_id].GraphPane.CursorPos = (double)((TrendDataType)trendData[idx-1]).currentPos/60;
                        currentPosition = displayedTrendsList[control_id].GraphPane.CursorPos;
                    }

                    if( !((TrendDataType)trendData[idx-1]).normalizing )
                    {
                        // Not normalizing: every point is copied, scaled from thousandths to units
                        // and minutes in the loop below.
                        _length = c.xVal.Length;
                        _xVal = new double[_length];
                        _yVal = new double[_length];
                    }
                    else
                    {
                        _length = c.xVal.Length;

                        // Finds the first point past the normalizing start. c.xVal is in
                        // thousandths of a minute, so a start of 300 s is compared as 300*1000/60
                        // = 5000.
                        for( int i = 0; i < c.xVal.Length; i++ )
                        {
                            if( c.xVal[i] > ((TrendDataType)trendData[idx-1]).normalizingStartPos * 1000 / 60 )
                            {
                                _length = i;
                                break;
                            }
                        }
                        // Two extra points: the value at the normalizing start, and 0 at the start
                        // plus normalizeTime seconds.
                        _xVal = new double[_length+2];
                        _yVal = new double[_length+2];

                        // With no point past the start the last value is held; otherwise the value
                        // is interpolated linearly between the points around the start. Example: x
                        // 4000, 6000 and y 2000, 4000 with start 5000 give (2000 +
                        // 2000*1000/2000)/1000 = 3.0.
                        if( _length == c.xVal.Length )
                        {
                            _yVal[_length] = (double)c.yVal[_length-1]/1000;
                        }
                        else
                        {
                            // The interpolation reads the point before the cut, so the curve's
                            // first point has to lie at or before the normalizing start.
                            _yVal[_length] = (double)( c.yVal[_length-1] +
                                    ( c.yVal[_length] - c.yVal[_length-1] ) *
                                    ( ( ((TrendDataType)trendData[idx-1]).normalizingStartPos * 1000 / 60 ) - c.xVal[_length-1] ) /
                                    ( c.xVal[_length] - c.xVal[_length-1] ) ) / 1000;
                        }
                        // Example: a start of 300 s and normalizeTime of 60 s put the two extra
                        // points at 5.0 and 6.0 minutes.
                        _xVal[_length] = (double)((TrendDataType)trendData[idx-1]).normalizingStartPos/60;
                        _xVal[_length+1] = (double)(((TrendDataType)trendData[idx-1]).normalizingStartPos +
                            ((TrendDataType)trendData[idx-1]).normalizeTime) / 60;
                        _yVal[_length+1] = 0;                            
                    }

                    // Copies only the points before the cut; the two extra slots were filled
                    // above.
                    for( int i = 0; i < _length; i++ )
                    {
                        _xVal[i] = (double)c.xVal[i] / 1000;
                        _yVal[i] = (double)c.yVal[i] / 1000;
                    }

                    // Last point in seconds; each curve overwrites it, so the last curve processed
                    // sets it.
                    hscrollMaximum = (int)( _xVal[_xVal.Length-1] * 60 );
                    
                    try
                    {
                        displayedTrendsList[control_id].ReplaceCurveData( c.curveId, _xVal, _yVal );
                        displayedTrendsList[control_id].Invalidate();
                    }
                    catch( Exception _e )
                    {
                        MessageBox.Show( translate.ErrorPopulatingCurves + Environment.NewLine +
                            "Display id:" + Convert.ToString( control_id ) + Environment.NewLine +
                            "Trend id: " + c.trendId.ToString() + Environment.NewLine +
                            "Curve id: " + c.curveId.ToString() + Environment.NewLine +
                            _e.StackTrace );
                    }
                }
            }
            #endregion
            else
            {
                // Single trend without rebuild: only the cursor moves to the trend's current
                // position.
                for( int i = 0; i < displayedTrendsList.Count; i++ )
                {
                    displayedTrendsList[i].GraphPane.CursorPos = (double)((TrendDataType)trendData[idx-1]).currentPos/60;
                    currentPosition = displayedTrendsList[i].GraphPane.CursorPos;
                    displayedTrendsList[i].Invalidate();
                }
            }

        #region scrollbar control
            if( clearFirst )
            {
                TrendEditor_Resize( null, null );
                timeScrollBar.Location = new Point( timeScrollBar.Location.X, ( displayedTrendsList.Count + cols / 2 ) / cols * ctrlHeight + trendCtrlPanel.AutoScrollPosition.Y + 20 );
                // Rounds the cursor up to a whole minute for the maximum: 10.25 min gives 11.24*60
                // = 674, then 660.
                int newValue = (int)( ( currentPosition + 0.99 ) * 60 );
                timeScrollBar.Maximum = ( newValue / 60 ) * 60;
                // A changed maximum forces handleTimeScrollbar to push it to the bar and graphs.
                if( hscrollMaximum != timeScrollBar.Maximum )
                {
                    hscrollMaximum = timeScrollBar.Maximum;
                    hscrollBarNeedsUpdate = true;
                }
                // Past half a window, the view starts half a window before the cursor, rounded
                // down to a minute: with a 600 s window, 674 - 300 = 374 gives 360; earlier
                // positions start at 0.
                if( currentPosition * 60 > hscrollLargeStep / 2 )
                {
                    newValue = (int)( ( currentPosition + 0.99 ) * 60 ) - hscrollLargeStep / 2;
                    timeScrollBar.Value = ( newValue / 60 ) * 60;
                }
                else
                    timeScrollBar.Value = 0;
            }
            else
            {//scroll while cursor is near the end of displayed range
                // Scrolls only when the cursor crosses the right edge, Value plus LargeChange in
                // seconds, between the previous call and this one.
                if( lastCursorPos * 60 <= timeScrollBar.LargeChange + timeScrollBar.Value && 
                    currentPosition * 60 >  timeScrollBar.LargeChange + timeScrollBar.Value )
                {
                    // Minutes past the edge rounded up, in seconds: Value 0, width 600 and cursor
                    // 10.02 min give (int)(10.02 - 10 + 0.99) = 1, so Maximum and Value both grow
                    // by 60.
                    int newValue = (int)( currentPosition - ( timeScrollBar.LargeChange + timeScrollBar.Value ) / 60.0 + 0.99 ) * 60;
                    timeScrollBar.Maximum += newValue;
                    hscrollMaximum = timeScrollBar.Maximum;
                    timeScrollBar.Value += newValue;
                }
            }
        #endregion
            // Kept for the edge-crossing test on the next call.
            lastCursorPos = currentPosition;
            handleTimeScrollbar( hscrollBarNeedsUpdate );
        }

        /// <summary>
        /// Reads the window width in minutes and normalizes the maximum; when the width or maximum
        /// changed, or forceUpdate is set, it updates the scroll bar and each graph's visible
        /// range.
        /// </summary>
        protected void handleTimeScrollbar( bool forceUpdate )
        {
            try
            {
                // Text that is not a number, or is 0 or less, falls back to 10 minutes and is
                // written back to the box.
                trendWindowLength = Convert.ToInt32( txtTrendLength.Text );
            }
            catch (Exception)
            {
                trendWindowLength = 10;
                txtTrendLength.Text = "10";
            }
            if( trendWindowLength <= 0 )
            {
                trendWindowLength = 10;
                txtTrendLength.Text = "10";
            }

            // The maximum is at least one window and rounded up to a whole minute, e.g. 661
            // becomes 720.
            hscrollLargeStep = trendWindowLength * 60;
            if( hscrollLargeStep > hscrollMaximum )
                hscrollMaximum = hscrollLargeStep;
            if( hscrollMaximum % 60 > 0 )
                hscrollMaximum = ( hscrollMaximum / 60 + 1 ) * 60;

            if( (timeScrollBar.LargeChange != hscrollLargeStep ||
                timeScrollBar.Maximum != hscrollMaximum) | forceUpdate)
            {
                timeScrollBar.Maximum = hscrollMaximum;
                // A new width recenters on the current position: minutes rounded up times 60,
                // minus half the window in whole minutes, floored at 0. Example: 10.25 min with a
                // 600 s window gives 660 - 300 = 360; a 540 s window gives 4 minutes (240 s) for
                // the half by integer division.
                if( timeScrollBar.LargeChange != hscrollLargeStep )
                {
                    timeScrollBar.LargeChange = hscrollLargeStep;
                    double currentPosition;
                    if( lastSelectedTrendIdx == 0 )
                        currentPosition = currentSecond / 60.0;
                    else
                        currentPosition = ((TrendDataType)trendData[lastSelectedTrendIdx-1]).currentPos / 60.0;
                    int newValue = (int)( currentPosition + 0.99 ) * 60;
                    newValue -= (int)( hscrollLargeStep / 2 / 60 + 0.99 ) * 60;
                    if( newValue < 0 )
                        newValue = 0;
                    timeScrollBar.Value = newValue;
                }
                timeScrollBar.Invalidate();

                // hscrollCurrentValue is the value last reported by ValueChanged. If the window
                // would pass the maximum, the bar is pulled back to Maximum minus one window and
                // the method returns, leaving the ranges to the ValueChanged handler when the
                // value actually changes.
                int rightEdge = hscrollCurrentValue + hscrollLargeStep;
                if( rightEdge > hscrollMaximum )
                {
                    timeScrollBar.Value = hscrollMaximum - hscrollLargeStep;
                    return;
                }

                for( int i = 0; i < displayedTrendsList.Count; i++ )
                {
                    // Ranges are whole minutes by integer division, e.g. 360 to 960 s shows
                    // minutes 6 to 16.
                    displayedTrendsList[i].SetViewTimeRange( hscrollCurrentValue / 60, rightEdge / 60 );
                }
            }
        }

        #endregion
        #region button click events

        /// <summary>
        /// The button is enabled only for a single non-normalizing trend, so lastSelectedTrendIdx
        /// is at least 1 here; it is disabled at once and the request carries the trend's uniqueId.
        /// </summary>
        private void onStopTrendClicked( object sender, System.EventArgs e )
        {
            StopTrend.Enabled = false;
            Win32.PostMessage( TrendEditor.mainSimManWindowHandle, TrendEditor.windowMessageSimManTrendViewTrendControl,
                (int)trendControlCommands.StopTrendCmd,
                ((TrendDataType)trendData[lastSelectedTrendIdx-1]).uniqueId );
        }

        /// <summary>
        /// Both buttons stay disabled until handleTrendListbox rebuilds with trends present.
        /// </summary>
        private void onStopAllClicked( object sender, System.EventArgs e )
        {
            StopAll.Enabled = false;
            PauseAll.Enabled = false;
            Win32.PostMessage( TrendEditor.mainSimManWindowHandle, TrendEditor.windowMessageSimManTrendViewTrendControl,
                (int)trendControlCommands.StopAllTrendsCmd, 0 );
        }

        /// <summary>
        /// Posts the opposite of the local state, then flips it; setAllTrendsPaused, being public,
        /// also lets other code set the state and text without posting a command.
        /// </summary>
        private void onPauseAllClicked( object sender, System.EventArgs e )
        {
            if( allTrendsPaused )
            {
                Win32.PostMessage( TrendEditor.mainSimManWindowHandle, TrendEditor.windowMessageSimManTrendViewTrendControl,
                    (int)trendControlCommands.ResumeAllTrendsCmd, 0 );
            }
            else
            {
                Win32.PostMessage( TrendEditor.mainSimManWindowHandle, TrendEditor.windowMessageSimManTrendViewTrendControl,
                    (int)trendControlCommands.PauseAllTrendsCmd, 0 );
            }
            setAllTrendsPaused( !allTrendsPaused );
        }

        /// <summary>
        /// The button text changes only when the state changes.
        /// </summary>
        public void setAllTrendsPaused( bool paused )
        {
            if( allTrendsPaused != paused )
            {
                allTrendsPaused = paused;

                if( paused )
                    PauseAll.Text = "Resume All";
                else
                    PauseAll.Text = "Pause All";
            }
        }

        #endregion
        #endregion
        #region commands

        /// <summary>
        /// Values posted as the command argument of the control message; the second argument holds
        /// a uniqueId, a jump step, both packed together, or 0.
        /// </summary>
        private enum trendControlCommands
        {
            StopAllTrendsCmd        = 10,
            PauseAllTrendsCmd       = 11,
            ResumeAllTrendsCmd      = 12,
            StopTrendCmd            = 13,
            JumpForwardAllTrendsCmd = 14,
            JumpForwardTrendCmd     = 15
        }

        /// <summary>
        /// Record the last values passed to setJumpCursorPosition and jumpCursorEnable.
        /// </summary>
        private double jumpCursorPosition = -1;
        private bool jumpCursorEnabled = false;

        /// <summary>
        /// Applies to every graph currently shown.
        /// </summary>
        protected void setJumpCursorPositionAll( double pos )
        {
            foreach( TrendControl tr in displayedTrendsList )
            {
                tr.SetJumpCursorPos( pos );
            }
        }

        protected void jumpCursorEnableAll( bool enable )
        {
            foreach( TrendControl tr in displayedTrendsList )
            {
                tr.SetJumCursorEnabled( enable );
            }
        }

        /// <summary>
        /// Updates every shown graph and records the state.
        /// </summary>
        public void jumpCursorEnable( bool enable )
        {
            jumpCursorEnableAll( enable );
            jumpCursorEnabled = enable;
        }
        
        public void setJumpCursorPosition( double pos )
        {
            setJumpCursorPositionAll( pos );
            jumpCursorPosition = pos;
        }
        /// <summary>
        /// Hides the jump cursor on every graph, then turns the step from minutes into seconds: 1.5
        /// gives (int)90.5 = 90, 0.999 gives 60. A step that comes to 0 or less sends nothing.
        /// </summary>
        public void makeJump( double step )
        {
            jumpCursorEnableAll( false );
            jumpCursorEnabled = false;
            int jumpStep = (int)( step * 60 + 0.5 );
            if( jumpStep > 0 )
            {
                // For all trends only the step is sent; for one trend uniqueId goes in the upper
                // 16 bits and the step in the lower, e.g. uniqueId 3 and 90 s give 3*65536 + 90 =
                // 196698, so the step must stay below 65536.
                if( lastSelectedTrendIdx == 0 )
                    Win32.PostMessage( TrendEditor.mainSimManWindowHandle, TrendEditor.windowMessageSimManTrendViewTrendControl,
                        (int)trendControlCommands.JumpForwardAllTrendsCmd, jumpStep );
                else
                    Win32.PostMessage( TrendEditor.mainSimManWindowHandle, TrendEditor.windowMessageSimManTrendViewTrendControl,
                        (int)trendControlCommands.JumpForwardTrendCmd,
                        ( ((TrendDataType)trendData[lastSelectedTrendIdx-1]).uniqueId<<16 ) + jumpStep );
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// Attached to Load in InitializeComponent; it does nothing.
        /// </summary>
        private void TrendViewer_Load(object sender, EventArgs e)
        {
        }

    }
}
