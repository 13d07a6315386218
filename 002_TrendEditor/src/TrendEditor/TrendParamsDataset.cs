using System.Data;

namespace TrendEditor
{
    /// <summary>
    /// The typed DataSet of the trend parameter file (TrendParamSimMan.xml): one Trend row per
    /// trend and one Curve row per curve of a trend, every value a string.
    /// </summary>
    public class TrendParamsDataset : DataSet
    {
        public class TrendDataTable : DataTable
        {
            public TrendDataTable() : base("Trend")
            {
                foreach (string column in new string[] { "TrendId", "name", "numberofcurves", "xgrid", "ygrid",
                    "editeach", "increment", "defaultzoom", "axisbackcolor", "labelcolor", "ylabel", "majortickstep",
                    "symbolselected", "symbolselectedcolor", "symbolselectedpenwidth", "symbolselectedsize",
                    "symbolselectedfilled" })
                    Columns.Add(column, typeof(string));
            }

            public int Count
            {
                get { return Rows.Count; }
            }
        }

        private TrendDataTable trend;

        public TrendParamsDataset()
        {
            DataSetName = "TrendParams";
            trend = new TrendDataTable();
            Tables.Add(trend);

            DataTable curve = new DataTable("Curve");
            foreach (string column in new string[] { "TrendId", "CurveId", "name", "savename", "color", "symbol",
                "symbolcolor", "symbolsize", "symbolpenwidth", "symbolfilled", "relmin", "relmax", "absmin", "absmax" })
                curve.Columns.Add(column, typeof(string));
            Tables.Add(curve);
        }

        public TrendDataTable Trend
        {
            get { return trend; }
        }
    }
}
