using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace TrendEditor
{
    /// <summary>
    /// A chart: a pane with a plot area, its X, Y and Y2 axes, the curves, and the time cursor
    /// and jump cursor of the viewer. It maps between pixels and values both ways.
    /// </summary>
    public class GraphPane
    {
        /// <summary>
        /// How close, in pixels, the mouse must be to a point or a curve to hit it.
        /// </summary>
        private const float hitRadius = 6.0F;

        /// <summary>
        /// Symbol sizes and pen widths in the trend parameter file are in fifths of a pixel.
        /// </summary>
        private const double symbolScale = 0.2;

        private RectangleF paneRect;
        private RectangleF axisRect;
        private string title;
        private bool isShowTitle;
        private FontSpec titleFontSpec;
        private Axis xAxis, yAxis, y2Axis;
        private CurveList curveList;
        private Color axisBackColor, axisFrameColor, paneBackColor;
        private double cursorPos, jumpCursorPos;
        private bool isShowJumpCursor;

        public GraphPane(RectangleF paneRect, string title, string xTitle, string yTitle)
        {
            this.paneRect = paneRect;
            this.title = title;
            isShowTitle = true;
            titleFontSpec = new FontSpec("Arial", 10.0F, Color.Black);
            xAxis = new Axis(xTitle, false);
            yAxis = new Axis(yTitle, true);
            y2Axis = new Axis("", true);
            y2Axis.IsVisible = false;
            curveList = new CurveList();
            axisBackColor = Color.White;
            axisFrameColor = Color.Black;
            paneBackColor = Color.White;
            cursorPos = 0.0;
            jumpCursorPos = 0.0;
            isShowJumpCursor = false;
            Layout(null);
        }

        public GraphPane(GraphPane rhs)
        {
            paneRect = rhs.paneRect;
            axisRect = rhs.axisRect;
            title = rhs.title;
            isShowTitle = rhs.isShowTitle;
            titleFontSpec = new FontSpec(rhs.titleFontSpec);
            xAxis = new Axis(rhs.xAxis);
            yAxis = new Axis(rhs.yAxis);
            y2Axis = new Axis(rhs.y2Axis);
            curveList = new CurveList(rhs.curveList);
            axisBackColor = rhs.axisBackColor;
            axisFrameColor = rhs.axisFrameColor;
            paneBackColor = rhs.paneBackColor;
            cursorPos = rhs.cursorPos;
            jumpCursorPos = rhs.jumpCursorPos;
            isShowJumpCursor = rhs.isShowJumpCursor;
        }

        #region Properties
        public CurveList CurveList
        {
            get { return curveList; }
        }

        public Axis XAxis
        {
            get { return xAxis; }
        }

        public Axis YAxis
        {
            get { return yAxis; }
        }

        public Axis Y2Axis
        {
            get { return y2Axis; }
        }

        public string Title
        {
            get { return title; }
            set { title = value; }
        }

        public bool IsShowTitle
        {
            get { return isShowTitle; }
            set { isShowTitle = value; }
        }

        public Color AxisBackColor
        {
            get { return axisBackColor; }
            set { axisBackColor = value; }
        }

        public Color AxisFrameColor
        {
            get { return axisFrameColor; }
            set { axisFrameColor = value; }
        }

        public Color PaneBackColor
        {
            get { return paneBackColor; }
            set { paneBackColor = value; }
        }

        /// <summary>
        /// The whole pane; setting it lays the plot area out anew.
        /// </summary>
        public RectangleF PaneRect
        {
            get { return paneRect; }
            set
            {
                paneRect = value;
                Layout(null);
            }
        }

        /// <summary>
        /// The time cursor, in X axis units.
        /// </summary>
        public double CursorPos
        {
            get { return cursorPos; }
            set { cursorPos = value; }
        }

        public double JumpCursorPos
        {
            get { return jumpCursorPos; }
            set { jumpCursorPos = value; }
        }

        public bool IsShowJumpCursor
        {
            get { return isShowJumpCursor; }
            set { isShowJumpCursor = value; }
        }
        #endregion

        #region Curves
        public CurveItem AddCurve(string label, double[] x, double[] y, Color color)
        {
            CurveItem curve = new CurveItem(label, x, y);
            curve.Line.Color = color;
            curve.Symbol.Color = color;
            curveList.Add(curve);
            return curve;
        }

        public CurveItem AddCurve(string label, double[] x, double[] y, Color color, SymbolType symbolType)
        {
            CurveItem curve = AddCurve(label, x, y, color);
            curve.Symbol.Type = symbolType;
            return curve;
        }
        #endregion

        #region Layout and scale
        /// <summary>
        /// Picks the step of each axis whose StepAuto is set, then lays the plot area out anew.
        /// Call it after a change of range.
        /// </summary>
        public void AxisChange()
        {
            foreach (Axis axis in new Axis[] { xAxis, yAxis, y2Axis })
            {
                if (axis.StepAuto)
                    axis.Step = axis.CalcStepSize(axis.Max - axis.Min, Def.Ax.TargetSteps);
            }
            Layout(null);
        }

        /// <summary>
        /// Sets the plot area inside the pane, leaving room for the title and the axes' labels,
        /// and gives each axis its pixel span. With no Graphics at hand one is made to measure
        /// the texts.
        /// </summary>
        private void Layout(Graphics g)
        {
            if (g == null)
            {
                using (Bitmap bitmap = new Bitmap(1, 1))
                using (Graphics measure = Graphics.FromImage(bitmap))
                    Layout(measure);
                return;
            }

            float top = paneRect.Top + 5;
            if (isShowTitle && !string.IsNullOrEmpty(title))
                top += titleFontSpec.Measure(g, title).Height;
            float left = paneRect.Left + 5 + yAxis.MeasureSpace(g);
            float right = paneRect.Right - 10 - y2Axis.MeasureSpace(g);
            float bottom = paneRect.Bottom - 5 - xAxis.MeasureSpace(g);

            axisRect = new RectangleF(left, top, Math.Max(right - left, 1), Math.Max(bottom - top, 1));
            xAxis.SetPixelSpan(axisRect.Left, axisRect.Right);
            yAxis.SetPixelSpan(axisRect.Bottom, axisRect.Top);
            y2Axis.SetPixelSpan(axisRect.Bottom, axisRect.Top);
        }

        /// <summary>
        /// The values of a pixel on the X, Y and Y2 axes.
        /// </summary>
        public void ReverseTransform(PointF pt, out double x, out double y, out double y2)
        {
            x = xAxis.ReverseTransform(pt.X);
            y = yAxis.ReverseTransform(pt.Y);
            y2 = y2Axis.ReverseTransform(pt.Y);
        }

        private Axis ValueAxis(CurveItem curve)
        {
            return curve.IsY2Axis ? y2Axis : yAxis;
        }
        #endregion

        #region Hit tests
        /// <summary>
        /// Finds the curve point nearest the mouse within a few pixels. Curve 0 is drawn on top,
        /// so it wins a tie.
        /// </summary>
        public bool FindNearestPoint(PointF mousePt, out CurveItem nearestCurve, out int nearestIndex)
        {
            nearestCurve = null;
            nearestIndex = -1;
            double best = hitRadius * hitRadius;

            foreach (CurveItem curve in curveList)
            {
                Axis axis = ValueAxis(curve);
                for (int i = 0; i < curve.NPts; i++)
                {
                    if (curve.X[i] == Double.MaxValue || curve.Y[i] == Double.MaxValue)
                        continue;
                    double dx = xAxis.Transform(curve.X[i]) - mousePt.X;
                    double dy = axis.Transform(curve.Y[i]) - mousePt.Y;
                    double dist = dx * dx + dy * dy;
                    if (dist <= best && (nearestCurve == null || dist < best))
                    {
                        best = dist;
                        nearestCurve = curve;
                        nearestIndex = i;
                    }
                }
            }
            return nearestCurve != null;
        }

        /// <summary>
        /// Finds the curve whose line passes within a few pixels of the mouse, and the point on
        /// that line under the mouse, in axis values.
        /// </summary>
        public bool FindNearestCurvePoint(PointF mousePt, out CurveItem nearestCurve, out PointF nearestPoint)
        {
            nearestCurve = null;
            nearestPoint = new PointF(0, 0);
            double best = hitRadius;

            foreach (CurveItem curve in curveList)
            {
                Axis axis = ValueAxis(curve);
                for (int i = 0; i < curve.NPts - 1; i++)
                {
                    if (curve.X[i] == Double.MaxValue || curve.Y[i] == Double.MaxValue ||
                        curve.X[i + 1] == Double.MaxValue || curve.Y[i + 1] == Double.MaxValue)
                        continue;
                    PointF a = new PointF(xAxis.Transform(curve.X[i]), axis.Transform(curve.Y[i]));
                    PointF b = new PointF(xAxis.Transform(curve.X[i + 1]), axis.Transform(curve.Y[i + 1]));

                    // The point of the segment nearest the mouse, as a fraction t of the way a to b.
                    double lx = b.X - a.X, ly = b.Y - a.Y;
                    double len2 = lx * lx + ly * ly;
                    double t = len2 == 0 ? 0 : ((mousePt.X - a.X) * lx + (mousePt.Y - a.Y) * ly) / len2;
                    t = Math.Max(0, Math.Min(1, t));
                    double px = a.X + t * lx, py = a.Y + t * ly;
                    double dist = Math.Sqrt((px - mousePt.X) * (px - mousePt.X) + (py - mousePt.Y) * (py - mousePt.Y));
                    if (dist < best)
                    {
                        best = dist;
                        nearestCurve = curve;
                        nearestPoint = new PointF((float)xAxis.ReverseTransform((float)px), (float)axis.ReverseTransform((float)py));
                    }
                }
            }
            return nearestCurve != null;
        }
        #endregion

        #region Drawing
        public void Draw(Graphics g)
        {
            Layout(g);

            using (Brush paneBrush = new SolidBrush(paneBackColor))
                g.FillRectangle(paneBrush, paneRect);
            if (isShowTitle && !string.IsNullOrEmpty(title))
                titleFontSpec.Draw(g, title, paneRect.Left + paneRect.Width / 2, paneRect.Top + 5, StringAlignment.Center, StringAlignment.Near);

            using (Brush axisBrush = new SolidBrush(axisBackColor))
                g.FillRectangle(axisBrush, axisRect);

            xAxis.Draw(g, axisRect, paneRect, axisFrameColor);
            yAxis.Draw(g, axisRect, paneRect, axisFrameColor);
            y2Axis.Draw(g, axisRect, paneRect, axisFrameColor);

            Region clip = g.Clip;
            g.SetClip(axisRect);
            curveList.Draw(g, this, symbolScale);
            DrawCursor(g, cursorPos, Color.Yellow, DashStyle.Solid);
            if (isShowJumpCursor)
                DrawCursor(g, jumpCursorPos, Color.Orange, DashStyle.Dash);
            g.Clip = clip;

            using (Pen framePen = new Pen(axisFrameColor))
                g.DrawRectangle(framePen, axisRect.X, axisRect.Y, axisRect.Width, axisRect.Height);
        }

        /// <summary>
        /// A vertical line at a time inside the X range; one at or before its start is not drawn.
        /// </summary>
        private void DrawCursor(Graphics g, double pos, Color color, DashStyle style)
        {
            if (pos <= xAxis.Min || pos > xAxis.Max)
                return;
            float x = xAxis.Transform(pos);
            using (Pen pen = new Pen(color, 2.0F))
            {
                pen.DashStyle = style;
                g.DrawLine(pen, x, axisRect.Top, x, axisRect.Bottom);
            }
        }

        /// <summary>
        /// Draws the pane into the rectangle (x, y, w, h) of a printer page. In black and white,
        /// every curve and symbol is drawn black.
        /// </summary>
        public void DrawToPrint(Graphics g, int x, int y, int w, int h, bool printInColor)
        {
            paneRect = new RectangleF(x, y, w, h);
            if (!printInColor)
            {
                foreach (CurveItem curve in curveList)
                {
                    curve.Line.Color = Color.Black;
                    curve.Symbol.Color = Color.Black;
                    curve.SymbolSelected.Color = Color.Black;
                }
            }
            Draw(g);
        }
        #endregion
    }
}
