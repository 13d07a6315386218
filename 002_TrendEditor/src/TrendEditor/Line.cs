using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace TrendEditor
{
    /// <summary>
    /// Class that holds all the settings of a line.
    /// </summary>
    public class Line : ICloneable
    {
        private float width;
        private Color color;
        private DashStyle style;
        private bool isVisible;
        private StepType stepType;

        /// <summary>
        /// Default constructor of Line class.
        /// </summary>
        public Line()
        {
            width = Def.Lin.Width;
            style = Def.Lin.Style;
            isVisible = Def.Lin.IsVisible;
            color = Def.Lin.Color;
            stepType = Def.Lin.StepType;
        }

        /// <summary>
        /// Copy constructor Line class.
        /// </summary>
        /// <param name="rhs">Object To Copy.</param>
        public Line(Line rhs)
        {
            // Every field is a value type, so the copy shares no state with rhs, and later edits
            // to either line do not affect the other.
            width = rhs.Width;
            style = rhs.Style;
            isVisible = rhs.IsVisible;
            color = rhs.Color;
            stepType = rhs.StepType;
        }
        /// <summary>
        /// Clone method.
        /// </summary>
        /// <returns>Copy of Object.</returns>
        public object Clone()
        {
            return new Line(this);
        }

        /// <summary>
        /// Gets or sets the Color property.
        /// </summary>
        public Color Color
        {
            get { return color; }
            set { color = value; }
        }

        /// <summary>
        /// Gets or sets the Style property.
        /// </summary>
        public DashStyle Style
        {
            get { return style; }
            set { style = value; }
        }

        /// <summary>
        /// Gets or sets the Width property.
        /// </summary>
        public float Width
        {
            get { return width; }
            set { width = value; }
        }
        /// <summary>
        /// Gets or sets the IsVisible property.
        /// </summary>
        public bool IsVisible
        {
            get { return isVisible; }
            set { isVisible = value; }
        }
        /// <summary>
        /// Gets or sets the StepType property.
        /// </summary>
        public StepType StepType
        {
            get { return stepType; }
            set { stepType = value; }
        }
        /// <summary>
        /// Method which draws a line from coordinate (x1,y1) to (x2,y2);
        /// </summary>
        /// <param name="g">Reference to Graphics object drawn on.</param>
        /// <param name="x1">X coordinate start.</param>
        /// <param name="y1">Y coordinate start.</param>
        /// <param name="x2">X coordinate end.</param>
        /// <param name="y2">y corrdinate end.</param>
        public void Draw(Graphics g, float x1, float y1, float x2, float y2)
        {
            if (isVisible)
            {
                using Pen p = new Pen(color, width);
                p.DashStyle = Style;
                g.DrawLine(p, x1, y1, x2, y2);
            }
        }
        /// <summary>
        /// Method which draws a line from coordinate (x1,y1) to (x2,y2);
        /// </summary>
        /// <param name="g">Reference to Graphics object drawn on.</param>
        /// <param name="x">X coordinates.</param>
        /// <param name="y">Y coordinate.</param>        
        public void DrawMany(Graphics g, float[] x, float[] y)
        {
            if (isVisible)
            {
                using Pen p = new Pen(color, width);
                p.DashStyle = Style;
                // Draws one segment per pair of neighbouring points, so 4 points give 3 segments.
                // Empty or single-point arrays draw nothing, and y must be at least as long as x.
                int n = x.Length - 1;
                int k = 0;
                for (int i = 0; i < n; ++i)
                {
                    // k is always i + 1, the far end of the current segment.
                    k++;
                    // A coordinate equal to float.MaxValue marks a missing point. Any segment
                    // touching one is skipped, leaving a gap in the curve.
                    if (x[i] != float.MaxValue && x[k] != float.MaxValue &&
                        y[i] != float.MaxValue && y[k] != float.MaxValue)
                    {
                        // Any other StepType value draws nothing for the segment.
                        if (this.StepType == StepType.NonStep)
                            g.DrawLine(p, x[i], y[i], x[k], y[k]);
                        else if (this.StepType == StepType.ForwardStep)
                        {
                            // Holds the old value until the next x: (0,10) to (5,20) draws
                            // (0,10)-(5,10), then (5,10)-(5,20).
                            g.DrawLine(p, x[i], y[i], x[k], y[i]);
                            g.DrawLine(p, x[k], y[i], x[k], y[k]);
                        }
                        else if (this.StepType == StepType.RearwardStep)
                        {
                            // Jumps to the new value at the old x: (0,10) to (5,20) draws
                            // (0,10)-(0,20), then (0,20)-(5,20).
                            g.DrawLine(p, x[i], y[i], x[i], y[k]);
                            g.DrawLine(p, x[i], y[k], x[k], y[k]);

                        }
                    }
                }
            }
        }
    }
        
}
