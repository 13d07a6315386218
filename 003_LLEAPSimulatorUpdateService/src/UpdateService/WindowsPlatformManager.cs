// Interface to OS-specific APIs

using System.IO;
using System.Diagnostics;
using System;

namespace UpdateService
{
    public static class WindowsPlatformManager
    {
        /// <summary>
        /// Reads ProductName under the CurrentVersion key: any name containing "10", e.g. "Windows
        /// 10 Pro", gives Win10, and anything else gives Legacy. A missing key or value throws,
        /// since nothing here catches it.
        /// </summary>
        public static PlatformEnum GetPlatformStatic()
        {
            PlatformEnum retval = PlatformEnum.Legacy;

            string s;
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
                s = (string)key.GetValue("ProductName");
            if (!s.Contains("10")) retval = PlatformEnum.Legacy;
            else retval = PlatformEnum.Win10;

            return retval;
        }

        public static string GetWin10UpdateFolder()
        {
            return @"C:\LMUpdate";
        }

        public static string GetWin10SettingsFolder()
        {
            return @"C:\LMSettings";

        }

        public static String GetServicingFile()
        {
            // Resolves to C:\LMUpdate\service.txt.
            return Path.Combine(GetWin10UpdateFolder(), @"service.txt");
        }

        public static void EWFCommitAndReboot()
        {
            try
            {
                System.Diagnostics.Process ewf = new System.Diagnostics.Process();
                // Commits the overlay of drive C: and waits for ewfmgr to finish before scheduling
                // a restart in 5 seconds.
                ewf.StartInfo.FileName = "ewfmgr.exe";
                ewf.StartInfo.Arguments = @"c: -commit";
                ewf.StartInfo.UseShellExecute = false;
                ewf.StartInfo.RedirectStandardOutput = true;
                ewf.Start();
                ewf.WaitForExit();
                // Without the commit the reboot would drop the update.
                if (ewf.ExitCode != 0)
                    throw new Exception("ewfmgr commit failed with exit code " + ewf.ExitCode);
                Process.Start("Shutdown", "/r /t 5");
            }
            catch(Exception e)
            {
                // Failures, including a failed commit, are logged and swallowed, so no reboot is
                // scheduled and the caller is not told.
                Log.Error(e, "Error committing and rebooting");
            }
        }

        private static bool IPConfigRelease()
        {
            try
            {
                Log.Info("IPConfig release");
                DateTime fstart = DateTime.Now;
                Process p = new Process(); p.EnableRaisingEvents = false;
                p.StartInfo = new ProcessStartInfo() { FileName = "ipconfig.exe", Arguments = "/release" };
                p.Start();
                // Waits at most 30 seconds and reports true even if ipconfig is still running or
                // has failed; it returns false only when starting ipconfig throws.
                p.WaitForExit(30000);
                int x = (int)(DateTime.Now - fstart).TotalMilliseconds;
                Log.Info("Release took " + x.ToString() + " ms");
                return true;
            }
            catch (Exception )
            {
                return false;
            }
        }

        public static bool IsEWFEnabled()
        {
            try
            {
                System.Diagnostics.Process ewf = new System.Diagnostics.Process();
                ewf.StartInfo.FileName = "ewfmgr.exe";
                ewf.StartInfo.Arguments = @"c:";
                ewf.StartInfo.UseShellExecute = false;
                ewf.StartInfo.RedirectStandardOutput = true;
                ewf.Start();
                // Output is read to the end before WaitForExit, so the child cannot block on a
                // full pipe. The match needs the exact spacing shown, and any failure to start
                // reads as disabled.
                string Output = ewf.StandardOutput.ReadToEnd();
                if (Output.Contains("State           ENABLED"))
                {
                    ewf.WaitForExit();
                    return true;
                }
                ewf.WaitForExit();
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool IsUWFEnabled()
        {
            try
            {
                // Queries UWF_Filter in the embedded WMI namespace and returns CurrentEnabled of
                // the first instance. No instance, or a missing namespace that throws, gives
                // false.
                System.Management.ManagementScope mScope = new System.Management.ManagementScope(@"root\standardcimv2\embedded");

                using (System.Management.ManagementClass mClass = new System.Management.ManagementClass(mScope.Path.Path, "UWF_Filter", null))
                    foreach (System.Management.ManagementObject mObject in mClass.GetInstances())
                    {
                        return (bool)mObject.GetPropertyValue("CurrentEnabled");
                    }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes files and emptied subfolders below baseDir, sparing any path that contains an
        /// exclude as a case-insensitive substring of the full path. With excludes {"log"}, both
        /// C:\d\Catalog\ with everything under it and C:\d\blog.txt survive. An exclude that
        /// appears in baseDir itself spares everything.
        /// </summary>
        public static void RecursiveDelete(string baseDir, string[] excludes, bool deleteTopFolder = false)
        {
            if (!Directory.Exists(baseDir))
                return;

            // Errors while listing a folder are not caught and end the whole call.
            foreach (string dir in Directory.GetDirectories(baseDir))
            {
                bool doSubDir = true;
                // An excluded folder is never entered, so its whole subtree is kept.
                foreach (string exc in excludes)
                    if (dir.ToLowerInvariant().Contains(exc.ToLowerInvariant()))
                    {
                        doSubDir = false;
                        break;
                    }

                if (doSubDir)
                    RecursiveDelete(dir, excludes, true);
            }

            foreach (string file in Directory.GetFiles(baseDir))
                try
                {
                    bool delete = true;
                    foreach (string exc in excludes)
                        if (file.ToLowerInvariant().Contains(exc.ToLowerInvariant()))
                        {
                            delete = false;
                            break;
                        }

                    if (delete)
                        File.Delete(file);
                }
                catch
                {
                    // Silently accept errors deleting files, because administrator is in charge of what is deleted/not deleted.
                }

            if (deleteTopFolder)
                try
                {
                    // Directory.Delete without recursion fails on a folder that is not empty, so a
                    // folder still holding excluded or undeletable files stays.
                    Directory.Delete(baseDir);
                }
                catch
                {
                    // Silently accept errors deleting files, because administrator is in charge of what is deleted/not deleted.
                }
        }
    }
}
