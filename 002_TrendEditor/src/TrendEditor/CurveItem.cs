/*
 * Holds one editable curve as parallel X and Y arrays, plots it onto a GraphPane and edits its
 * points. Drawing maps each point through the pane's X axis and either its Y or Y2 axis and skips
 * points marked with Double.MaxValue. The line pass runs before the symbol pass, so symbols sit on
 * top. Insertions and deletions rebuild both arrays one element longer or shorter, keeping them
 * the same length. DataCheck fills a missing array before GetRange scans for extents, and NPts
 * bounds every drawing and ranging loop to the shorter array.
 */
using System;
using System.Drawing;


using UnifiedTools;

namespace TrendEditor
{
    public class CurveItem : System.ICloneable
    {
        #region private fields
        private Symbol symbol;
        private Symbol symbolSelected;
        /// <summary>
        /// Index of the point drawn with SymbolSelected while selected is true; the main
        /// constructor sets -1, which matches no point.
        /// </summary>
        private int selectedIndex;
        private bool selected;
        private Line line;
        private string label;
        private string saveName;
        /// <summary>
        /// When true, Y values are mapped through the pane's Y2Axis instead of YAxis, both when
        /// drawing and for the axis default in DataCheck.
        /// </summary>
        private bool isY2Axis;
        private bool isBar;
        #endregion

        #region public fields
        /// <summary>
        /// AddPoint and DeletePoint replace these arrays with new ones, so a reference held to an
        /// old array no longer follows the curve.
        /// </summary>
        public double[] X;
        public double[] Y;
        #endregion

        #region Constructors
        public CurveItem(string label, double[] x, double[] y)
        {
            line = new Line();
            symbol = new Symbol();
            symbolSelected = new Symbol();

            selectedIndex = -1;

            this.label = label;
            isY2Axis = false;
            isBar = false;
            // The arrays are cloned so later changes to the caller's arrays do not alter this
            // curve; a null argument stays null until DataCheck fills it.
            if (x != null)
                X = (double[])x.Clone();
            if (y != null)
                Y = (double[])y.Clone();
        }

        public CurveItem(CurveItem rhs)
        {
            symbol = new Symbol(rhs.Symbol);
            symbolSelected = new Symbol(rhs.SymbolSelected);
            line = new Line(rhs.Line);

            label = rhs.Label;
            isY2Axis = rhs.IsY2Axis;
            isBar = rhs.IsBar;

            int count = rhs.X.Length;
            X = new double[count];
            Y = new double[count];

            for (int i = 0; i < count; i++)
            {
                X[i] = rhs.X[i];
                Y[i] = rhs.Y[i];
            }
        }
        #endregion

        #region ICloneable Members
        public object Clone()
        {
            return new CurveItem(this);
        }
        #endregion

        #region AccessMethods
        public Symbol Symbol
        {
            get { return symbol; }
            set { this.symbol = value; }
        }

        public Symbol SymbolSelected
        {
            get { return symbolSelected; }
            set { this.symbolSelected = value; }
        }

        public int SelectedIndex
        {
            get { return selectedIndex; }
            set { selectedIndex = value; }
        }


        public string SaveName
        {
            get { return saveName; }
            set { this.saveName = value; }
        }

        public bool Selected
        {
            get { return selected; }
            set { selected = value; }
        }

        public Line Line
        {
            get { return line; }
        }

        public string Label
        {
            get { return label; }
            set { label = value; }
        }

        public bool IsY2Axis
        {
            get { return isY2Axis; }
            set { isY2Axis = value; }
        }

        public bool IsBar
        {
            get { return isBar; }
            set { isBar = value; }
        }
        #endregion

        #region Misc methods
        /// <summary>
        /// Usable points are the shorter array's length, or 0 when either array is null: X of 5 and
        /// Y of 4 gives 4.
        /// </summary>
        public int NPts
        {
            get
            {
                if (X == null || Y == null)
                    return 0;

                if (X.Length >= Y.Length)
                    return Y.Length;

                return X.Length;
            }
        }


        public void Draw(Graphics g, GraphPane pane, int pos, double scaleFactor)
        {
            if (this.Line.IsVisible)
                DrawCurve(g, pane);
            if (this.Symbol.IsVisible)
                DrawSymbols(g, pane, scaleFactor);
        }

