using System;
using System.Drawing;
using System.Windows.Forms;

namespace TrendEditor
{
    public class TrendPrintDocument : System.Drawing.Printing.PrintDocument
    {
        private int numPages = 1;
        #region Objects and Variables

        private TrendEditor trendToPrint;
        private int currentPageNum, pageFirstControlIndex, pageLastControlIndex;
        private bool isPreview = false;
        #endregion

        #region Constructor

        /// <summary>
        /// Creates a TrendPrintDocument
        /// </summary>
        /// <param name="_trendEditor">The Trend Editor that will be used to build the document</param>
        public TrendPrintDocument(TrendEditor _trendEditor)
            : base()
        {
            trendToPrint = _trendEditor;
            this.DocumentName = trendToPrint.Text;
        }
        #endregion

        #region Public Functions

        /// <summary>
        /// Prints straight away if the user confirms, and returns whether printing happened.
        /// </summary>
        public bool ShowPrintDialog(Form _ownerForm)
        {
            using PrintDialog selectPrinterDialog = new PrintDialog();
            selectPrinterDialog.PrinterSettings = this.PrinterSettings;
            selectPrinterDialog.Document = this;

            if (selectPrinterDialog.ShowDialog(_ownerForm) == DialogResult.OK)
            {
                this.Print();
                return true;
            }
            else
                return false;
        }

        #endregion

        #region Protected Functions

        /// <summary>
        /// Initiate printing job.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnBeginPrint(System.Drawing.Printing.PrintEventArgs e)
        {
            // The counters are reset here because preview and print each run a separate print job
            // on the same document.
            currentPageNum = 0;
            pageFirstControlIndex = 0;
            pageLastControlIndex = 0;
        }

