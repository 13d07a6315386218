using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace TrendEditor
{
    /// <summary>
    /// Curve Data Structure
    /// </summary>
    public struct trendCurveDataType
    {
        #region Data Members

        /// <summary>
        /// Unique Trend ID
        /// </summary>
        public int trendId;
        /// <summary>
        /// Unique Curve ID
        /// </summary>
        public int curveId;
        /// <summary>
        /// X-coordinate array
        /// </summary>
        public int[] xVal;
        /// <summary>
        /// Y-coordinate array
        /// </summary>
        public int[] yVal;

        #endregion

        #region Constructors

        /// <summary>
        /// Create a curve based on the specified arguments
        /// </summary>
        /// <param name="_trendId">Unique Trend ID</param>
        /// <param name="_curveId">Unique Curve ID</param>
        /// <param name="_xVal">Arrary of X-coordinates</param>
        /// <param name="_yval">Arrary of Y-coordinates</param>
        public trendCurveDataType(int _trendId, int _curveId,
                                int[] _xVal, int[] _yval)
        {
            trendId = _trendId;
            curveId = _curveId;
            xVal = _xVal;
            yVal = _yval;
        }

        #endregion

        #region Public Interface

        /// <summary>
        /// Returns amount of points in the curve
        /// </summary>
        /// <returns>Number of points in the curve</returns>
        public int getNumPoints()
        {
            return xVal.Length;
        }

        public int[] getFutureIndexess(int currentPos, bool normalizing, int normalizingStartPos, int normalizingTime)
        {
            int[] indexes;
            // While normalization time counts as an integral number of seconds
            // and indexes are counted in number of minutes since start of the trend,
            // the time left is calculated in relation to the index in the call below.
            // This is the most convenient amount for calculating the value of the normalizing
            // curve at the current position.
            if (normalizing == true)
            {
                indexes = new int[1];
                // Returns a single offset that is normalizingTime minus the elapsed time, scaled
                // by 1000/60. With normalizingTime 120, currentPos 70 and normalizingStartPos 10,
                // this gives (120-60)*1000/60 = 1000.
                indexes[0] = (normalizingTime - (currentPos - normalizingStartPos)) * 1000 / 60; //positions that we need to look into, future
            }
            else
            {
                indexes = new int[xVal.Length];
                for (int i = 0; i < xVal.Length; i++)
                {
                    // Each offset is the curve's x minus currentPos scaled by 1000/60, so
                    // calcValue(indexes[i], currentPos, false, ...) lands back on xVal[i]. Integer
                    // division here can truncate the result.
                    indexes[i] = xVal[i] - currentPos * 1000 / 60;
                }
            }
            return indexes;
        }

        public double calcValue(int futureIndex, int currentPos, bool normalizing, int normalizingStartPos, int normalizeTime)
        {
            // This reverses the scaling in getFutureIndexess. With futureIndex 0 and currentPos
            // 60, the index is 1000.
            int indexToCalculate = futureIndex + (currentPos * 1000 / 60);
            double value = 0;
            int i;

            if (normalizing == true)
            {
                // We assume that all drug infusion curves are normalized starting from zero canvas position.
                // Here, "Normalizing" means that there's no more infusion, and the drug concentration is
                // dropping at a given rate. A rapid normalizing rate  after an infusion results in
                // a sharp decrease in drug concentration in the patient's circulation. 
                // "Non-normalizing" means that the drug is still being infused and the concentratio is increasing.
                // Therefore a plot tracking the drug concentration can have "normalizing"/decreasing or
                // "non-normalizing"/increasing periods.
                double infusionValueAtNormalizingMoment = calcValue(0, normalizingStartPos, false, normalizingStartPos, normalizeTime);

                // Converts back to position units, rounding to the nearest value. For example,
                // 1008 becomes (60480+500)/1000 = 60.
                int indexToCalculateInMin = (indexToCalculate * 60 + 500) / 1000;

                // Once the full normalizeTime has passed, the value stays at zero. A normalizeTime
                // of 0 always reaches this branch, so the division below is never by zero.
                if (indexToCalculateInMin - normalizingStartPos >= normalizeTime)
                    value = 0;
                else
                {
                    // This is a linear drop to zero across normalizeTime. With a start value of
                    // 4.0, normalizeTime 120, and 30 positions elapsed, the value is 4.0 -
                    // 4.0*30/120 = 3.0.
                    value = infusionValueAtNormalizingMoment - (infusionValueAtNormalizingMoment * (indexToCalculateInMin - normalizingStartPos)) / normalizeTime;
                }
            }
            else
            {
                // xVal is expected in ascending order. The first segment that contains the index
                // wins, so a point shared by two segments takes the earlier one.
                for (i = 0; i < (xVal.Length - 1); i++)
                {
                    if ((indexToCalculate >= xVal[i]) && (indexToCalculate <= xVal[i + 1]))
                    {

                        // If two xVal entries are equal, DX is zero and the division by double
                        // gives Infinity or NaN rather than throwing.
                        int DX = xVal[i + 1] - xVal[i];
                        int DY = yVal[i + 1] - yVal[i];


                        // With points (0,2000) and (1000,4000) and index 500, the value is 3000,
                        // then divided by 1000 it becomes 3.0.
                        value = yVal[i] + ((double)DY * ((double)indexToCalculate - xVal[i])) / DX;
                        value /= 1000;
                        return value;
                    }
                }
                // An index outside every segment, whether before the first x or after the last,
                // takes the last y value. An empty curve throws here.
                value = yVal[yVal.Length - 1] / 1000.0;
            }
            return value;
        }
        #endregion
    }

    /// <summary>
    /// Trend Data Structure
    /// </summary>
    struct TrendDataType
    {
        #region Data Members

        /// <summary>
        /// Trend Name
        /// </summary>
        public string name;
        /// <summary>
        /// Unique Trend ID
        /// </summary>
        public int uniqueId;
        /// <summary>
        /// Normalization Flag
        /// </summary>
        public bool normalizing;
        /// <summary>
        /// Normalization Time
        /// </summary>
        public int normalizeTime;
        /// <summary>
        /// Normalization Start Time
        /// </summary>
        public int normalizingStartPos;
        /// <summary>
        /// Current Time
        /// </summary>
        public int currentPos;
        /// <summary>
        /// List of curves in current trend
        /// </summary>
        public ArrayList curves;

        #endregion

        #region Constructors

        /// <summary>
        /// Initialize a trend data structure
        /// </summary>
        /// <param name="_name">Trend Name</param>
        /// <param name="_uniqueId">Unique Trend ID</param>
        /// <param name="_normalizing">Normalization Flag</param>
        /// <param name="_normalizeTime">Normalization Time</param>
        /// <param name="_normalizingStartPos">Normalization Start Time</param>
        /// <param name="_currentPos">Current Time</param>
        public TrendDataType(string _name, int _uniqueId, bool _normalizing,
                int _normalizeTime, int _normalizingStartPos, int _currentPos)
        {
            name = _name;
            uniqueId = _uniqueId;
            normalizing = _normalizing;
            normalizeTime = _normalizeTime;
            normalizingStartPos = _normalizingStartPos;
            currentPos = _currentPos;
            // Every trend starts with its own empty curve list. A default TrendDataType has curves
            // set to null, so addCurve would throw on it.
            curves = new ArrayList();
        }
        #endregion

        #region Public Interface

        /// <summary>
        /// Adds a new curve to this trend.
        /// </summary>
        /// <param name="curve">The curve to add</param>
        public void addCurve(trendCurveDataType curve)
        {
            curves.Add(curve);
        }

        #endregion
    }
}
