/*
 * Stages a .NET installer as a file in the temp folder and runs it through
 * DotNetChainInstallerManaged. Callers save the installer with saveInstallerTodisk or pass a path
 * to the internal startInstall overload, may read getVersionToInstall, then call startInstall and
 * poll GetProgressStatus. The launch runs on a thread-pool thread, which also removes leftover
 * setup folders under c:\ and the installer file once Launch returns. Progress combines the chain
 * installer's static progress value with whether a process named after the installer file still
 * runs.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Configuration;
using DotNetChainInstaller;

namespace UpdateService
{
    public sealed class ControlDotNetInstaller
    {

        private string m_InstallerPath;
        DotNetChainInstallerManaged chainInstaller = new DotNetChainInstallerManaged();

        private static readonly ControlDotNetInstaller instance = new ControlDotNetInstaller();

        private ControlDotNetInstaller()
        {
            StringBuilder spath = new StringBuilder();
            spath.Append(Path.GetTempPath().ToString());
            spath.Append("DotNet_install.exe");
            // GetTempPath ends in a separator, so this is the temp folder's DotNet_install.exe.
            // GetProgressStatus derives its process name from this path.
            m_InstallerPath = spath.ToString();
        }
        public static ControlDotNetInstaller Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Reads the file named by the PathToInstallLog app setting in 2048-byte chunks, decoded as
        /// ASCII. A missing file throws.
        /// </summary>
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

        /// <summary>
        /// Overwrites any earlier file at the installer path. It returns true whenever no exception
        /// is thrown.
        /// </summary>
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
        /// Returns after a fixed 2-second wait without knowing whether the launch worked. The reply
        /// 255;0;0 has the same total;current;state form as ControlNSIS.startInstall.
        /// </summary>
        public string startInstall()
        {
            
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(doStartInstall));
            System.Threading.Thread.Sleep(2000);
            StringBuilder returnString = new StringBuilder();
            returnString.Append(255);
            returnString.Append(";");

            returnString.Append(0);
            returnString.Append(";");
            returnString.Append(0);

            return returnString.ToString();
        }

        private void doStartInstall(object o)
        {
            // An exception on this thread-pool thread would end the whole service.
            try
            {
                //Remove install files if it already exists
                foreach (string dirPath in Directory.GetDirectories(@"c:\"))
                {
                    // Any folder directly under c:\ that holds netfx_Core_x86.msi is deleted with
                    // all its contents, both before and after Launch.
                    if(File.Exists(Path.Combine(dirPath, "netfx_Core_x86.msi")))
                    {
                        Directory.Delete(dirPath, true);
                    }
                }


                chainInstaller.Launch(m_InstallerPath);
            }
            catch (Exception e)
            {
                Log.Error(e, "Error starting the .NET installer");
            }
            
            // Cleanup runs whether or not the launch failed, and its errors are ignored.
            try
            {
                //Remove install files
                foreach (string dirPath in Directory.GetDirectories(@"c:\"))
                {
                    if (File.Exists(Path.Combine(dirPath, "netfx_Core_x86.msi")))
                    {
                        Directory.Delete(dirPath, true);
                    }
                }
                                
            }
            catch { }

            try
            {
                // Once this file is deleted, getVersionToInstall fails until a new installer is
                // saved.
                if (File.Exists(m_InstallerPath))
                {
                    File.Delete(m_InstallerPath);
                }
            }
            catch { }
        }


        /// <summary>
        /// Checks failure before the running process, so a failed run is reported even after its
        /// process has exited. Otherwise it returns int.MaxValue when no process named after the
        /// installer file runs, and the progress value while one does.
        /// </summary>
        public string GetProgressStatus()
        {
            
                if (DotNetChainInstallerManaged.progress < 0)
                {
                    throw new Exception("Installation failed. See logs in manikin temporary folder for more information");
                }

                Process[] process = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(m_InstallerPath));

                if (process.Length == 0)
                {
                  return int.MaxValue + "";
                }

            return DotNetChainInstallerManaged.progress + "";
        }

        /// <summary>
        /// This path replaces the temp-folder default for this call and every later one.
        /// </summary>
        internal string startInstall(string path)
        {
            m_InstallerPath = path ;
            return startInstall();
        }
    }
}
