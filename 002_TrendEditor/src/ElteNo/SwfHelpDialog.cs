using System;
using System.Drawing;
using System.Windows.Forms;

namespace ElteNo
{
    /// <summary>
    /// Form for showing the swf help files
    /// </summary>
    public partial class SwfHelpDialog : Form
    {
        private string mHelpFile = "";

        /** 
         * Constructor
         * @param aHelpSwfName The name of the help SWF file you wish to load e.g. AlarmHelp.swf
         */
        public SwfHelpDialog( string aHelpSwfName )
        {
            // Must be set before InitializeFlashComponent runs, since the search paths are built
            // from it.
            mHelpFile = aHelpSwfName;
            InitializeComponent();

            lblFileError.Visible = false;
            lnkFlash.Visible = false;

            // Creating the Flash ActiveX control throws when the player cannot start, and the
            // download link is then shown instead.
            try {
                InitializeFlashComponent();
            }
            catch ( Exception ) {
                lnkFlash.Visible = true;
                // Length 9 covers all of "Get Flash"; the link data is the URL opened in
                // lnkFlash_LinkClicked.
                lnkFlash.Links.Add( 0, 9, "http://www.adobe.com/products/flashplayer/" );
            }
            this.Text = "TrendEditor - Help File";
        }

        /**
         * Method for loading the SWF Panel that contains the help.
         * 
         * First we search for the swf help file in development (Source) setting
         * than we try to search for the swf help file in the SapsClientBuild directoru
         * 
         * If the swf document cannot be found nothing is shown at all..
         */
        private void InitializeFlashComponent()
        {
            // Paths are relative to the working directory; if neither holds the file, no panel is
            // added and only the close button shows.
            string mHelpFileDir = Environment.CurrentDirectory;

            SwfPanel h = new SwfPanel();
            // Fills the area above the close button, 792 by 543 with the designer sizes; the
            // anchor keeps it sized with the form.
            h.Size = new Size( btnClose.Size.Width, btnClose.Location.Y );
            h.Location = new Point( 0, 0 );
            h.Visible = true;
            h.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);

            // Try to find the swf help file in the development (Source) setting
            if ( h.initSwf( mHelpFileDir + "\\..\\..\\Documentation\\" + mHelpFile ) ) {
                Controls.Add( h );
                return;
            }
            
            // Try to find the swf help file in the SapsClientBuild setting
            if ( h.initSwf( mHelpFileDir + "\\..\\..\\..\\..\\SapsClientBuild\\Documentation\\" + mHelpFile ) ) {
                Controls.Add( h );
                return;
            }
        }

        /**
         * Method for geting the name of the Help Swf File
         * @return Returns the name of the help file e.g. AlarmHelp.swf
         */
        public string getHelpFile()
        {
            return mHelpFile;
        }

        /**
         * Event for shutting down the form. This event is called when the user presses the 
         * close button.
         */
        private void btnClose_Click( object sender, EventArgs e )
        {
            Close();
        }

        /**
         * Event for shutting down the form. This event is called when the user click 
         * on the download flash link.
         * 
         * This will activate the default browser.
         */
        private void lnkFlash_LinkClicked( object sender, LinkLabelLinkClickedEventArgs e )
        {
            System.Diagnostics.Process.Start( e.Link.LinkData.ToString() );
            Close();
        }
    }
}
