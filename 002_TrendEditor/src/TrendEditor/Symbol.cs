using System.Drawing;

namespace TrendEditor
{
    /// <summary>
    /// The marker shapes a curve point can have; the trend parameter file names them.
    /// </summary>
    public enum SymbolType
    {
        Square
    }

    /// <summary>
    /// The marker drawn on a curve point.
    /// </summary>
    public class Symbol
    {
        private SymbolType type;
        private Color color;
        private float penWidth;
        private int size;
        private bool isFilled;
        private bool isVisible;

        public Symbol()
        {
            type = SymbolType.Square;
            color = Color.Red;
            penWidth = 1.0F;
            size = 7;
            isFilled = false;
            isVisible = true;
        }

        public Symbol(Symbol rhs)
        {
            type = rhs.Type;
            color = rhs.Color;
            penWidth = rhs.PenWidth;
            size = rhs.Size;
            isFilled = rhs.IsFilled;
            isVisible = rhs.IsVisible;
        }

        public SymbolType Type
        {
            get { return type; }
            set { type = value; }
        }

        public Color Color
        {
            get { return color; }
            set { color = value; }
        }

        public float PenWidth
        {
            get { return penWidth; }
            set { penWidth = value; }
        }

        public int Size
        {
            get { return size; }
            set { size = value; }
        }

        public bool IsFilled
        {
            get { return isFilled; }
            set { isFilled = value; }
        }

        public bool IsVisible
        {
            get { return isVisible; }
            set { isVisible = value; }
        }

        /// <summary>
        /// Draws the symbol centred on (x, y). Size and pen width are multiplied by scaleFactor;
        /// a size of 0 draws nothing.
        /// </summary>
        public void Draw(Graphics g, float x, float y, double scaleFactor)
        {
            float half = (float)(size * scaleFactor / 2.0);
            if (!isVisible || half <= 0)
                return;

            PointF[] outline = new PointF[] { new PointF(x - half, y - half), new PointF(x + half, y - half), new PointF(x + half, y + half), new PointF(x - half, y + half) };

            using (Pen pen = new Pen(color, (float)(penWidth * scaleFactor)))
            using (Brush brush = new SolidBrush(color))
            {
                if (isFilled)
                    g.FillPolygon(brush, outline);
                g.DrawPolygon(pen, outline);
            }
        }
    }
}
