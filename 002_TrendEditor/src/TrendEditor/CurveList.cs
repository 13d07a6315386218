/*
 * Keeps the graph's curves in an ordered collection, computes shared axis ranges across them and
 * draws them. GetRange fills each curve's missing arrays and merges each curve's extents into the
 * X, Y and Y2 ranges by its axis flag. It also records the largest point count that MaxPts
 * reports.
 */
using System;
using System.Collections;
using System.Drawing;

namespace TrendEditor
{
    public class CurveList : System.Collections.CollectionBase, System.ICloneable
    {
        #region Private fields
        private int maxPts;
        #endregion

        #region Public access methods
        public int MaxPts
        {
            get { return maxPts; }
        }

        public int NumBars
        {
            get
            {
                int retVal = 0;

                foreach (CurveItem curve in this)
                    if (curve.IsBar) retVal++;

                return retVal;
            }
        }
        #endregion

        #region Constructors
        public CurveList()
        {
            maxPts = 1;
        }

        /// <summary>
        /// Deep copy: each curve is duplicated through the CurveItem copy constructor.
        /// </summary>
        public CurveList(CurveList rhs)
        {
            maxPts = rhs.maxPts;

            foreach (CurveItem curve in rhs)
                Add(new CurveItem(curve));
        }
        #endregion

        #region ICloneable Members
        public object Clone()
        {
            return new CurveList(this);
        }


        #endregion

        #region Indexing method
        public CurveItem this[int index]
        {
            get { return (CurveItem)List[index]; }
            set { List[index] = (CurveItem)value; }
        }
        #endregion

        #region Add and Remove methods
        public void Add(CurveItem curve)
        {
            List.Add(curve);
        }

        public void Remove(int index)
        {
            List.RemoveAt(index);
        }
        #endregion

        #region Misc methods
        public void GetRange(out double xMinVal, out double xMaxVal,
                    out double yMinVal, out double yMaxVal,
                    out double y2MinVal, out double y2MaxVal,
                    bool bIgnoreInitial, GraphPane pane)
        {
            const double bigVal = 1.0E20;
            xMinVal = yMinVal = y2MinVal = bigVal;
            xMaxVal = yMaxVal = y2MaxVal = -bigVal;

            double tmpMinX = bigVal, tmpMaxX = -bigVal, tmpMinY = bigVal, tmpMaxY = -bigVal;

            // maxPts restarts at 1 on every call, so it never drops below 1, even when all curves
            // are empty.
            maxPts = 1;

            // Each curve's GetRange resets the temporaries, so they hold that curve's extents
            // only. A curve with no valid points returns ±1.0E20, which never wins against the
            // running values.
            foreach (CurveItem curve in this)
            {
                curve.DataCheck(pane);

                curve.GetRange(ref tmpMinX, ref tmpMaxX, ref tmpMinY, ref tmpMaxY, bIgnoreInitial);
                if (curve.NPts > maxPts)
                    maxPts = curve.NPts;
                if (curve.IsY2Axis)
                {
                    if (tmpMinY < y2MinVal) y2MinVal = tmpMinY;
                    if (tmpMaxY > y2MaxVal) y2MaxVal = tmpMaxY;
                }
                else
                {
                    if (tmpMinY < yMinVal) yMinVal = tmpMinY;
                    if (tmpMaxY > yMaxVal) yMaxVal = tmpMaxY;
                }
                if (tmpMinX < xMinVal) xMinVal = tmpMinX;
                if (tmpMaxX > xMaxVal) xMaxVal = tmpMaxX;

            }

            // An axis that received no data gets the range 0 to 1 instead of the sentinels.
            if (xMinVal >= bigVal || xMaxVal <= -bigVal)
            {
                xMinVal = 0.0; xMaxVal = 1.0;
            }
            if (yMinVal >= bigVal || yMaxVal <= -bigVal)
            {
                yMinVal = 0.0; yMaxVal = 1.0;
            }
            if (y2MinVal >= bigVal || y2MaxVal <= -bigVal)
            {
                y2MinVal = 0.0; y2MaxVal = 1.0;
            }

        }

        /// <summary>
        /// Returns true as soon as any curve has at least one point, and false for an empty list.
        /// </summary>
        public bool HasData()
        {
            foreach (CurveItem curve in this)
            {
                if (curve.NPts <= 0) continue;
                return true;
            }
            return false;
        }

        public void Draw(Graphics g, GraphPane pane, double scaleFactor)
        {
            int pos = 0;

            // Walks from the last curve to the first, so the first curve in the list is painted
            // last and appears on top.
            for (int i = Count - 1; i >= 0; i--)
                this[i].Draw(g, pane, pos, scaleFactor);
        }
        #endregion
    }
}
