/*
 * A Windows Forms control that draws one trend's curves on a GraphPane and lets the user zoom the
 * Y axis. In editor mode the user can also add, drag and delete curve points. The constructor
 * reads trend and curve settings from ParameterINI, and registry unit choices set the flags
 * pressureInkPa, tempInFahrenheit and icpInCmH2O. Those flags convert incoming Y values for
 * display, and Save converts them back when it writes curves as text. The mouse handlers share the
 * selection state (selectedCurve, selectedIndex, selectOK) and raise PointSelected and TrendChange
 * so the owner can follow edits. In viewer mode, dragging the line cursor is forwarded to the
 * owner as a TrendViewer.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Win32;
using Lleap.Common.Configs;

namespace TrendEditor
{
	/// <summary>
	/// Summary description for TrendControl.
	/// </summary>
	public class TrendControl : System.Windows.Forms.UserControl
	{
		private System.ComponentModel.Container components;

		private ParameterINI param;
		private GraphPane graphPane;
		/// <summary>
		/// Starts as an empty placeholder curve rather than null, and AlignCurves resets it to the
		/// same placeholder.
		/// </summary>
		private CurveItem selectedCurve=new CurveItem("", null, null);
		/// <summary>
		/// -1 means no point is selected; DeletePoint acts only when this is above 0, so the first
		/// point can never be removed.
		/// </summary>
		private int selectedIndex=-1;
		private string strID;
		/// <summary>
		/// When true, an add, drag or delete changes only the selected curve; when false, the same
		/// index is changed in every curve, which assumes the curves are aligned.
		/// </summary>
		private bool editEach=true;
		/// <summary>
		/// Set by SetMinMaxAndInc: 0.1 for kPa, 0.2 for Fahrenheit, otherwise the configured
		/// "increment" value.
		/// </summary>
		private decimal incrementY=1.0M;
		/// <summary>
		/// Bounds for every zoom window: ZoomIn and ZoomOut clamp the Y axis inside them, and the
		/// constructor shows exactly this range at first.
		/// </summary>
		private double relativeMin, relativeMax;

		/// <summary>
		/// True from a left click that selects an interior point until the next MouseUp; while it
		/// is set, MyMouseMove drags that point.
		/// </summary>
		private bool selectOK;

		private bool mouseOnYaxis;
		private bool mouseOnCurve, mouseOnPoint;
		private bool pressureInkPa;
		private bool tempInFahrenheit;
		private bool icpInCmH2O;
		/// <summary>
		/// Raw strings from the configuration, with "-1" meaning absent, in which case Save leaves
		/// them out.
		/// </summary>
		private string absoluteMin, absoluteMax;

		private System.Windows.Forms.Cursor magnifyerCursor;
		private System.Windows.Forms.ToolTip trendToolTip;

		/// <summary>
		/// Ranges from 1 (widest) to 4; each ZoomIn halves the Y range and each ZoomOut doubles it.
		/// </summary>
		private int zoomStep = 1;
		private int defaultZoom = 1;
		private bool editorMode = true;
		private bool absScale;
		private System.Windows.Forms.ContextMenu pointMenu;

		public delegate void SetSelectedHandler(TrendControl sender, CurveItem curve);
		public event TrendControl.SetSelectedHandler PointSelected;
		public delegate void TrendChangeHandler(double xVal, double yVal);
		public event TrendControl.TrendChangeHandler TrendChange;

		private bool draggingLineCursor = false;
		private double cursorPosBeforeDrag;
		private bool jumpCursorEnabled;
		private double jumpCursorPos;

		private TrendEditor owner;

		/// <summary>
		/// Multiplies ICP values when the registry unit is not mmHg; DoubleYArrayToString divides
		/// by it to restore stored values.
		/// </summary>
		private double icpScale_cmH2O_to_mmHg = 1.3595102500275302;

		/// <summary>
		/// The order of the calls below matters. InitializeControl creates graphPane before
		/// anything writes to it. ReadStuffFromXMLfile runs MakeYTitle, which sets the unit flags,
		/// before it converts the limits. InitCurves must run before SetTimeRange, which walks the
		/// curves.
		/// </summary>
		public TrendControl(TrendEditor owner, ParameterINI parameters, string _id, int _length, bool _editorMode, bool _absScale)
		{
			this.owner = owner;
			editorMode = _editorMode;
			absScale = _absScale;
			param = parameters;
			strID = _id;

			// Loads a cursor resource named MagnifyGlass.cur that is stored alongside this type;
			// MyMouseMove shows it over the Y-axis area.
			magnifyerCursor = new Cursor(this.GetType(), "MagnifyGlass.cur");
			trendToolTip = new ToolTip();

			MenuItem m1 = new MenuItem(translate.trendControlDeletePointText, new EventHandler(DeletePoint));
			MenuItem m2 = new MenuItem(translate.trendControlDeleteAllPointSText, new EventHandler(DeleteAllPoints));
			pointMenu = new ContextMenu();
			pointMenu.MenuItems.Add(m1);
			pointMenu.MenuItems.Add(m2);


			InitializeComponent();
			InitializeControl();

			int pNumCurves = 0;
			// Fills relativeMin and relativeMax, which the next call copies onto the Y axis.
			ReadStuffFromXMLfile(_id, out pNumCurves);

			// set same initial Y range as "owner"
			SetValueRange(relativeMin, relativeMax);
			// write title and set step and scale to read value
			// set Y Step and scale
			SetStepFromXMLandRegistry(_id);
			InitCurves(_id, pNumCurves);

			// Moves each curve's last point to x = minutes so editing works across the full time
			// span.
			SetTimeRange(_length);

			graphPane.YAxis.GridColor=Color.Gray;
			graphPane.XAxis.GridColor=Color.Gray;
			graphPane.IsShowTitle=false;
			graphPane.XAxis.Title=" ";

			// Starting from zoomStep 1, two steps in and two steps out return to step 1. The last
			// ZoomOut leaves the Y Step as CalcStepSize computes it, replacing the majortickstep
			// value set earlier.
			this.ZoomIn(0.0);
			this.ZoomIn(0.0);
			this.ZoomOut(0.0);
			this.ZoomOut(0.0);

			// Each call centres on y = 0, clamped into the relative range, until the configured
			// default zoom step is reached.
			while (this.zoomStep < defaultZoom) {
				this.ZoomIn(0.0);
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			// 
			// Pane_2
			// 
			this.Name = "TrendControl";
			this.Resize += new System.EventHandler(this.ChangeSize);
			this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.MyMouseUp);
			this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.MyMouseMove);
			this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.MyMouseDown);
		}

		protected void InitializeControl()
		{
			// UserPaint with AllPaintingInWmPaint and DoubleBuffer lets OnPaint render the whole
			// pane off screen, with no separate background erase.
			this.SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
			this.SetStyle(ControlStyles.DoubleBuffer, true);
			// Uses the size at construction time; ChangeSize resizes the pane whenever the control
			// is resized.
			Rectangle newRect = new Rectangle(0, 0, this.Size.Width, this.Size.Height);
			graphPane = new GraphPane(newRect, "Title", "X-Axis", "Y-Axis");
			graphPane.AxisChange();
		}

		protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
		{
			base.OnPaint (e);
			graphPane.Draw(e.Graphics);
		}

		// Legger til eller sletter punkter sånn at alle kurver har like mange
		public void AlignCurves()
		{
			// Curve 0 is the master. Each other curve is trimmed or padded to the master's length
			// and then overwritten with its X and Y, so every curve ends up as a copy of curve 0.
			// Example: for a master of 5 points and a curve of 7, index 5 is deleted twice before
			// copying.
			for(int p=1; p<graphPane.CurveList.Count; p++)
			{
				if(graphPane.CurveList[0].X.Length == graphPane.CurveList[p].X.Length)
				{
					EqualizeTwoCurvesOfSameLength(graphPane.CurveList[0], graphPane.CurveList[p]);

				}
				else
				{
					int masterLength = graphPane.CurveList[0].X.Length;

					// slett
					if(masterLength < graphPane.CurveList[p].X.Length)
					{
						while(graphPane.CurveList[p].X.Length > masterLength)
						{
							graphPane.CurveList[p].DeletePoint(masterLength);
						}
						EqualizeTwoCurvesOfSameLength(graphPane.CurveList[0], graphPane.CurveList[p]);
					}
					// Legg til
					else
					{
						while(masterLength > graphPane.CurveList[p].X.Length)
						{
							// The padding values do not matter, because
							// EqualizeTwoCurvesOfSameLength overwrites every coordinate right
							// after.
							PointF tempPointF = new PointF(0, 0);
							graphPane.CurveList[p].AddPoint(tempPointF);
						}
						EqualizeTwoCurvesOfSameLength(graphPane.CurveList[0], graphPane.CurveList[p]);
					}
				}
			}
			// Old selection indices may no longer point at the same point after alignment, so the
			// selection is dropped.
			selectedCurve = new CurveItem("", null, null);	//clear selection

			this.Invalidate();
		}

		/// <summary>
		/// The new arrays replace the curve's data and are then converted in place for display.
		/// Only the first matching flag applies, in the order pressure, temperature, ICP. Example:
		/// 40 mmHg becomes 40 × 0.133 = 5.32 kPa.
		/// </summary>
		public void ReplaceCurveData(int curveId, double[] newXvals, double[] newYvals)
		{
			// Replace X values
			graphPane.CurveList[curveId].X = newXvals;
			graphPane.CurveList[curveId].Y = newYvals;

			for(int j=0; j<graphPane.CurveList[curveId].Y.Length; j++)
			{
				// pressure: to kPa
				if(pressureInkPa)
				{
					graphPane.CurveList[curveId].Y[j] *= 0.133;
				}
				else if(tempInFahrenheit)
				{
					graphPane.CurveList[curveId].Y[j] = (graphPane.CurveList[curveId].Y[j] * (9.0/5.0)) + 32.0;
				}
				else if(icpInCmH2O)
				{
					graphPane.CurveList[curveId].Y[j] = graphPane.CurveList[curveId].Y[j] * 1.36;
				}
			}
		}

		/// <summary>
		/// Expects the target curve to hold only its two end points, as InitCurves creates them.
		/// Indices 0 and 1 take the first and last new values, and the interior values are added
		/// through AddPoint. Example: X {0,5,10} sets X[0]=0 and X[1]=10, then adds x=5.
		/// </summary>
		public void PushDataIntoCurve(int curveId, double[] newXvals, double[] newYvals)
		{
			int length = newXvals.Length;

			// Replace X and Y values for first and last vertex
			graphPane.CurveList[curveId].X[0] = newXvals[0];
			graphPane.CurveList[curveId].X[1] = newXvals[length - 1];
			if(pressureInkPa)
			{
				graphPane.CurveList[curveId].Y[0] = newYvals[0] * 0.133;
				graphPane.CurveList[curveId].Y[1] = newYvals[length - 1] * 0.133;
			}
			else if(tempInFahrenheit)
			{
				graphPane.CurveList[curveId].Y[0] = newYvals[0] * (9.0/5.0);
				graphPane.CurveList[curveId].Y[1] = newYvals[length - 1] * (9.0/5.0);
			}
			else if(icpInCmH2O)
			{
				graphPane.CurveList[curveId].Y[0] = newYvals[0] * icpScale_cmH2O_to_mmHg;
				graphPane.CurveList[curveId].Y[1] = newYvals[length - 1] * icpScale_cmH2O_to_mmHg;
			}
			else
			{
				graphPane.CurveList[curveId].Y[0] = newYvals[0];
				graphPane.CurveList[curveId].Y[1] = newYvals[length - 1];
			}
			
			// Then add rest of points
			double addX = 0.0;
			double addY = 0.0;

			// The loop skips the end values, which are already written; for an input of length 2
			// it adds nothing.
			for(int j = 1; j < length - 1; j++)
			{
				addX = newXvals[j];
				// pressure: to kPa
				if(pressureInkPa)
				{
					addY = newYvals[j] * 0.133;
				}
				else if(tempInFahrenheit)
				{
					addY = newYvals[j] * (9.0/5.0);
				}
				else if(icpInCmH2O)
				{
					addY = newYvals[j] * icpScale_cmH2O_to_mmHg;
				}
				else
				{
					addY = newYvals[j];
				}
				graphPane.CurveList[curveId].AddPoint(addX, addY);
			}
		}

		public void DeletePoint(Object sender, System.EventArgs e)
		{
			if(selectedCurve != null && selectedIndex > 0)
			{
				if(editEach)
				{
					// When the second-last point goes, the fixed last point first takes the Y of
					// the point before it. Example: Y {0,4,7,7}, deleting index 2, sets the last Y
					// to 4 and leaves {0,4,4}.
					if(selectedIndex == selectedCurve.Y.Length-2) // Setter siste poeng i y dimensjonen til nest siste, for å holde titalligheter i x koordiantene på sorteres.
						selectedCurve.Y[selectedCurve.Y.Length-1] = selectedCurve.Y[selectedCurve.Y.Length-3];

					selectedCurve.DeletePoint(selectedIndex);
				}
				else
				{
					// Removes the same index from every curve, keeping all curves the same length.
					foreach (CurveItem curve in graphPane.CurveList)
					{

						// Setter siste poeng i y dimensjonen til nest siste, for å holde titalligheter i x koordiantene på sorteres.
						if(selectedIndex == curve.Y.Length-2)
							curve.Y[curve.Y.Length-1] = curve.Y[curve.Y.Length-3];

						curve.DeletePoint(selectedIndex);
					}
				}

				// After deleting the point before the last one, the selection would sit on the
				// fixed end point. It is moved back one so the editing boxes show the new
				// second-last point. With curves edited together this runs once every curve has
				// lost the same point.
				if(selectedCurve.SelectedIndex == selectedCurve.Y.Length-1 && selectedCurve.SelectedIndex >= 2) // For å flytte punktredigeringsboksene til nest siste punkt da verdiene til det siste punktet blir satt til å være det samme som i nest siste punktet.
				{
					selectedCurve.SelectedIndex--;
					selectedIndex = selectedCurve.SelectedIndex;
					PointSelected(this, selectedCurve);
				}
				else
				{
					PointSelected(this, null);
				}
				this.Invalidate();
			}
		}

		/// <summary>
		/// The page position comes from the control's bounds plus _yOffset, so the caller can stack
		/// several trends on one page; the width fills the printable area.
		/// </summary>
		public void DrawToPrint(Graphics _g, int _yOffset, bool printInColor)
		{
			// Draws from a copy, so the print colours set below leave the on-screen pane
			// unchanged.
			GraphPane g = new GraphPane(graphPane);
			g.PaneBackColor = Color.LightGray;
			g.AxisFrameColor = Color.White;
			g.AxisBackColor = Color.White;


			int x = Bounds.Left;
			int y = Bounds.Top + _yOffset;
			int w = Convert.ToInt32(TrendPrintDocument.PrintableArea(_g).Width);
			int h = Bounds.Height;

			g.DrawToPrint(_g, x, y, w, h, printInColor);
		}

		/// <summary>
		/// If any read or conversion throws, a message is shown and the settings after the failing
		/// one keep their defaults; _numbCurves stays 0 if it was not yet read.
		/// </summary>
		private void ReadStuffFromXMLfile(string _id, out int _numbCurves)
		{
			_numbCurves = 0;
			try
			{
				_numbCurves = Convert.ToInt32(param.ReadTrendValue(_id, "numberofcurves", "0"));
				graphPane.XAxis.IsShowGrid = Convert.ToBoolean(param.ReadTrendValue(_id, "xgrid", "true"));
				graphPane.YAxis.IsShowGrid = Convert.ToBoolean(param.ReadTrendValue(_id, "ygrid", "true"));
				editEach = Convert.ToBoolean(param.ReadTrendValue(_id, "editeach", "false"));
				graphPane.Title = param.ReadTrendValue(_id, "name", "");
				// MakeYTitle uses the title set on the line above. It also sets the unit flags
				// that SetMinMaxAndInc needs in the next step.
				graphPane.YAxis.Title = MakeYTitle(_id);

				// In absolute mode the absmin and absmax of curve 0 become the zoom limits and the
				// default zoom is fixed at 1.
				if(!absScale)
				{
					this.SetMinMaxAndInc(param.ReadCurveValue(_id, "0", "relmin", "-100"),
						param.ReadCurveValue(_id, "0", "relmax", "100"),
						param.ReadTrendValue(_id, "increment", "6.0"));
					this.defaultZoom = Convert.ToInt32(param.ReadTrendValue(_id, "defaultzoom", "1"));
				}
				else
				{
					this.SetMinMaxAndInc(param.ReadCurveValue(_id, "0", "absmin", "0"),
						param.ReadCurveValue(_id, "0", "absmax", "500"),
						param.ReadTrendValue(_id, "increment", "5.0"));
					this.defaultZoom = 1;
				}

				// Read a second time with "-1" as the default, so Save can tell whether the values
				// were configured.
				absoluteMin = param.ReadCurveValue(_id, "0", "absmin", "-1");
				absoluteMax = param.ReadCurveValue(_id, "0", "absmax", "-1");

				graphPane.AxisBackColor = this.StringToColor(param.ReadTrendValue(_id, "axisbackcolor", "Black"));
				graphPane.PaneBackColor = SystemColors.Control;
				graphPane.YAxis.TitleFontSpec.FontColor = StringToColor(param.ReadTrendValue(_id, "labelcolor", "Black"));

			}
			catch (Exception ex)
			{
				MessageBox.Show(translate.ErrorReadingXMLConstructing + " : \"" + this.strID + "\"" + System.Environment.NewLine + ex.StackTrace);
			}
		}

		// Setting up y range and step for Y axis
		private void SetStepFromXMLandRegistry(string _id)
		{
			// Turning automatic step sizing off keeps the Step assigned below.
			graphPane.YAxis.StepAuto = false;
			// Finding the step of the y axis
			NumberFormatInfo numFormat = new NumberFormatInfo();
			numFormat.NumberDecimalSeparator = ".";
			double yStep = 0.0;

			try
			{
				// Parsed with "." as the decimal separator whatever the machine's locale. If
				// parsing fails, yStep stays 0.0.
				yStep = Convert.ToDouble(param.ReadTrendValue(_id, "majortickstep", "10"), numFormat);
			}
			catch(Exception e)
			{
				MessageBox.Show(translate.ErrorReadingXMLSettingScale + " : \"" + this.strID + "\"" + System.Environment.NewLine + e.StackTrace);
			}

			double oldStep = graphPane.YAxis.Step;
			// The kPa and Fahrenheit units override the configured step with fixed values of 2 and
			// 10.
			if(pressureInkPa)
			{
				yStep = 2;
			}
			else if(tempInFahrenheit)
			{
				yStep = 10;
			}
			graphPane.YAxis.Step = yStep;
		}

		// source curve will overwrite property-values in target
		// both curves must be of same length
		private void EqualizeTwoCurvesOfSameLength(CurveItem _ciSource, CurveItem _ciTarget)
		{
			// assure main Curve is of same length as this
			if(_ciTarget.X.Length != _ciSource.X.Length)
				return;

			// Copies element by element into the target's existing arrays, so references to those
			// arrays see the new values.
			for(int k=0; k<_ciSource.X.Length; k++)
			{
				_ciTarget.X[k] = _ciSource.X[k];
				_ciTarget.Y[k] = _ciSource.Y[k];
			}
		}

		/// <summary>
		/// Builds the Y-axis title as "compressed title (unit)", e.g. a title with unit mmHg
		/// becomes "&lt;compressed title&gt; (mmHg)". As a side effect it sets pressureInkPa,
		/// tempInFahrenheit and icpInCmH2O from the HKCU registry key, and later conversions depend
		/// on those flags.
		/// </summary>
		private string MakeYTitle(string trendId)
		{
			// get Y label
			string yLabel = param.ReadTrendValue(trendId, "ylabel", "");
			// check if it is pressure, in this case we add kPa or mmHg, and check if we are showing pressure in kPa
			if(yLabel.Equals("pressure"))
			{
				yLabel = "mmHg";
				pressureInkPa = false;
				string setting = null;

				using RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Zalrevel Medical\\SimMan\\GUI\\setup", true);
				if(key != null)
				{
					// First check new way
					setting = (string)key.GetValue("CO2Unit");
					if( setting != null)
					{
						// Both "kPa" and "%" switch pressure display to kPa.
						pressureInkPa = setting == "kPa" || setting == "%";
						if(pressureInkPa) { yLabel = "kPa"; }
						Console.WriteLine("TrendControl.MakeYTitle():" + Convert.ToString(pressureInkPa));
					}
					else
					{
						// the old setting, just for backwards compability during rollout of new flag for changing units
						setting = (string)key.GetValue("CO2InkPa");
						// The value is used only when "CO2Unit" is absent; a missing value leaves
						// kPa off.
						if(setting != null) { pressureInkPa = Convert.ToBoolean(setting); }
						Console.WriteLine("TrendControl.MakeYTitle():" + Convert.ToString(pressureInkPa));
						if(pressureInkPa)
						{
							yLabel = "kPa";
						} else {
							yLabel = "mmHg";
						}
					}
				}
			}
			// Temperature in farhenheit
			if(yLabel.Equals("temperature"))
			{
				using RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Zalrevel Medical\\SimMan\\GUI\\setup", true);
				// With no key the label is °C; with a key but no TempInFahrenheit value, the label
				// stays as read from the configuration.
				if(key != null)
				{
					string fahrenheitStr = (string)key.GetValue("TempInFahrenheit");
					if(fahrenheitStr != null)
					{
						tempInFahrenheit = Convert.ToBoolean(fahrenheitStr);
						Console.WriteLine("TrendControl.MakeYTitle():" + Convert.ToString(tempInFahrenheit));
						if(tempInFahrenheit)
						{
							yLabel = "°F";
						}
						else
						{
							yLabel = "°C";
						}
					}
				}
				else
				{
					yLabel = "°C";
				}
			}
			// ICP in different unit
			if(param.ReadTrendValue(trendId, "name", "") == "ICP")
			{
				// ICP is recognised by the trend name rather than by ylabel. The registry unit
				// string is shown as written, and any value other than "mmHg" turns on the ICP
				// conversion.
				yLabel = "mmHg";
				using RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Zalrevel Medical\\SimMan\\GUI\\setup");
				if(key != null)
				{
					string s = (string)key.GetValue("ICPUnit");
					if(s != null)
					{
						yLabel = s;
					}				
				}
				icpInCmH2O = (yLabel != "mmHg");
			}

			// The title is passed through Translator.compressString; with an empty unit, only that
			// result is returned.
			string s1 = Translator.compressString(graphPane.Title);
			if(yLabel.Length == 0)
				return s1;
			// else
			return string.Format("{0} ({1})", s1, yLabel);
		}

		/// <summary>
		/// Parses the limits and increment with "." as the separator; a parse error throws to the
		/// caller's try block.
		/// </summary>
		private void SetMinMaxAndInc(string min, string max, string inc)
		{
			NumberFormatInfo numFormat = new NumberFormatInfo();
			numFormat.NumberDecimalSeparator = ".";

			relativeMin = Convert.ToDouble(min, numFormat);
			relativeMax = Convert.ToDouble(max, numFormat);
			if(pressureInkPa)
			{
				// Example: relmin -100 and relmax 100 become -13.3 and 13.3 kPa, with an increment
				// of 0.1.
				relativeMin = relativeMin * 0.133;
				relativeMax = relativeMax * 0.133;
				incrementY = 0.1M;
				return;
			}
			if(tempInFahrenheit)
			{
				incrementY = 0.2M;
				// Editor mode only scales by 9/5, while viewer mode also adds 32. Example: 10
				// becomes 18 in the editor and 50 in the viewer.
				if(editorMode)
				{
					relativeMin = relativeMin * 9.0 / 5.0;
					relativeMax = relativeMax * 9.0 / 5.0;
				}
				else
				{
					relativeMin = relativeMin * 9.0 / 5.0 + 32.0;
					relativeMax = relativeMax * 9.0 / 5.0 + 32.0;
				}
				return;
			}
			if(icpInCmH2O)
			{
				incrementY = Convert.ToDecimal(inc, numFormat);
				// The ICP limits are converted to cmH2O like the values, while the configured
				// increment is kept.
				relativeMin *= icpScale_cmH2O_to_mmHg;
				relativeMax *= icpScale_cmH2O_to_mmHg;
				return;
			}
			// The plain case, reached only when no unit flag is set.
			incrementY = Convert.ToDecimal(inc, numFormat);
		}

		public decimal IncrementY
		{
			get { return incrementY;}
			set { this.incrementY = value;}
		}

		public bool EditEach
		{
			get { return editEach;}
			set { editEach = value;}
		}

		/// <summary>
		/// The setter only stores the flag; values and limits already converted stay as they are.
		/// </summary>
		public bool PressureInkPa
		{
			get { return pressureInkPa; }
			set { pressureInkPa = value; }
		}

		public bool TempInFahrenheit
		{
			get { return tempInFahrenheit; }
			set { tempInFahrenheit = value; }
		}

		/// <summary>
		/// Keeps the pane the same size as the control, so mouse transforms and drawing match the
		/// visible area.
		/// </summary>
		private void ChangeSize(object sender, System.EventArgs e)
		{
			graphPane.PaneRect = new RectangleF(0, 0, this.Size.Width, this.Size.Height);
			this.Invalidate();
		}

		// Zoom "in"
		public void ZoomIn(double yVal)
		{
			// The cap matches CanZoomIn; at step 4 the call changes nothing.
			if(zoomStep == 4)
				return;

			zoomStep+=1;
			double step = 0.5;

			// Halves the current range and centres it on yVal, shifting the window to stay inside
			// the relative bounds. Example: bounds and axis both -100..100 with yVal 80 give a
			// range of 100; 80+50 exceeds 100, so the window becomes 0..100.
			double range = (graphPane.YAxis.Max - graphPane.YAxis.Min) * step;
			double max, min;
			if(yVal + range*0.5 > relativeMax)
			{
				max = relativeMax;
				min = relativeMax - range;
			}
			else if(yVal - range*0.5 < relativeMin)
			{
				min = relativeMin;
				max = relativeMin + range;
			}
			else
			{
				max = yVal + range*0.5;
				min = yVal - range*0.5;
			}
			
			graphPane.YAxis.Step = graphPane.YAxis.CalcStepSize(max - min, Def.Ax.TargetSteps);
			graphPane.YAxis.Max = max;
			graphPane.YAxis.Min = min;
			
			graphPane.AxisChange();
		}

		// Zoom "out"
		public void ZoomOut(double yVal)
		{
			// The floor matches CanZoomOut.
			if(zoomStep == 1)
				return;

			zoomStep-=1;
			double range = 2.0;
			double relRange = relativeMax - relativeMin;
			// Doubles the range but never beyond the full relative span, then shifts it like
			// ZoomIn. Example: axis 0..100, bounds -100..100 and yVal 50 give 200, so the window
			// becomes -100..100.
			double yRange = (graphPane.YAxis.Max - graphPane.YAxis.Min) * range;
			if(yRange > relRange)
				yRange = relRange;

			double max, min;
			if(yVal + yRange*0.5 > relativeMax)
			{
				max = relativeMax;
				min = relativeMax - yRange;
			}
			else if(yVal - yRange*0.5 < relativeMin)
			{
				min = relativeMin;
				max = relativeMin + yRange;
			}
			else
			{
				max = yVal + yRange*0.5;
				min = yVal - yRange*0.5;
			}

			graphPane.YAxis.Step = graphPane.YAxis.CalcStepSize(max - min, Def.Ax.TargetSteps);
			graphPane.YAxis.Max = max;
			graphPane.YAxis.Min = min;

			graphPane.AxisChange();
		}


		/// <summary>
		/// Each curve starts with two points at x=0 and x=10 and Y 0. The settings of curve i are
		/// read under the curve id "i". If an exception occurs, the curves already added are kept
		/// and the rest are skipped.
		/// </summary>
		private void InitCurves(string trendId, int numCurves)
		{
			NumberFormatInfo numFormat = new NumberFormatInfo();
			numFormat.NumberDecimalSeparator = ".";

			// One Symbol instance is assigned to every editor curve, so all curves share the look
			// of the selected point.
			Symbol symbolSelected = new Symbol();
			try
			{// Setting the parameters for the symbol and color of the selected point in curves
				string selectedType = param.ReadTrendValue(trendId, "symbolselected", "Square");
				symbolSelected.Type = (SymbolType)Enum.Parse(typeof(SymbolType), selectedType);
				symbolSelected.Color = StringToColor(param.ReadTrendValue(trendId, "symbolselectedcolor", "Red"));								
				string p = param.ReadTrendValue(trendId, "symbolselectedpenwidth", "7.0");
				symbolSelected.PenWidth = Convert.ToSingle(p, numFormat);
				symbolSelected.Size = Convert.ToInt32(param.ReadTrendValue(trendId, "symbolselectedsize", "15"));
				symbolSelected.IsFilled = Convert.ToBoolean(param.ReadTrendValue(trendId, "symbolselectedfilled", "false"));
						
						
				Double[] X = { 0, 10 };
				Double[] Y = { 0, 0 };

				string id = "";		
				for(int i = 0; i < numCurves; i++)
				{
					id = Convert.ToString(i);
					string name = param.ReadCurveValue(trendId, id, "name", "Unknown curve");				
					Color color = StringToColor(param.ReadCurveValue(trendId, id, "color", "Lime"));			
					string _type = param.ReadCurveValue(trendId, id, "symbol", "Square");

					SymbolType type = (SymbolType)Enum.Parse(typeof(SymbolType), _type);
					CurveItem curve;
					if(editorMode)
					{
						curve = GraphPane.AddCurve(name, X, Y, color, type);

						Color symbolColor = StringToColor(param.ReadCurveValue(trendId, id, "symbolcolor", "White"));				
						curve.Symbol.Color = symbolColor;
						curve.Symbol.Size = Convert.ToInt32(param.ReadCurveValue(trendId, id, "symbolsize", "50"));						
						string sPenWidth = param.ReadCurveValue(trendId, id, "symbolpenwidth", "5.0");
						curve.Symbol.PenWidth = Convert.ToSingle(sPenWidth, numFormat);
						curve.Symbol.IsFilled = Convert.ToBoolean(param.ReadCurveValue(trendId, id, "symbolfilled", "false"));
						curve.SymbolSelected = symbolSelected;
					}
					else
					{
						// In viewer mode the symbol size is set to 0, so no point markers are
						// drawn.
						curve = GraphPane.AddCurve(name, X, Y, color);
						curve.Symbol.Size = 0;
					}
					curve.SaveName = param.ReadCurveValue(trendId, id, "savename","");
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(" " + translate.trendControlErrorReadingXMLFileText+" \""+ trendId + "\". Stacktrace: " + ex.StackTrace );
			}
		}

		/// <summary>
		/// Accepts the colour names that the Color type converter knows, such as "Lime"; unknown
		/// names throw into the callers' try blocks.
		/// </summary>
		private Color StringToColor(string s)
		{
			return (Color)TypeDescriptor.GetConverter(typeof(Color)).ConvertFromString(s);
		}

		private string DoubleXArrayToString(double[] array)
		{
			string result = "";
			// Local settings does not work when c# encodes the xml file, so lets do it manually
			NumberFormatInfo numFormat = new NumberFormatInfo();
			numFormat.NumberDecimalSeparator = ".";
			numFormat.NumberDecimalDigits = 3;
			// A single group size of 0 turns off thousands grouping; with "N" and 3 decimals,
			// 1234.5 is written as "1234.500;", and every value, including the last, is followed
			// by ";".
			numFormat.NumberGroupSizes = new int[1];

			for(int i = 0; i < array.Length; i++)
			{
				result += String.Format(numFormat , "{0:N}", array[i]);
				result += ";";
			}
			return result;
		}

		/// <summary>
		/// Reverses the display conversion before writing. kPa values are divided by 0.133 (5.32
		/// becomes 40.000), ICP values are divided by the ICP factor, and Fahrenheit values are
		/// multiplied by 5/9.
		/// </summary>
		private string DoubleYArrayToString(double[] array)
		{
			string result = "";
			// Local settings does not work when c# encodes the xml file, so lets do it manually
			NumberFormatInfo numFormat = new NumberFormatInfo();
			numFormat.NumberDecimalSeparator = ".";
			numFormat.NumberDecimalDigits = 3;
			numFormat.NumberGroupSizes = new int[1];

			double value;
			if(tempInFahrenheit)
			{
				for(int i = 0; i < array.Length; i++)
				{
					value = array[i] * 5.0/9.0;
					result += String.Format(numFormat , "{0:N}", value);
					result += ";";
				}
			}
			else if(pressureInkPa)
			{
				for(int i = 0; i < array.Length; i++)
				{
					value = array[i] / 0.133;
					result += String.Format(numFormat , "{0:N}", value);
					result += ";";
				}
			}
			else if(icpInCmH2O)
			{
				for(int i = 0; i < array.Length; i++)
				{
					value = array[i] / icpScale_cmH2O_to_mmHg;
					result += String.Format(numFormat , "{0:N}", value);
					result += ";";
				}
			}
			else
			{
				for(int i = 0; i < array.Length; i++)
				{
					result += String.Format(numFormat , "{0:N}", array[i]);
					result += ";";
				}
			}
			return result;
		}

		/// <summary>
		/// For each curve it writes the save name, the X list, the Y list, then absmax and absmin
		/// if configured. It writes an "EditBothCurves" block after the curve whose save name is
		/// BPSys. When there is more than one curve, a closing "EditEach" block follows. Each item
		/// goes on its own line.
		/// </summary>
		public string Save()
		{
			string map = "";
			
			foreach(CurveItem curve in this.GraphPane.CurveList)
			{
				string n = curve.SaveName;
				map += curve.SaveName;
				map += System.Environment.NewLine;

				map += DoubleXArrayToString(curve.X);
				map += System.Environment.NewLine;
				map += DoubleYArrayToString(curve.Y);
				map += System.Environment.NewLine;

				// These fields belong to the control, so every curve gets the same absolute lines.
				if(absoluteMax != "-1")
				{
					map += absoluteMax;
					map += System.Environment.NewLine;
				}
				if(absoluteMin != "-1")
				{
					map += absoluteMin;
					map += System.Environment.NewLine;
				}

                if (n.Equals("BPSys"))
				{
					map += "EditBothCurves";
					map += System.Environment.NewLine;
					if(this.editEach)
					{
						map += "true";
						map += System.Environment.NewLine;
					}
					else
					{
						map += "false";
						map += System.Environment.NewLine;
					}
				}
			}
			// The flag is written only when there are several curves to edit together or
			// separately.
			if(this.graphPane.CurveList.Count > 1)
			{
				map += "EditEach";
				map += System.Environment.NewLine;
				if(this.editEach)
				{
					map += "true";
					map += System.Environment.NewLine;
				}
				else
				{
					map += "false";
					map += System.Environment.NewLine;
				}
			}
			return map;
		}
		/// <summary>
		/// Tells the owner that nothing is selected, then removes index 1 until only the two end
		/// points remain. When three points remain, the last point first takes Y[0]. Example: Y
		/// {2,5,8,8} becomes {2,8,8}, then {2,8,2}, then {2,2}.
		/// </summary>
		public void DeleteAllPoints(Object sender, System.EventArgs e)
		{
			PointSelected(this, null);
			foreach (CurveItem curve in graphPane.CurveList)
			{
				while(curve.Y.Length > 2)
				{
					if(1 == curve.Y.Length-2) // Setter siste poeng i y dimensjonen til nest siste, for å holde titalligheter i x koordiantene på sorteres.
						curve.Y[curve.Y.Length-1] = curve.Y[curve.Y.Length-3];

					curve.DeletePoint(1);				

					this.Invalidate();
				}
			}

		}
		private void MyMouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			double x, y, z;
			// Converts the pixel position to data coordinates; x below XAxis.Min means the click
			// landed in the Y-axis area left of the plot.
			graphPane.ReverseTransform(new PointF(e.X, e.Y), out x, out y, out z);

			// handle zoom and return
			if(x < graphPane.XAxis.Min)
			{
				// The left button zooms in and the right button zooms out, centred on the clicked
				// y. Afterwards the selection is reported again so the owner's editing boxes stay
				// in step.
				if(e.Button == MouseButtons.Left)
				{
					ZoomIn(y);
				}
				else if(e.Button == MouseButtons.Right)
				{
					ZoomOut(y);
				}

				if (selectedCurve != null)
				{
					if (selectedCurve.Selected)
					{
						PointSelected(this, selectedCurve);
					}
					else
					{
						PointSelected(this, null);
					}
				}
				else
				{
					PointSelected(this, null);
				}
				return;
			}

			// if selected track lineCursor
			if(!editorMode)
			{
				// In viewer mode only a click within CursorCaptureGrace of the line cursor starts
				// a drag; any other click is ignored.
				if(x < graphPane.CursorPos + Def.Pane.CursorCaptureGrace && x > graphPane.CursorPos - Def.Pane.CursorCaptureGrace)
				{
					this.draggingLineCursor = true;
					this.cursorPosBeforeDrag = graphPane.CursorPos;
					graphPane.JumpCursorPos = x;
					graphPane.IsShowJumpCursor = true;
					((TrendViewer)(object)owner).setJumpCursorPosition(graphPane.CursorPos);
					((TrendViewer)(object)owner).jumpCursorEnable(true);
				}
				return;
			}

			// other than handling zoom, editorMode is true if none of the above if-statements are entered
			if(graphPane.FindNearestPoint(new PointF(e.X, e.Y), out selectedCurve, out selectedIndex))
			{
				// Only interior points can be selected with the left button; the first and last
				// points stay fixed.
				if(selectedIndex > 0 && selectedIndex < selectedCurve.X.Length-1 && e.Button == MouseButtons.Left)
				{
					selectedCurve.SelectedIndex = selectedIndex;
					selectedCurve.Selected = true;
					selectOK = true;
					Cursor.Current = Cursors.Hand;
					if(PointSelected != null)
					{
						PointSelected(this, selectedCurve);	//send signal to owner that a point has been selected
					}
				}
			}
			else
			{
				// A click on the curve line between points inserts a point there, on the nearest
				// curve or on all curves depending on editEach.
				PointF newPoint = new PointF(0, 0);
				if(graphPane.FindNearestCurvePoint(new PointF(e.X, e.Y), out selectedCurve, out newPoint))
				{	
					if(editEach)
					{
						selectedCurve.AddPoint(newPoint);
					}
					else
					{
						foreach(CurveItem curve in graphPane.CurveList)
							curve.AddPoint(newPoint);
					}
					this.Invalidate();
					// The handler runs again so FindNearestPoint now finds the new point and
					// selects it for dragging.
					MyMouseDown(sender, e);	//get fresh selectedCurve & -Index
				}
				else
				{
					PointSelected(this, null);
				}
			}
		}

		/// <summary>
		/// Ends any point drag. In viewer mode it also asks the owner to jump by the distance
		/// between the release x and the line cursor.
		/// </summary>
		private void MyMouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			selectOK = false;
			if(!editorMode && draggingLineCursor)
			{
				this.draggingLineCursor = false;
				double x, y, z;
				graphPane.ReverseTransform(new PointF(e.X, e.Y), out x, out y, out z);
				((TrendViewer)(object)owner).makeJump(x - graphPane.CursorPos);
			}			
		}

		private void MyMouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			double x, y, z;
			// The mouseOnPoint, mouseOnYaxis and mouseOnCurve tests in the next steps use values
			// set by the previous move event; they are refreshed further down.
			graphPane.ReverseTransform(new PointF(e.X, e.Y), out x, out y, out z);

			// if no point selected remove context menu
			if(!mouseOnPoint)
				ContextMenu = null;

			// shows zoom instructions if mouse is in yAxis
			if (mouseOnYaxis)
			{
				trendToolTip.Active = true;
				trendToolTip.SetToolTip(this, translate.trendControlClickToZoomInText + System.Environment.NewLine + translate.trendControlRightClickToZoomOutText);
			}
			else
			{
				trendToolTip.Active = false;
				// shows point editing mous cursor if mouse hits curve
				if(mouseOnCurve && !mouseOnPoint)
				{
					Cursor.Current = Cursors.Cross;
				}
				if(mouseOnPoint)
				{
					Cursor.Current = Cursors.Hand;
					ContextMenu = pointMenu;
				}
			}

			// check if we are editing
			if (editorMode)
			{
				CurveItem curveItem;
				int index;
				if (graphPane.FindNearestPoint(new PointF(e.X, e.Y), out curveItem, out index))
				{
					if (index > 0 && index < curveItem.X.Length - 1)
						{
							this.mouseOnPoint = true;
						}
				}
				else
				{
					this.mouseOnPoint = false;
					PointF newPoint = new PointF(0, 0);
					if(graphPane.FindNearestCurvePoint(new PointF(e.X, e.Y), out curveItem, out newPoint))
					{
						Cursor.Current = Cursors.Cross;
						this.mouseOnCurve = true;
					}
					else
					{
						this.mouseOnCurve = false;
					}
				}
			}
			
			else if (!editorMode)
			{
				// Shows the split cursor while dragging the line cursor or while hovering within
				// grace of it.
				if(draggingLineCursor || (x < graphPane.CursorPos + Def.Pane.CursorCaptureGrace && x > graphPane.CursorPos - Def.Pane.CursorCaptureGrace))
				{
					Cursor.Current = Cursors.VSplit;
				}
			}

			// shows zoom cursor if mouse is in yAxis
			if(x < graphPane.XAxis.Min && !selectOK)
			{
				// Skipped while a point is being dragged, so passing over the axis does not end
				// the drag.
				mouseOnYaxis = true;
				Cursor.Current = magnifyerCursor;
				return;
			}
			mouseOnYaxis = false;



			// check if we are editing
			if ((selectOK))
			{
				// Check for the Y axis max and min dies not work when viewing the trends
				if(x >= selectedCurve.X[selectedIndex-1] && x <= selectedCurve.X[selectedIndex+1] && y >= graphPane.YAxis.Min && y <= graphPane.YAxis.Max)
				{
								// Reached only when the pointer is between the X values of the
								// neighbouring points and inside the visible Y range, so a drag
								// cannot reorder points; outside that area the point stays put.
								// When editEach is false, the same index moves to (x, y) in every
								// curve.
								if(!editEach)
								{
									TrendChange(x, y);
									for(int j = 0; j < this.GraphPane.CurveList.Count; j++)
									{
										this.GraphPane.CurveList[j].X[selectedIndex] = x;
										this.GraphPane.CurveList[j].Y[selectedIndex] = y;
										if(selectedIndex == (selectedCurve.X.Length - 2)) // Setter siste poeng i y dimensjonen til nest siste, for å holde titalligheter i x koordiantene på sorteres.
											this.GraphPane.CurveList[j].Y[selectedIndex+1] = y;
										this.Invalidate();
									}								
								}
								else
								{
									selectedCurve.X[selectedIndex] = x;
									selectedCurve.Y[selectedIndex] = y;
									TrendChange(x, y);
									if(selectedIndex == (selectedCurve.X.Length - 2)) // Setter siste poeng i y dimensjonen til nest siste, for å holde titalligheter i x koordiantene på sorteres.
										selectedCurve.Y[selectedIndex+1] = y;	
									this.Invalidate();
								}
				}
			}
			else if(draggingLineCursor)
			{
				// Leaving the plot area cancels the drag, tells the owner to hide the jump cursor
				// and restores the cursor position saved at MouseDown.
				if(x > graphPane.XAxis.Max || x < graphPane.XAxis.Min || y > graphPane.YAxis.Max || y < graphPane.YAxis.Min)
				{
					draggingLineCursor = false;
					((TrendViewer)(object)owner).jumpCursorEnable(false);
					graphPane.CursorPos = this.cursorPosBeforeDrag;
				}
				else
				{
					graphPane.JumpCursorPos = x;
					this.Invalidate();
					((TrendViewer)(object)owner).setJumpCursorPosition(x);
				}
			}
		}

		/// <summary>
		/// set correct time but outside visible range
		/// this ensures that editability is available no matter what timescale is set for -
		/// the main viewer. Editability is only present for data within the visible range.
		/// </summary>
		/// <param name="minutes"></param>
		public void SetTimeRange(int minutes)
		{
			// From the end of each curve, finds the run of points past maxTime, stopping at index
			// 1. It deletes the second-last point until only the last point of that run remains,
			// then moves that point to maxTime with the Y of its new neighbour. Example: X
			// {0,2,5,8,10} with maxTime 6 becomes {0,2,5,6}.
			double maxTime = graphPane.XAxis.Min + Convert.ToDouble(minutes); // Assumes min at 0
			foreach (CurveItem curve in this.GraphPane.CurveList)
			{
				int j = curve.X.Length-1;
				for (int i = j; i >= 1; i--)
				{
					if(curve.X[i] > maxTime)
						j = i;
					else
						break;
				}

				while(j < curve.X.Length-1)
				{
					// Moves the selection back one point when its point is about to be deleted.
					if((object)selectedCurve == (object)curve && curve.SelectedIndex == curve.X.Length-2)							
					{
						curve.SelectedIndex--;
						selectedIndex--;
					}
					// delete second last point since last point will be replaced by -
					// last one in this way we keep our method for number of points
					curve.DeletePoint(curve.X.Length-2);

				}
				// correct the time and value of the last point
				curve.X[curve.X.Length-1] = maxTime;
				curve.Y[curve.Y.Length-1] = curve.Y[curve.Y.Length-2];
			}
			graphPane.XAxis.Max = maxTime;
			this.GraphPane.AxisChange();
		}

		/// <summary>
		/// Changes only the visible time window; no points are removed.
		/// </summary>
		public void SetViewTimeRange(int start, int end)
		{
			graphPane.XAxis.Min = Convert.ToDouble(start);
			graphPane.XAxis.Max = Convert.ToDouble(end);
			this.GraphPane.AxisChange();
			this.Invalidate();
		}

		/// <summary>
		/// Sets only the visible Y axis; the zoom bounds in relativeMin and relativeMax are
		/// unchanged.
		/// </summary>
		public void SetValueRange(double yMin, double yMax)
		{
			graphPane.YAxis.Min = yMin;
			graphPane.YAxis.Max = yMax;
			this.GraphPane.AxisChange();
			this.Invalidate();
		}

		public int NCurves
		{
			get
			{
				return graphPane.CurveList.Count;
			}
		}

		/// <summary>
		/// Ignored while the user drags the line cursor, so updates from the owner do not override
		/// the drag.
		/// </summary>
		public void SetJumpCursorPos(double pos)
		{
			if(!draggingLineCursor)
			{
				graphPane.JumpCursorPos = pos;
				this.Invalidate();
			}
		}

		public void SetJumCursorEnabled(bool enabled)
		{
			graphPane.IsShowJumpCursor = enabled;
			this.Invalidate();
		}


		public int ZoomStep
		{
			get {return zoomStep;}
		}

		/// <summary>
		/// Matches the limits of 4 and 1 checked in ZoomIn and ZoomOut.
		/// </summary>
		public bool CanZoomIn
		{
			get {return zoomStep < 4;}
		}

		public bool CanZoomOut
		{
			get {return zoomStep > 1;}
		}

		public string ID
		{
			get
			{
				return this.strID;
			}
		}
		/// <summary>
		/// Painting, the mouse handlers and Save all use whichever pane is set here.
		/// </summary>
		public GraphPane GraphPane
		{
			get
			{
				return graphPane;
			}
			set
			{
				graphPane = value;
			}
		}
		/// <summary>
		/// A value of "-1" makes Save leave the line out.
		/// </summary>
		public string AbsMax
		{
			get
			{
				return absoluteMax;
			}
			set
			{
				absoluteMax = value;
			}
		}
		public string AbsMin
		{
			get
			{
				return absoluteMin;
			}
			set
			{
				absoluteMin = value;
			}
		}
		/// <summary>
		/// A new value takes effect only at the next ZoomIn or ZoomOut.
		/// </summary>
		public double RelMax
		{
			get {return relativeMax; }
			set {relativeMax = value;}
		}
		public double RelMin
		{
			get {return relativeMin; }
			set {relativeMin = value;}
		}
	}
}