        /// <summary>
        /// Handler for one individual pages in the print queue.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPrintPage(System.Drawing.Printing.PrintPageEventArgs e)
        {
            currentPageNum++;
            Graphics g = e.Graphics;
            if (g.IsVisibleClipEmpty)
            {
                // Mono's printer Graphics: no visible area, and text placed in points whatever
                // the page unit. Points scaled to hundredths of an inch put lines and text together.
                g.PageUnit = GraphicsUnit.Point;
                g.Transform = new System.Drawing.Drawing2D.Matrix(0.72F, 0, 0, 0.72F, 0, 0);
                g.SetClip(e.PageBounds);
            }
            RectangleF visibleRect = PrintableArea(g);
            string text = "";

            using System.Drawing.Font headerFont = new System.Drawing.Font("Microsoft Sans Serif", 10);

            text = this.DocumentName + " " + translate.printoutPageText + currentPageNum.ToString() + " " + translate.printoutOfText + " ";
            string trendLength = translate.TrendLengthMinutes + Convert.ToString(trendToPrint.TrendLength);

            string infusionTrend = translate.InfusionTrend;
            if (trendToPrint.Infusion == true)
                infusionTrend = infusionTrend + Convert.ToString(trendToPrint.InfusionTime) + " " + translate.printoutSecondsToNormalizeText;
            else
                infusionTrend += translate.NO;

            System.Drawing.SizeF size = g.MeasureString(text
                                                            + System.Environment.NewLine +
                                                        trendLength +
                                                            System.Environment.NewLine +
                                                        infusionTrend,
                                                        headerFont);
            // The 5 units of padding keep the first trend from touching the bottom line of the
            // header.
            float headerHeight = size.Height + 5;

            int trendHeight = trendToPrint.DisplayedTrendList[0].Bounds.Height;
            double trendCountToPrint = trendToPrint.DisplayedTrendList.Count;

            //calculate number of trends possible to print on page, whole trends only
            double trendCountPerPage = Math.Floor(((visibleRect.Height) - headerHeight) / trendHeight);
            // Capping at the trend count keeps the page count at one when every trend fits. With 3
            // trends and room for 4, the cap gives 3 per page and 1 page.
            if (trendCountPerPage > trendCountToPrint)
                trendCountPerPage = trendCountToPrint;

            //now calculate how many pages we need to print all the trends on
            double numPagesD = Math.Ceiling(trendCountToPrint / trendCountPerPage);
            // The page count is worked out again on every page, so it follows the printer's clip
            // bounds for that page.
            numPages = (int)numPagesD;

            text += numPages.ToString();
            string headerText = text;

            // Draw the header text only on a first page
            if (currentPageNum == 1)
                headerText += System.Environment.NewLine +
                              trendLength +
                              System.Environment.NewLine +
                              infusionTrend;

            g.DrawString(headerText,
                                headerFont,
                                Brushes.Black,
                                visibleRect.X,
                                visibleRect.Y);

            //calculate first and last trend to print on this page
            if (currentPageNum == 1)
            {
                pageFirstControlIndex = 0;
                // On the first page the range is not clamped. Because of the cap above, the last
                // index never passes the final trend here.
                pageLastControlIndex = (int)trendCountPerPage - 1;
            }
            else
            {
                pageFirstControlIndex = pageLastControlIndex + 1;
                // This relies on pageLastControlIndex still holding the value from the previous
                // page, so page ranges must be worked out in order within one print job.
                pageLastControlIndex = pageFirstControlIndex + (int)trendCountPerPage - 1;
                //check if it's the last page and there can be less then trendCountPerPage in it
                if (pageLastControlIndex > (int)trendCountToPrint - 1)
                    pageLastControlIndex = (int)trendCountToPrint - 1;
            }

            // (currentPageNum * headerHeight) is in case we need to move all drawing below header on every new page 
            int vertOffset = (int)headerHeight * currentPageNum;
            //add to vert offset the clip of first trend
            vertOffset += Math.Abs(trendToPrint.DisplayedTrendList[0].Bounds.Top);
            // Subtract vertical space taken by previous pages
            if (pageFirstControlIndex > 0)
            {
                int usefulHeight = (int)visibleRect.Height;
                // Shifts the page up by the full visible heights of all earlier pages.
                vertOffset -= usefulHeight * (currentPageNum - 1);
                
                // We alos need to add back a space at the bottom of the page between it and the next page top to allow trend selction buttons below trend grids.
                int bottomMargin = usefulHeight - (int)headerHeight - trendHeight * (int)trendCountPerPage;
                vertOffset += bottomMargin * (currentPageNum - 1);
            }
            // Actual drawing of trends
            for (int i = pageFirstControlIndex; i <= pageLastControlIndex; i++)
            {
                trendToPrint.DisplayedTrendList[i].DrawToPrint(g, vertOffset, e.PageSettings.Color);
            }

            e.HasMorePages = false;

                 // Printing continues only while pages are left, and OnBeginPrint resets the
                 // counters for the next job.
                 if (numPages > currentPageNum)
                     e.HasMorePages = true;

                 System.Diagnostics.Debug.WriteLine("Printing page " + currentPageNum.ToString() + " from " + pageFirstControlIndex.ToString() + " " + pageLastControlIndex.ToString());

                 g.ResetClip();
        }
        #endregion

        #region Class Methods
        /// <summary>
        /// The part of the page that can be drawn on. Mono's printer Graphics reports no visible
        /// area, so there OnPrintPage clips it to the page's bounds and the clip is taken.
        /// </summary>
        internal static RectangleF PrintableArea(Graphics g)
        {
            return g.IsVisibleClipEmpty ? g.ClipBounds : g.VisibleClipBounds;
        }

        public void ShowPreview(Form ownerForm)
        {
            isPreview = true;
            using PrintPreviewDialog ppd = new PrintPreviewDialog();
            ppd.Document = this;
            if (ppd.ShowDialog(ownerForm) == DialogResult.OK)
            {
                this.Print();
            }
        }
        #endregion

    }
}