        /// <summary>
        /// Connects consecutive valid points in pixel space. A point is skipped, and the line
        /// broken there, when either coordinate equals Double.MaxValue or its pixel position lies
        /// outside ±100000. lastBad makes the next valid point start a new run instead of joining
        /// back across the gap.
        /// </summary>
        protected void DrawCurve(Graphics g, GraphPane pane)
        {
            float tmpX, tmpY;
            float lastX = 0, lastY = 0;
            bool lastBad = true;

            for (int i = 0; i < NPts; i++)
            {
                if (X[i] == Double.MaxValue || Y[i] == Double.MaxValue)
                {
                    lastBad = true;
                    continue;
                }

                tmpX = pane.XAxis.Transform(X[i]);
                if (isY2Axis)
                    tmpY = pane.Y2Axis.Transform(Y[i]);
                else tmpY = pane.YAxis.Transform(Y[i]);

                if (tmpX < -100000 || tmpX > 100000 || tmpY < -100000 || tmpY > 100000)
                {
                    lastBad = true;
                    continue;
                }

                if (!lastBad)
                {
                    // Step styles draw two axis-parallel segments. From (10,50) to (20,30),
                    // ForwardStep goes (10,50)-(20,50)-(20,30) and RearwardStep goes
                    // (10,50)-(10,30)-(20,30).
                    if (this.Line.StepType == StepType.ForwardStep)
                    {
                        this.Line.Draw(g, lastX, lastY, tmpX, lastY);
                        this.Line.Draw(g, tmpX, lastY, tmpX, tmpY);
                    }
                    else if (this.Line.StepType == StepType.RearwardStep)
                    {
                        this.Line.Draw(g, lastX, lastY, lastX, tmpY);
                        this.Line.Draw(g, lastX, tmpY, tmpX, tmpY);
                    }
                    else
                        this.Line.Draw(g, lastX, lastY, tmpX, tmpY);
                }

                lastBad = false;
                lastX = tmpX;
                lastY = tmpY;
            }
        }

        /// <summary>
        /// Symbols are drawn from index 1 to NPts-2, so the first and last points get none. The
        /// point at selectedIndex uses SymbolSelected only while selected is true; every other
        /// valid point uses Symbol.
        /// </summary>
        public void DrawSymbols(Graphics g, GraphPane pane, double scaleFactor)
        {
            float tmpX, tmpY;

            for (int i = 1; i < NPts - 1; i++)
            {
                if (i != selectedIndex ||
                    (i == selectedIndex && !selected))
                {

                    if (X[i] == Double.MaxValue || Y[i] == Double.MaxValue)
                        continue;

                    tmpX = pane.XAxis.Transform(X[i]);

                    if (isY2Axis)
                        tmpY = pane.Y2Axis.Transform(Y[i]);
                    else tmpY = pane.YAxis.Transform(Y[i]);

                    this.Symbol.Draw(g, tmpX, tmpY, scaleFactor);
                }
                else if (i == selectedIndex && selected)
                {
                    if (X[i] == Double.MaxValue || Y[i] == Double.MaxValue)
                        continue;

                    tmpX = pane.XAxis.Transform(X[i]);

                    if (isY2Axis)
                        tmpY = pane.Y2Axis.Transform(Y[i]);
                    else tmpY = pane.YAxis.Transform(Y[i]);

                    SymbolSelected.Draw(g, tmpX, tmpY, scaleFactor);
                }
            }
        }

        /// <summary>
        /// Inserts so X stays ascending, assuming it already is. The scan stops at the first X not
        /// below the new value, so the point goes before existing equal X values: with X {1,2,2,3}
        /// and x=2 it lands at index 1. X must not be null and Y must be at least as long as X.
        /// </summary>
        public void AddPoint(PointF newPoint)
        {
            double tmpX = Convert.ToDouble(newPoint.X);
            double tmpY = Convert.ToDouble(newPoint.Y);

            int i = 0;
            while (i < X.Length && X[i] < tmpX)
            {
                i++;
            }

            double[] tmpArrX = new double[X.Length + 1];
            double[] tmpArrY = new double[X.Length + 1];

            for (int j = 0; j <= X.Length; j++)
            {
                if (j < i)
                {
                    tmpArrX[j] = X[j];
                    tmpArrY[j] = Y[j];
                }
                if (j == i)
                {
                    tmpArrX[j] = tmpX;
                    tmpArrY[j] = tmpY;
                }
                if (j > i)
                {
                    tmpArrX[j] = X[j - 1];
                    tmpArrY[j] = Y[j - 1];
                }
            }

            X = tmpArrX;
            Y = tmpArrY;
        }

