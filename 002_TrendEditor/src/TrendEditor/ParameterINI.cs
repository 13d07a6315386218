using System;
using System.Windows.Forms;
using System.Data;
using System.IO;

namespace TrendEditor
{
    /// <summary>
    /// Summary description for Parameter.
    /// </summary>
    public class ParameterINI
    {
        private TrendParamsDataset myDataSet;
        private int intTrends;

        /// <summary>
        /// A missing file throws. A file that fails to parse only shows a message, and the object
        /// is still built with NumOfTrends at 0.
        /// </summary>
        public ParameterINI(string xmlParamFile)
        {
            if (!File.Exists(xmlParamFile))
            {
                intTrends = 0;
                throw new Exception(xmlParamFile + " " + translate.initcouldnotbefoundText);
            }

            // Create a new DataSet.
            myDataSet = new TrendParamsDataset();
            try
            {
                // Read the XML document into the DataSet.
                myDataSet.ReadXml(xmlParamFile, XmlReadMode.Auto);
                // Counted only after a complete read, so a failed read keeps the count at 0.
                intTrends = myDataSet.Trend.Count;
            }
            catch (System.Exception exception)
            {
                MessageBox.Show(translate.initErrorreadingXMLfileText);
                Console.WriteLine("ParameterINI.ParameterINI() Stacktrace:");
                Console.WriteLine(exception.StackTrace);
            }
        }
        /// <summary>
        /// Returns the number of trends in the file.
        /// </summary>
        public int NumOfTrends
        {
            get
            {
                return intTrends;
            }
        }

        /// <summary>
        /// Escapes a value for use inside a quoted filter expression.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            // Doubles single quotes as DataTable filter syntax requires, so it's becomes it''s.
            // Null is passed through and concatenates as an empty string.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Gets an parameter value for a paramater.
        /// </summary>
        /// <param name="id">The sections name.</param>
        /// <param name="parameter">The parameter whose values should be read.</param>
        /// <param name="defaultVal">The standard.</param>
        public string ReadTrendValue(string id, string parameter, string defaultVal)
        {
            // Select runs outside the try block, so a missing table or an unknown column in the
            // filter throws to the caller.
            DataTable table = myDataSet.Tables["Trend"];
            // Set the filter.
            string filter = "TrendId = '" + EscapeFilterValue(id) + "'";
            // Return all rows that match the filter.
            DataRow[] filteredRows = table.Select(filter);
            try
            {
                // Only the first matching row is read. No match, an unknown parameter column, or a
                // null or non-string cell all give defaultVal.
                return (string)filteredRows[0][parameter];
            }
            catch (Exception e)
            {
                Console.Write("returning default: '{0}' \n", defaultVal);
                Console.WriteLine(e.StackTrace);
                return defaultVal;
            }
        }

        /// <summary>
        /// Gets an parameter value for a paramater.
        /// </summary>
        /// <param name="trendId">The trend id.</param>
        /// <param name="id">The curve id.</param>
        /// <param name="parameter">The parameter whose values should be read.</param>
        /// <param name="defaultVal">The standard.</param>
        public string ReadCurveValue(string trendId, string id, string parameter, string defaultVal)
        {
            DataTable table = myDataSet.Tables["Curve"];
            // Set the filter.
            string filter = "TrendId = '" + EscapeFilterValue(trendId) + "' AND CurveId = '" + EscapeFilterValue(id) + "'";
            // Return all rows that match the filter.
            DataRow[] filteredRows = table.Select(filter);
            try
            {
                // Same fallback as ReadTrendValue, but nothing is logged.
                return (string)filteredRows[0][parameter];
            }
            catch (Exception)
            {
                return defaultVal;
            }
        }
    }
}
