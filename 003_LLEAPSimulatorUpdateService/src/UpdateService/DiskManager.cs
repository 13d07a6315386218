/*
 * Checks for and prepares two fixed volumes: a config disk on drive D labelled config and a data
 * disk on drive E labelled data. Both Create methods first disable Autoplay. They then look for a
 * matching drive whose label is empty or unreadable, quick-format it with the label through
 * cmd.exe, and judge success with the matching Have method. CreateDataDisk also skips an existing
 * data disk and test-writes a file after formatting. Is3GOnWin7 combines the OS version with a
 * registry flag, and a command-line switch overrides it.
 */
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using System;

namespace UpdateService
{
    public class DiskManager
    {
        /// <summary>
        /// True when any process argument is exactly "-cl"; the match is case-sensitive.
        /// </summary>
        private static bool IsRunningFromCommandLine
        {
            get
            {
                var ret = false;
                foreach (var a in Environment.GetCommandLineArgs())
                {
                    if ("-cl" == a)
                        ret = true;
                }
                return ret;
            }
        }
        /// <summary>
        /// An exact "-disksAcceptAnyOS" argument makes Is3GOnWin7 true whatever the OS or registry
        /// say.
        /// </summary>
        private static bool AcceptAnyOS
        {
            get
            {
                var ret = false;
                foreach (var a in Environment.GetCommandLineArgs())
                {
                    if ("-disksAcceptAnyOS" == a)
                        ret = true;
                }
                return ret;
            }
        }
        public static bool Is3GOnWin7
        {
            get
            {
                // Needs OS version 6.1 and the registry flag, unless the command-line override is
                // given.
                return (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 1 && IsRunningOnSOM) || AcceptAnyOS;
            }
        }
        /// <summary>
        /// True only when the RunningOnSOM value under the HKLM key reads "1". A missing key or
        /// value, or any registry error, gives false.
        /// </summary>
        public static bool IsRunningOnSOM
        {
            get
            {
                try
                {
                    using var key = Registry.LocalMachine.OpenSubKey(@"Software\Zalrevel Medical\SimMan3G");
                    if (key != null)
                    {
                        var value = key.GetValue("RunningOnSOM", null);
                        if (value != null)
                            return value.ToString() == "1";
                    }
                }
                catch
                {
                }
                return false;
            }            
        }
        /// <summary>
        /// Writes DisableAutoplay = 1 as a DWORD under HKCU and then HKLM. Errors are logged, not
        /// thrown, and an exception in the HKCU step skips the HKLM step.
        /// </summary>
        public static void EnsureNoAutoplay()
        {
            try
            {
                var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\AutoplayHandlers");
                if (key != null)
                {
                    key.SetValue("DisableAutoplay", 1, RegistryValueKind.DWord);
                    key.Close();
                    Log.Info("Setting DisableAutoplay to 1");
                }
                else
                {
                    Log.Error("Unable to create key for no autoplay");
                }
                key = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\AutoplayHandlers");
                if (key != null)
                {
                    key.SetValue("DisableAutoplay", 1, RegistryValueKind.DWord);
                    key.Close();
                    Log.Info("Setting DisableAutoplay to 1");
                }
                else
                {
                    Log.Error("Unable to create key for no autoplay");
                }
            }
            catch (Exception x)
            {
                Log.Error(x, "Error ensuring no autoplay");
            }
        }
        public static bool CanHaveConfigDisk()
        {
            return true;
        }
        /// <summary>
        /// A drive counts only if its name starts with d (lower-cased first) and its label starts
        /// with config, ignoring case. Drives whose label cannot be read are skipped.
        /// </summary>
        public static bool HaveConfigDisk()
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (drive.Name.ToLower().StartsWith("d") && drive.VolumeLabel != null && drive.VolumeLabel.StartsWith("config", System.StringComparison.InvariantCultureIgnoreCase))
                        return true;
                }
                catch
                {
                }
            }
            return false;
        }
        /// <summary>
        /// Formats without first checking for an existing config disk. Errors from format are only
        /// logged, and the result is whatever HaveConfigDisk finds afterwards.
        /// </summary>
        public static bool CreateConfigDisk()
        {
            EnsureNoAutoplay();
            Log.Info("Finding suitable disk for Config Disk");
            var found = false;
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.Name.ToLower().StartsWith("d"))
                {
                    try
                    {
                        if (drive.VolumeLabel == "")
                        {
                            found = true;
                            break;
                        }
                    }
                    catch
                    {
                        found = true;
                        break;
                    }
                }
            }
            if (found)
            {
                Log.Info("Creating Config Disk");
                try
                {
                    var process = new Process();
                    var startInfo = new ProcessStartInfo();
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    startInfo.FileName = "cmd.exe";
                    // "echo y|" answers format's confirmation prompt; /q makes a quick format and
                    // /v sets the label that HaveConfigDisk looks for.
                    startInfo.Arguments = "/C echo y|format d: /q /v:config";
                    process.StartInfo = startInfo;
                    process.Start();
                    // Blocks until format exits, with no timeout.
                    process.WaitForExit();
                }
                catch (Exception x)
                {
                    Log.Error(x, "Error creating Config Disk");
                }
                return HaveConfigDisk();
            }
            return false;
        }
        [System.Obsolete]
        public static string GetConfigPath()
        {
            return @"d:\";
        }
        public static bool CanHaveDataDisk()
        {
            return true;
        }
        public static bool HaveDataDisk()
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (drive.Name.ToLower().StartsWith("e") && drive.VolumeLabel != null && drive.VolumeLabel.StartsWith("data", System.StringComparison.InvariantCultureIgnoreCase))
                        return true;
                }
                catch
                {
                }
            }
            return false;
        }
        /// <summary>
        /// Like CreateConfigDisk, but formatting is skipped when a data disk already exists.
        /// Afterwards it checks that E can actually store a file.
        /// </summary>
        public static bool CreateDataDisk()
        {
            EnsureNoAutoplay();
            var found = false;
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.Name.ToLower().StartsWith("e"))
                {
                    try
                    {
                        if (drive.VolumeLabel == "")
                        {
                            found = true;
                            break;
                        }
                    }
                    catch
                    {
                        found = true;
                        break;
                    }
                }
            }
            if (found && !HaveDataDisk())
            {
                Log.Info("Creating Data Disk");
                try
                {
                    var process = new Process();
                    var startInfo = new ProcessStartInfo();
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    startInfo.FileName = "cmd.exe";
                    startInfo.Arguments = "/C echo y|format e: /q /v:data";
                    process.StartInfo = startInfo;
                    process.Start();
                    process.WaitForExit();
                    // Up to 30 tries one second apart, about 30 s at worst. It stops at the first
                    // try that writes test.txt, reads "test" back and deletes it.
                    for (var i = 0; i < 30; ++i)
                    {
                        try
                        {
                            if (HaveDataDisk())
                            {
                                var path = Path.Combine(GetDataPath(), "test.txt");
                                File.WriteAllText(path, "test");
                                if (File.ReadAllText(path) == "test")
                                {
                                    File.Delete(path);
                                    break; // success
                                }
                            }
                        }
                        catch (Exception x)
                        {
                            Log.Error(x, "Error testing new data disk");
                        }
                        Log.Info("Waiting for disk to be created");
                        System.Threading.Thread.Sleep(1000);
                    }

                    // Only logs; the return below still reports HaveDataDisk.
                    if (!HaveDataDisk())
                        Log.Info("Failed to create disk");
                }
                catch (Exception x)
                {
                    Log.Error(x, "Error creating Data Disk");
                }
                return HaveDataDisk();
            }
            return false;
        }

        /// <summary>
        /// Fixed root of E, also used by the write test in CreateDataDisk.
        /// </summary>
        public static string GetDataPath()
        {
            return @"e:\";
        }
    }
}