        /// <summary>
        /// Same insertion as the PointF overload, but the scan uses &lt;=, so the new point goes
        /// after equal X values: with X {1,2,2,3} and x=2 it lands at index 3.
        /// </summary>
        public void AddPoint(double x, double y)
        {
            int i = 0;
            while (i < X.Length && X[i] <= x)
            {
                i++;
            }

            double[] tmpArrX = new double[X.Length + 1];
            double[] tmpArrY = new double[X.Length + 1];

            for (int j = 0; j <= X.Length; j++)
            {
                if (j < i)
                {
                    tmpArrX[j] = X[j];
                    tmpArrY[j] = Y[j];
                }
                if (j == i)
                {
                    tmpArrX[j] = x;
                    tmpArrY[j] = y;
                }
                if (j > i)
                {
                    tmpArrX[j] = X[j - 1];
                    tmpArrY[j] = Y[j - 1];
                }
            }

            X = tmpArrX;
            Y = tmpArrY;
        }

        /// <summary>
        /// Entries before index are copied and later ones shift down by one. X {1,2,3} with index 1
        /// gives {1,3}; an index at or past the last position drops the last point.
        /// </summary>
        public void DeletePoint(int index)
        {
            double[] tmpArrX = new double[X.Length - 1];
            double[] tmpArrY = new double[X.Length - 1];

            for (int i = 0; i < tmpArrX.Length; i++)
            {
                if (i < index)
                {
                    tmpArrX[i] = X[i];
                    tmpArrY[i] = Y[i];
                }
                if (i >= index)
                {
                    tmpArrX[i] = X[i + 1];
                    tmpArrY[i] = Y[i + 1];
                }
            }

            X = tmpArrX;
            Y = tmpArrY;
        }

        /// <summary>
        /// Resets the ref arguments to ±1.0E20, so the caller's earlier values are discarded.
        /// Points with either coordinate at Double.MaxValue are skipped, and if none qualify the
        /// sentinels come back unchanged.
        /// </summary>
        public void GetRange(ref double xMin, ref double xMax, ref double yMin, ref double yMax, bool ignoreInitial)
        {
            xMin = yMin = 1.0E20;
            xMax = yMax = -1.0E20;

            for (int i = 0; i < NPts; i++)
            {
                // With ignoreInitial, leading points are skipped until the first Y that is neither
                // 0 nor MaxValue; that point and all after it count, later zeros included. Y
                // {0,0,5,0} gives yMin 0 and yMax 5 from indexes 2 and 3.
                if (ignoreInitial && Y[i] != 0 && Y[i] != Double.MaxValue)
                    ignoreInitial = false;

                if (!ignoreInitial && X[i] != Double.MaxValue && Y[i] != Double.MaxValue)
                {
                    if (X[i] < xMin) xMin = X[i];
                    if (X[i] > xMax) xMax = X[i];
                    if (Y[i] < yMin) yMin = Y[i];
                    if (Y[i] > yMax) yMax = Y[i];
                }
            }
        }

        /// <summary>
        /// A missing array is numbered 1..n to match the other's length. Only when both are null is
        /// the axis default used, and because X is filled first, Y then normally takes X's length.
        /// </summary>
        public void DataCheck(GraphPane pane)
        {
            if (X == null)
            {
                if (Y != null)
                    X = MakeDefaultArray(Y.Length);
                else
                    X = pane.XAxis.MakeDefaultArray();

            }

            if (Y == null)
            {
                if (X != null)
                    Y = MakeDefaultArray(X.Length);
                else if (isY2Axis)
                    Y = pane.Y2Axis.MakeDefaultArray();
                else
                    Y = pane.YAxis.MakeDefaultArray();
            }
        }

        private double[] MakeDefaultArray(int length)
        {
            // Length 3 gives {1, 2, 3}; length 0 gives an empty array.
            double[] tmpDefault = new double[length];
            for (int i = 0; i < length; i++)
                tmpDefault[i] = (double)(i + 1);

            return tmpDefault;
        }
        #endregion
    }
}
