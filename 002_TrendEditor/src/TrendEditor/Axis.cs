using System;
using System.Drawing;
using System.Globalization;

namespace TrendEditor
{
    /// <summary>
    /// One axis of a GraphPane: its value range, step, grid and labels, and the mapping between
    /// its values and pixels. The pane sets the pixel span in its layout.
    /// </summary>
    public class Axis
    {
        private bool isVertical;
        private double min, max, step;
        private bool stepAuto;
        private string title;
        private FontSpec titleFontSpec;
        private FontSpec scaleFontSpec;
        private bool isShowGrid;
        private Color gridColor;
        private bool isVisible;
        private bool isShowLabels;
        private string longestYLabel;

        // Pixel span: the pixel of Min and the pixel of Max.
        private float minPix, maxPix;

        public Axis(string title, bool isVertical)
        {
            this.title = title;
            this.isVertical = isVertical;
            min = 0.0;
            max = 1.0;
            step = 0.1;
            stepAuto = true;
            titleFontSpec = new FontSpec("Arial", 9.0F, Color.Black);
            scaleFontSpec = new FontSpec("Arial", 8.0F, Color.Black);
            isShowGrid = false;
            gridColor = Color.Gray;
            isVisible = true;
            isShowLabels = true;
            longestYLabel = "";
        }

        public Axis(Axis rhs)
        {
            isVertical = rhs.isVertical;
            min = rhs.min;
            max = rhs.max;
            step = rhs.step;
            stepAuto = rhs.stepAuto;
            title = rhs.title;
            titleFontSpec = new FontSpec(rhs.titleFontSpec);
            scaleFontSpec = new FontSpec(rhs.scaleFontSpec);
            isShowGrid = rhs.isShowGrid;
            gridColor = rhs.gridColor;
            isVisible = rhs.isVisible;
            isShowLabels = rhs.isShowLabels;
            longestYLabel = rhs.longestYLabel;
            minPix = rhs.minPix;
            maxPix = rhs.maxPix;
        }

        public double Min
        {
            get { return min; }
            set { min = value; }
        }

        public double Max
        {
            get { return max; }
            set { max = value; }
        }

        public double Step
        {
            get { return step; }
            set { step = value; }
        }

        /// <summary>
        /// When true, AxisChange picks the step from the range.
        /// </summary>
        public bool StepAuto
        {
            get { return stepAuto; }
            set { stepAuto = value; }
        }

        public string Title
        {
            get { return title; }
            set { title = value; }
        }

        public FontSpec TitleFontSpec
        {
            get { return titleFontSpec; }
        }

        public bool IsShowGrid
        {
            get { return isShowGrid; }
            set { isShowGrid = value; }
        }

        public Color GridColor
        {
            get { return gridColor; }
            set { gridColor = value; }
        }

        public bool IsVisible
        {
            get { return isVisible; }
            set { isVisible = value; }
        }

        public bool IsShowLabels
        {
            get { return isShowLabels; }
            set { isShowLabels = value; }
        }

        /// <summary>
        /// A label that the axis reserves room for, so that panes stacked above each other get
        /// the same plot width whatever their own labels are.
        /// </summary>
        public string LongestYLabel
        {
            get { return longestYLabel; }
            set { longestYLabel = value; }
        }

        /// <summary>
        /// A step of 1, 2 or 5 times a power of ten that splits range into about targetSteps
        /// steps: a range of 100 with 7 target steps gives 20.
        /// </summary>
        public double CalcStepSize(double range, double targetSteps)
        {
            double tempStep = range / targetSteps;
            if (tempStep <= 0 || double.IsNaN(tempStep) || double.IsInfinity(tempStep))
                return 1.0;

            double mag = Math.Pow(10.0, Math.Floor(Math.Log10(tempStep)));
            double norm = tempStep / mag;

            if (norm > 5.0)
                norm = 10.0;
            else if (norm > 2.0)
                norm = 5.0;
            else if (norm > 1.0)
                norm = 2.0;
            else
                norm = 1.0;

            return norm * mag;
        }

        /// <summary>
        /// The values from Min to Max in steps of Step, as default data for a curve.
        /// </summary>
        public double[] MakeDefaultArray()
        {
            int count = (step > 0 && max > min) ? (int)Math.Floor((max - min) / step + 1e-9) + 1 : 1;
            double[] values = new double[count];
            for (int i = 0; i < count; i++)
                values[i] = min + i * step;
            return values;
        }

        internal void SetPixelSpan(float minPix, float maxPix)
        {
            this.minPix = minPix;
            this.maxPix = maxPix;
        }

