using System;
using System.Windows.Forms;

namespace ElteNo
{
    /**
     * Usercontrol for showing FLash (swf) files.
     * This is done with help from the
     * AxShockwaveFlash component.
     * 
     * The AxShockwaveFlash component enables us to open
     * flash files in our swf panel.
     */
    public partial class SwfPanel : UserControl
    {
        public SwfPanel()
        {
            InitializeComponent();
        }

        /**
         * Method for initialising our swf panel, with the path to the 
         * swf file we want to show.
         * 
         * @param aPath The path to the swf file (relative or absolute path!)
         * @return Returns true if the swf file exists and can be loaded - otherwise false
         */
        public Boolean initSwf(string aPath)
        {
            try {
                // File.Exists gives false for null, empty or unreadable paths, so those never
                // reach the control.
                if(!System.IO.File.Exists(aPath)) {
                    return false;
                }

                // Set movie to the given valid path..
                axSwf.LoadMovie(0,aPath);
                
            } catch (Exception){
              // Any loading failure is reported as false so the caller can try the next path.
              return false;
            }
            return true;
        }

    }
}
