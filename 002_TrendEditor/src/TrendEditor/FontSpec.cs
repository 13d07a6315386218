using System.Drawing;

namespace TrendEditor
{
    /// <summary>
    /// The font and colour of a chart text.
    /// </summary>
    public class FontSpec
    {
        private string family;
        private float size;
        private Color fontColor;

        public FontSpec(string family, float size, Color fontColor)
        {
            this.family = family;
            this.size = size;
            this.fontColor = fontColor;
        }

        public FontSpec(FontSpec rhs) : this(rhs.family, rhs.size, rhs.fontColor)
        {
        }

        public Color FontColor
        {
            get { return fontColor; }
            set { fontColor = value; }
        }

        public Font GetFont()
        {
            return new Font(family, size);
        }

        /// <summary>
        /// Draws text with its reference point at (x, y), aligned as given.
        /// </summary>
        public void Draw(Graphics g, string text, float x, float y, StringAlignment hAlign, StringAlignment vAlign)
        {
            using (Font font = GetFont())
            using (Brush brush = new SolidBrush(fontColor))
            using (StringFormat format = new StringFormat())
            {
                format.Alignment = hAlign;
                format.LineAlignment = vAlign;
                g.DrawString(text, font, brush, x, y, format);
            }
        }

        public SizeF Measure(Graphics g, string text)
        {
            using (Font font = GetFont())
            {
                return g.MeasureString(text, font);
            }
        }
    }
}
