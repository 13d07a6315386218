/*
 * Runs an installer executable and follows it through the progress bar control in its window.
 * startInstall starts the process, finds the window with the given caption and its
 * msctls_progress32 child, and returns three values read from that control. GetProgressStatus
 * re-queries the same control, and CloseNSIS presses the window's "&Close" button.
 * m_ProgressBarHandle, progressMax and winMessages are set by startInstall, so it must run before
 * the other two. The installer is staged in the temp folder by saveInstallerTodisk unless the
 * internal overload supplies a path.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Configuration;

namespace UpdateService
{
    public sealed class ControlNSIS
    {

        private string m_InstallerPath;
        /// <summary>
        /// Handle of the progress control found by startInstall, where 0 means it was not found.
        /// </summary>
        private int m_ProgressBarHandle;
        /// <summary>
        /// First value read from the control, used by GetProgressStatus whenever the control cannot
        /// be read.
        /// </summary>
        private int progressMax;

        private DateTime processStart;

        private WindowsMessages winMessages;

        private static readonly ControlNSIS instance = new ControlNSIS();

        private ControlNSIS()
        {
            StringBuilder spath = new StringBuilder();
            spath.Append(Path.GetTempPath().ToString());
            spath.Append("SOM_install.exe");
            m_InstallerPath = spath.ToString();
        }
        public static ControlNSIS Instance
        {
            get
            {
                return instance;
            }
        }

        public string getLog()
        {
            FileStream fs = new FileStream(ConfigurationManager.AppSettings.Get("PathToInstallLog"), FileMode.Open);

            Byte[] fileLogData = new Byte[2048];
            StringBuilder logString = new StringBuilder();

            int bytesRead = 0;

            while ((bytesRead = fs.Read(fileLogData, 0, fileLogData.Length)) != 0)
            {
                logString.Append(Encoding.ASCII.GetString(fileLogData, 0, bytesRead));
            }
            fs.Close();
            return logString.ToString();
        }

        public bool saveInstallerTodisk(byte[] data)
        { 
         
            FileStream fs = new FileStream(m_InstallerPath, FileMode.Create);

            fs.Write(data, 0, data.Length);
            fs.Close();
            return true;
        }

       

        public string getVersionToInstall()
        {
            var VersionInfo = FileVersionInfo.GetVersionInfo(m_InstallerPath);
            return VersionInfo.FileVersion;

        }

        /// <summary>
        /// Starts the installer without the shell; disposing the Process object leaves the
        /// installer running. It returns "total;current;state", for example "100;0;20", or null
        /// when the control is not found.
        /// </summary>
        public string startInstall(string caption, string arguments)
        {
            processStart = DateTime.Now;
            int loopCounter = 0;



            if (string.IsNullOrEmpty(arguments))
            {
                Process.Start(new ProcessStartInfo(m_InstallerPath) { UseShellExecute = false }).Dispose();
            }
            else
            {
                Process.Start(new ProcessStartInfo(m_InstallerPath, arguments) { UseShellExecute = false }).Dispose();
            }

            System.Threading.Thread.Sleep(2000);

            winMessages = new WindowsMessages();

            //Find install window
            winMessages.searchForMainCaption = caption;
            winMessages.SearchForChildCaption = null;
            winMessages.setChildWindowClass = "msctls_progress32";

            loopCounter = 0;

            // Up to 30 passes, each with a 500 ms sleep and a second search, so it gives up about
            // 15 s after the initial 2 s wait.
            while ((m_ProgressBarHandle = winMessages.SearchForChildHandle()) == 0 && loopCounter++ < 30)
            {
                System.Threading.Thread.Sleep(500);
                if (m_ProgressBarHandle == 0)
                {
                    //Find install window
                    winMessages.searchForMainCaption = caption;
                    winMessages.SearchForChildCaption = null;
                    winMessages.setChildWindowClass = "msctls_progress32";
                    m_ProgressBarHandle = winMessages.SearchForChildHandle();
                    
                    if(m_ProgressBarHandle != 0)
                        break;
                    
                }
            }
            if (m_ProgressBarHandle == 0)
            {
                Log.Info("Unable to find progress");
                return null;
            }

            int total = winMessages.sendMessage(m_ProgressBarHandle, 1031, 0, 0);
            int current = winMessages.sendMessage(m_ProgressBarHandle, 1031, 1, 0);
            int state = winMessages.sendMessage(m_ProgressBarHandle, 1032, 0, 0);

            progressMax = total;

            //Find update progress
            StringBuilder returnString = new StringBuilder();
            returnString.Append(total);
            returnString.Append(";");

            returnString.Append(current);
            returnString.Append(";");
            returnString.Append(state);
            
            return returnString.ToString();
        }


        /// <summary>
        /// Returns int.MaxValue when no process named after the installer file runs. It returns
        /// progressMax when the control was never found or any call throws, and otherwise the
        /// number the control returns for the same query startInstall used for state.
        /// </summary>
        public string GetProgressStatus()
        {
            try
            {
                Process[] process = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(m_InstallerPath));

                if (process.Length == 0)
                {
                    return int.MaxValue + "";
                }

                if (m_ProgressBarHandle == 0)
                {
                    return progressMax + "";
                }

                string statusRead = winMessages.sendMessage(m_ProgressBarHandle, 1032, 0, 0) + "";

                int state = 0;

                if (!int.TryParse(statusRead, out state))
                {
                    return progressMax + "";
                }

                int resumeSeconds = 0;

                if (int.TryParse(statusRead, out resumeSeconds))
                {
                    return resumeSeconds + "";
                }

                return statusRead;
            }
            catch { }
            return progressMax + "";
        }

        /// <summary>
        /// Keeps the main-window caption from startInstall and looks for a Button child captioned
        /// "&amp;Close". It returns false when none is found, and true after sending the button a
        /// message.
        /// </summary>
        public bool CloseNSIS()
        {



            winMessages.setChildWindowClass = "Button";
            winMessages.SearchForChildCaption = "&Close";
            int button = winMessages.SearchForChildHandle();

            if (button == 0)
            {
                return false;
            }
            winMessages.sendMessage(button, 0x0F5, 0, 0);
            return true;
        }

        /// <summary>
        /// The new path also changes the process name that GetProgressStatus looks for.
        /// </summary>
        internal string startInstall(string path, string caption, string arguments)
        {
            m_InstallerPath = path;
            return startInstall(caption, arguments);
        }
    }
}
