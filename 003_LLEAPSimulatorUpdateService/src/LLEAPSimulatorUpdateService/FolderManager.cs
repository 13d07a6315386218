using System;
using System.IO;
using System.Runtime.InteropServices;
using LLEAPSimulatorUpdateService;
using LLEAPSimulatorUpdateService.Models;

namespace LLEAPSimulatorUpdateService
{
    /// <summary>
    /// The folder manager.
    /// </summary>
    public static class FolderManager
    {
        /// <summary>
        /// Gets the third party application manifest folder.
        /// </summary>
        /// <returns>The folder path.</returns>
        public static string GetThirdPartyApplicationManifestFolder()
        {
            // This is the roaming AppData of the account running the service, and the folder is
            // created on first call.
            string appDataFolder = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string folder = Path.Combine(Path.Combine(appDataFolder, "Zalrevel Medical"), "ApplicationUpdates");
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            return folder;
        }

        /// <summary>
        /// Gets the temporary folder.
        /// </summary>
        /// <param name="folder">The folder to combine.</param>
        /// <returns>The path where to get the temporary folder.</returns>
        public static string GetTemporaryFolder(string folder)
        {
            string basePath = Path.GetTempPath();
            return Path.Combine(basePath, folder);
        }

        /// <summary>
        /// Gets the log folder.
        /// </summary>
        /// <returns>The log folder.</returns>
        public static string GetLogFolder()
        {
            // This is relative so it can be rooted on either the data disk or the temp folder.
            var logsFolder = Path.Combine("Zalrevel", "Logs", "ServerLogs");

            // If we have a datadisk, set everything to <datadisk>:\\Zalrevel\\Logs\\ServerLogs
            if (UpdateService.DiskManager.HaveDataDisk())
            {
                return Path.Combine(UpdateService.DiskManager.GetDataPath(), logsFolder);
            }
            
            // Without a data disk, logs go under the temp folder of the service account.
            return Path.Combine(GetTemporaryFolder(string.Empty), logsFolder);
        }

        /// <summary>
        /// Get the download area.
        /// </summary>
        /// <returns>The downloadarea.</returns>
        public static string GetDownloadArea()
        {
            // The path is on the datadisk if present, else under c:\LMUpdate if that folder exists, else in the temporary folder
            var modulesFolder = Path.Combine("Zalrevel", "LLEAPSimulatorUpdateService", "Modules");
            // Precedence: data disk first, then c:\LMUpdate only if it already exists, else temp.
            // c:\LMUpdate is never created here.
            var updateFolder = @"c:\LMUpdate";

            if (UpdateService.DiskManager.HaveDataDisk())
            {
                return Path.Combine(UpdateService.DiskManager.GetDataPath(), modulesFolder);
            }
            else if(Directory.Exists(updateFolder))
            {
                return System.IO.Path.Combine(updateFolder, modulesFolder);
            }
            else
            {
                return Path.Combine(GetTemporaryFolder(string.Empty), modulesFolder);
            }
        }

        /// <summary>
        /// The get the temporary service folder.
        /// </summary>
        /// <returns>The temporary service folder.</returns>
        public static string GetTempServiceFolder()
        {
            // This uses the same precedence as GetDownloadArea. No folder is created here.
            var tempFolder = Path.Combine("Zalrevel", "LLEAPSimulatorUpdateService", "Temp");
            var updateFolder = @"c:\LMUpdate";

            if (UpdateService.DiskManager.HaveDataDisk())
            {
                return System.IO.Path.Combine(UpdateService.DiskManager.GetDataPath(), tempFolder);
            }
            else if (Directory.Exists(updateFolder))
            {
                return System.IO.Path.Combine(updateFolder, tempFolder);
            }
            else
            {
                return System.IO.Path.Combine(System.IO.Path.GetTempPath(), tempFolder);
            }
        }