        /// <summary>
        /// The pixel of a value: the left-to-right position on a horizontal axis, the
        /// bottom-to-top position on a vertical one.
        /// </summary>
        public float Transform(double value)
        {
            if (max == min)
                return minPix;
            return (float)(minPix + (value - min) / (max - min) * (maxPix - minPix));
        }

        /// <summary>
        /// The value of a pixel; the inverse of Transform.
        /// </summary>
        public double ReverseTransform(float pixel)
        {
            if (maxPix == minPix)
                return min;
            return min + (pixel - minPix) / (double)(maxPix - minPix) * (max - min);
        }

        internal string FormatLabel(double value)
        {
            return value.ToString("0.###", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// The values of the major tics, from the first multiple of Step at or above Min up to Max.
        /// </summary>
        internal double[] TicValues()
        {
            if (step <= 0 || max <= min || (max - min) / step > 1000)
                return new double[0];
            double first = Math.Ceiling(min / step - 1e-9) * step;
            int count = (int)Math.Floor((max - first) / step + 1e-9) + 1;
            double[] values = new double[Math.Max(count, 0)];
            for (int i = 0; i < values.Length; i++)
                values[i] = first + i * step;
            return values;
        }

        /// <summary>
        /// The room the labels and title need beside the plot area: their width for a vertical
        /// axis, their height for a horizontal one.
        /// </summary>
        internal float MeasureSpace(Graphics g)
        {
            if (!isVisible)
                return 0;
            float space = 4;
            if (isShowLabels)
            {
                if (isVertical)
                {
                    float widest = scaleFontSpec.Measure(g, longestYLabel).Width;
                    foreach (double value in TicValues())
                        widest = Math.Max(widest, scaleFontSpec.Measure(g, FormatLabel(value)).Width);
                    space += widest;
                }
                else
                    space += scaleFontSpec.Measure(g, "0").Height;
            }
            if (!string.IsNullOrEmpty(title))
                space += titleFontSpec.Measure(g, title).Height;
            return space;
        }

        /// <summary>
        /// Draws the grid inside the plot area and the tics, labels and title beside it. A
        /// vertical axis's title is centred on the pane's height, which is more than the plot's.
        /// </summary>
        internal void Draw(Graphics g, RectangleF axisRect, RectangleF paneRect, Color frameColor)
        {
            if (!isVisible)
                return;
            using (Pen gridPen = new Pen(gridColor))
            using (Pen ticPen = new Pen(frameColor))
            {
                gridPen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                foreach (double value in TicValues())
                {
                    float pix = Transform(value);
                    if (isVertical)
                    {
                        if (isShowGrid)
                            g.DrawLine(gridPen, axisRect.Left, pix, axisRect.Right, pix);
                        g.DrawLine(ticPen, axisRect.Left - 4, pix, axisRect.Left, pix);
                        if (isShowLabels)
                            scaleFontSpec.Draw(g, FormatLabel(value), axisRect.Left - 5, pix, StringAlignment.Far, StringAlignment.Center);
                    }
                    else
                    {
                        if (isShowGrid)
                            g.DrawLine(gridPen, pix, axisRect.Top, pix, axisRect.Bottom);
                        g.DrawLine(ticPen, pix, axisRect.Bottom, pix, axisRect.Bottom + 4);
                        if (isShowLabels)
                            scaleFontSpec.Draw(g, FormatLabel(value), pix, axisRect.Bottom + 4, StringAlignment.Center, StringAlignment.Near);
                    }
                }
            }

            if (string.IsNullOrEmpty(title))
                return;
            if (isVertical)
            {
                float x = axisRect.Left - MeasureSpace(g) + titleFontSpec.Measure(g, title).Height / 2;
                float y = paneRect.Top + paneRect.Height / 2;
                // The transform is put back by hand: libgdiplus's Save and Restore leave the clip
                // rotated, and the page's VisibleClipBounds with it.
                using (System.Drawing.Drawing2D.Matrix saved = g.Transform)
                {
                    g.TranslateTransform(x, y);
                    g.RotateTransform(-90);
                    titleFontSpec.Draw(g, title, 0, 0, StringAlignment.Center, StringAlignment.Center);
                    g.Transform = saved;
                }
            }
            else
            {
                titleFontSpec.Draw(g, title, axisRect.Left + axisRect.Width / 2, axisRect.Bottom + MeasureSpace(g), StringAlignment.Center, StringAlignment.Far);
            }
        }
    }
}