        /// <summary>
        /// Gets the module download area.
        /// </summary>
        /// <param name="idmodule">The id module.</param>
        /// <returns>The download area for the specified module.</returns>
        public static string GetModuleDownloadArea(string idmodule)
        {
            // Separators are replaced so an id like "a/b" becomes one folder "a_b" instead of
            // nested folders. This call creates the folder, so every path getter built on it does
            // too.
            string moduleFolder = System.IO.Path.Combine(GetDownloadArea(), idmodule.Replace("\\", "_").Replace("/", "_"));

            if (!Directory.Exists(moduleFolder))
            {
                Directory.CreateDirectory(moduleFolder);
            }

            return moduleFolder;
        }

        /// <summary>
        /// Clears the module download area.
        /// </summary>
        /// <param name="idmodule">The id module.</param>
        public static void ClearModuleDownloadArea(string idmodule)
        {
            // Clear all files in the directory
            string moduleFolder = GetModuleDownloadArea(idmodule);

            if (Directory.Exists(moduleFolder))
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(moduleFolder);

                // Only top-level files are deleted. Subfolders and their contents stay.
                foreach (FileInfo file in directoryInfo.GetFiles())
                {
                    file.Delete();
                }
            }
        }

        /// <summary>
        /// Gets the manifest file path.
        /// </summary>
        /// <param name="idpackage">The package id.</param>
        /// <returns>The path to the manifest file.</returns>
        public static string GetManifestFilePath(string idpackage)
        {
            // Named after the module's folder, whose name has no path separators.
            string moduleFolder = GetModuleDownloadArea(idpackage);
            return System.IO.Path.Combine(moduleFolder, Path.GetFileName(moduleFolder) + ".manifest.json");
        }

        /// <summary>
        /// The get firmware manifest file path.
        /// </summary>
        /// <param name="idpackage">The id package.</param>
        /// <returns>The firmware manifest file path.</returns>
        public static string GetFirmwareManifestFilePath(string idpackage)
        {
            // Example: id "m1" gives "<area>\m1\m1.firmware.manifest.json".
            return System.IO.Path.Combine(GetModuleDownloadArea(idpackage), idpackage + ".firmware.manifest.json");
        }

        /// <summary>
        /// Gets the payload file path.
        /// </summary>
        /// <param name="idpackage">The id package.</param>
        /// <param name="manifest">The manifest.</param>
        /// <returns>The path to plackage.</returns>
        public static string GetPayloadFilePath(string idpackage, InstallationPackageManifest manifest)
        {
            string ext = ".exe";

            // "nsis" is the only format handled. Any other format also gets ".exe".
            switch (manifest.payload_format)
            {
                case "nsis":
                    ext = ".exe";
                    break;
            }

            // Named after the module's folder, whose name has no path separators.
            string moduleFolder = GetModuleDownloadArea(idpackage);
            // Example: id "a/b" gives "<area>\a_b\a_b.payload.exe".
            return System.IO.Path.Combine(moduleFolder, Path.GetFileName(moduleFolder) + ".payload" + ext);
        }

        /// <summary>
        /// The get firmware payload path.
        /// </summary>
        /// <param name="idmodule">The id module.</param>
        /// <param name="manifest">The manifestfile.</param>
        /// <returns>The path to the firmware.</returns>
        public static string GetFirmwarePayloadPath(string idmodule, FirmwareManifest manifest)
        {
            // GetExtension includes the dot, e.g. ".bin", and returns empty when the file name has
            // none.
            string ext = System.IO.Path.GetExtension(manifest.filename);
            return System.IO.Path.Combine(GetModuleDownloadArea(idmodule), idmodule + ".firmware" + ext);
        }

        /// <summary>
        /// Get the installation schedule.
        /// </summary>
        /// <returns>The installation schedule file.</returns>
        public static string GetInstallationSchedulePath()
        {
            // The schedule and result files sit at the root of the download area beside the module
            // folders, one of each for all modules.
            return System.IO.Path.Combine(GetDownloadArea(), "installation.schedule.json");
        }

        /// <summary>
        /// The get installation result file.
        /// </summary>
        /// <returns>The installation result file.</returns>
        public static string GetInstallationResultPath()
        {
            return System.IO.Path.Combine(GetDownloadArea(), "installation.result.json");
        }
    }
}
