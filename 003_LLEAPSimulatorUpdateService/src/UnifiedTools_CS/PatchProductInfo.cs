/*
 * Holds the patch and product descriptions that the setup assistant reads through XML
 * serialization, and decides whether a patch applies to this machine. PatchProductInfo.IsValid
 * checks its required and handled products through SpecificProductVersion.IsValid. That method
 * asks InstallationManager for the product's install state, version and path, then checks files by
 * size and MD5, registry values, and the output of commands. Whether the download can be reached
 * is probed once and cached in two private fields. InstallationStep trees can have their main
 * installer swapped recursively, and Codeword reads a value from the registry or from a command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Xml.Serialization;

namespace UnifiedTools_CS
{
    public class PatchProductInfo
    {
        /// <summary>
        /// Set true by the first download probe in IsValid and never reset, so later calls that
        /// still require a download return the cached _canAccess without touching the network
        /// again.
        /// </summary>
        [XmlIgnore]
        private bool _checkedAccess = false;
        [XmlIgnore]
        private bool _canAccess = false;

        public string PatchName { get; set; }
        public string PatchDescription { get; set; }
        public string DownloadURL { get; set; }
        public string Version { get; set; }
        public string InstalledVersionRegistryLocation { get; set; }
        public string InstalledExecutionRegistryLocation { get; set; }
        public string InstalledUninstallRegistryLocation { get; set; }
        public string PreDownloadText { get; set; }
        public string PreInstallText { get; set; }
        public string PostInstallText { get; set; }
        public PostInstallActionEnum PostInstallAction { get; set; }
        public string PostInstallScript { get; set; }
        public string IconName { get; set; }
        public InstallationProcedure InstallationProcedure { get; set; }

        /// <summary>
        /// PatchID stores these values as an int. IsValid refuses NewProduct (-1) when
        /// refuseIfProduct is set, and with None (0) it skips the blocked-patch check.
        /// </summary>
        public enum PatchEnum
        {
            NewProduct = -1,
            None = 0,
            VCA = 1,
            MU = 2,
            ELO_1_0 = 3,
            ELO_1_1 = 4,
            VCA_5_2 = 5,
            VCA_5_3 = 6,
            VOC_5_4 = 7,
            LSH_5_4 = 8,
            Win10_5_4 = 9,
            SV_5_4 = 10,
            AdHoc_5_4 = 11,
            ELO_6_3 = 12,
            PPC_6_3 = 13,
            SSS_6_3 = 14,
            SimMom_6_3 = 15,
            SFN_6_4 = 16,
            FIP_6_8 = 17,
            HP_7_0 = 18
        }
        public int PatchID { get; set; }
        
        public List<SpecificProductVersion> RequiredProducts { get; set; }

        public List<SpecificProductVersion> HandledProducts { get; set; }

        /// <summary>
        /// Checks run in a fixed order and the first failure returns false: new-product refusal,
        /// required products, at least one valid handled product, not all valid handled products
        /// blocked, and finally download reachability.
        /// </summary>
        public bool IsValid(bool refuseIfProduct = true, bool refuseIfCannotDownload = true)
        {
            if (refuseIfProduct && PatchID == (int)PatchEnum.NewProduct)
                return false;
            // Every required product must be valid. A null or empty list adds no requirement.
            if (RequiredProducts != null && RequiredProducts.Count > 0)
            {
                foreach (var specificProduct in RequiredProducts)
                {
                    if (!specificProduct.IsValid())
                        return false;
                }
            }
            // At least one handled product must be installed and match its version, file, registry
            // and command rules.
            if (HandledProducts != null && HandledProducts.Count > 0)
            {
                bool foundInstalledHandledProduct = false;
                foreach (var specificHandledProduct in HandledProducts)
                {
                    if (specificHandledProduct.IsValid())
                    {
                        foundInstalledHandledProduct = true;
                        break;
                    }
                }
                if (!foundInstalledHandledProduct)
                    return false;
            }
            
            // Counts only the valid handled products and refuses when each of them has blocked
            // this patch. For example, 3 handled, 2 valid, both blocked gives 2 == 2, so the
            // result is false. The block above guarantees at least one valid product, so the count
            // is never 0 == 0 here. Each IsValid is evaluated again, which re-runs any commands.
            if (HandledProducts != null && HandledProducts.Count > 0 && PatchID != (int)PatchEnum.None)
            {
                int numHandledProducts = 0;
                int blockedHandledProducts = 0;
                foreach (var specificHandledProduct in HandledProducts)
                {
                    if (specificHandledProduct.IsValid())
                    {
                        numHandledProducts++;
                        if (UnifiedTools.InstallationManager.Instance.IsPatchBlocked(specificHandledProduct.Product, (PatchEnum)PatchID))
                            blockedHandledProducts++;
                    }
                }
                if (blockedHandledProducts == numHandledProducts)
                    return false;
            }

            // The probe runs only on the first call that demands a downloadable patch. When the
            // download is not demanded, the method returns true without probing.
            if (refuseIfCannotDownload && !_checkedAccess)
            {
                _checkedAccess = true;
                try
                {
                    HttpWebRequest req;
                    req = (HttpWebRequest)WebRequest.Create(DownloadURL);
                    // The timeout is 1000 ms. AddRange(0) asks for the content from byte 0 onward,
                    // and access counts only when the response reports a positive length.
                    req.Timeout = 1000;
                    req.AddRange((int)0);
                    req.Headers.Add("Accept-Encoding", "gzip, deflate");
                    using (WebResponse resp = req.GetResponse())
                    {
                        _canAccess = resp.ContentLength > 0;
                    }
                }
                catch
                {
                    _canAccess = false;
                }
            }
            else if (!refuseIfCannotDownload)
            {
                return true;
            }
            return _canAccess;
        }

        /// <summary>
        /// XmlSerializer needs a parameterless constructor. PatchID starts at None, so the
        /// blocked-patch check is skipped unless an ID is loaded.
        /// </summary>
        public PatchProductInfo()
        {
            PatchID = (int)PatchEnum.None;
        }

        /// <summary>
        /// The list references are stored as passed, not copied, and a null list means no
        /// constraint in IsValid.
        /// </summary>
        public PatchProductInfo( string aName, string aURL, List<SpecificProductVersion> aRequiredProducts, List<SpecificProductVersion> aHandledProducts, PatchEnum aPatchID = PatchEnum.None, string aIconName = "", string aVersion = "")
        {
            Version = aVersion;
            IconName = aIconName;
            this.PatchID = (int)aPatchID;
            this.PatchName = aName;
            this.DownloadURL = aURL;
            this.RequiredProducts = aRequiredProducts;
            this.HandledProducts = aHandledProducts;
        }

        /// <summary>
        /// Caches the patch icon in a temporary folder and swallows every error. The remote file is
        /// DownloadURL plus ".png", not IconName, so a DownloadURL ending in setup.exe fetches
        /// setup.exe.png. IconName only names the local file.
        /// </summary>
        public void TryDownloadIcon()
        {
            try
            {
                if (string.IsNullOrEmpty(IconName))
                    return;
                string iconPath = Path.Combine(Path.GetTempPath(), "Zalrevel Simulation Setup Assistant");
                // The trailing separator makes the prefix test reject a sibling folder whose name
                // merely starts the same. An IconName such as "..\\x.png" resolves outside the
                // folder and is not downloaded.
                string iconRoot = Path.GetFullPath(iconPath) + Path.DirectorySeparatorChar;
                string localURLPath = Path.GetFullPath(Path.Combine(iconPath, IconName));
                if (!localURLPath.StartsWith(iconRoot, StringComparison.OrdinalIgnoreCase))
                    return;
                // An icon that already exists is never downloaded again, even if the remote one
                // has changed.
                if (File.Exists(localURLPath))
                    return;
                using (var Client = new WebClient())
                {
                    if (!Directory.Exists(iconPath))
                        Directory.CreateDirectory(iconPath);
                    string remoteURL = DownloadURL + ".png";
                    if (!File.Exists(localURLPath))
                        Client.DownloadFile(new Uri(remoteURL), localURLPath);
                }
            }
            catch (Exception)
            { }
        }
    }

    public class InstallationProcedure
    {
        public string InstallingProduct { get; set; }
        public string Title { get; set; }
        public string Icon { get; set; }
        public string FolderPath { get; set; }
        public List<InstallationStep> Steps { get; set; }
    }

    public class InstallationStep
    {
        public string Title { get; set; }
        public string Executable { get; set; }
        public string WorkingPath { get; set; }
        public string Arguments { get; set; }
        public int ProgressWeight { get; set; }
        public int? EstimatedTimeMinutes { get; set; }
        public bool HideProgress { get; set; }
        public InstallationStepCategory Category { get; set; }
        public InstallationCondition Condition { get; set; }
        public InstallationDialog Dialog { get; set; }
        public string Action { get; set; }
        public List<InstallationStep> Steps { get; set; }

        /// <summary>
        /// Walks the step tree depth first and points every MainInstaller step at targetFile. The
        /// path is wrapped in quotes so a path with spaces stays one token. Other categories keep
        /// their Executable, and a null Steps ends the recursion.
        /// </summary>
        public void ReplaceMainInstaller(string targetFile)
        {
            if (Category == InstallationStepCategory.MainInstaller)
                Executable = "\"" + targetFile + "\"";
            if (Steps != null)
            {
                foreach (InstallationStep step in Steps)
                {
                    step.ReplaceMainInstaller(targetFile);
                }
            }
        }
    }

    public class InstallationDialog
    {
        public string Title { get; set; }
        public string Text { get; set; }
        public string Icon { get; set; }
        public List<InstallationDialogButton> Buttons { get; set; }
    }

    [XmlType("Button")]
    public class InstallationDialogButton
    {
        public string Text { get; set; }
        public string Action { get; set; }
    }

    public class InstallationCondition
    {
        /// <summary>
        /// Operator defaults to EQUAL, so a condition with no operator in the XML compares for
        /// equality.
        /// </summary>
        public InstallationCondition()
        {
            Operator = InstallationConditionOperatorEnum.EQUAL;
        }
        public string Script { get; set; }
        public string Action { get; set; }
        public string Value { get; set; }
        public InstallationConditionOperatorEnum Operator { get; set; }
    }

    public class Codeword
    {
        public string Key { get; set; }
        public SpecificRegistry Registry { get; set; }
        public SpecificCommand Command { get; set; }

        /// <summary>
        /// Registry takes precedence when both sources are set. When neither is set, or reading
        /// throws, the result is an empty string rather than null.
        /// </summary>
        public string GetValue()
        {
            try
            {
                if (Registry != null)
                {
                    return Registry.GetValue();
                }
                else if (Command != null)
                {
                    return Command.GetValue();
                }
            }
            catch (Exception)
            { }
            return "";
        }
    }

    public class SpecificRegistry
    {
        public string Key { get; set; }
        public string ValueName { get; set; }
        public string DefaultValue { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// The retrieved string must equal Value exactly, with an ordinal, case-sensitive
        /// comparison. A null on both sides also counts as a match, and any exception counts as no
        /// match.
        /// </summary>
        public bool IsValid()
        {
            try
            {
                string retrievedValue = GetValue();
                if ((retrievedValue == null && Value == null) || (retrievedValue != null && retrievedValue.Equals(Value)))
                    return true;
                return false;
            }
            catch { return false; }
        }
        public string GetValue()
        {
            // Registry.GetValue returns DefaultValue when the value name is missing and null when
            // the key itself is missing. The null case is mapped to DefaultValue below, so both
            // cases give the same result.
            var result = Microsoft.Win32.Registry.GetValue(Key, ValueName, DefaultValue);
            if (result == null)
                result = DefaultValue;
            if (result != null)
                return result.ToString();
            return null;
        }
    }
    public class SpecificCommand
    {
        public string Command { get; set; }
        public string Argument { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// The command's output is trimmed and compared exactly to Value, so a null Value never
        /// matches. A missing executable gives an empty output, which matches only an empty Value.
        /// </summary>
        public bool IsValid(string installationFolder = null)
        {
            try
            {
                if (GetValue(installationFolder).Trim().Equals(Value))
                    return true;
                return false;
            }
            catch(Exception)
            { return false; }
        }
        /// <summary>
        /// Runs the command hidden through cmd.exe /C and returns its captured standard output.
        /// Standard error is not captured.
        /// </summary>
        public string GetValue(string installationFolder = null)
        {
            string result = "";

            string fileName = Command;
            // Command is resolved against installationFolder only when that folder exists.
            // Otherwise it is used as given, relative to the current directory.
            if (!string.IsNullOrEmpty(installationFolder) && Directory.Exists(installationFolder))
                fileName = Path.Combine(installationFolder, Command);

            if (File.Exists(fileName))
            {
                string args = Argument;
                // The path under %windir%\sysnative reaches the 64-bit cmd.exe when the calling
                // process is 32-bit on 64-bit Windows.
                var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Environment.ExpandEnvironmentVariables("%windir%") + "\\sysnative\\cmd.exe") { Arguments = "/C \"" + fileName + "\" " + args, WorkingDirectory = installationFolder, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true });

                while (!p.StandardOutput.EndOfStream)
                {
                    result += p.StandardOutput.ReadToEnd();
                }
                // Output is read to the end before waiting, which avoids the hang that occurs when
                // a child process fills its redirected output pipe.
                p.WaitForExit();
                p.Dispose();
            }
            return result;
        }
    }

    public class SpecificFile
    {
        public string Path { get; set; }
        public string MD5 { get; set; }
        public long Bytes { get; set; }

        public bool MissingFile { get; set; }

        /// <summary>
        /// The three-argument constructor also leaves MissingFile false, because that is the
        /// default for bool.
        /// </summary>
        public SpecificFile()
        {
            MissingFile = false;
        }

        public SpecificFile(string aPath, long aBytes, string aMD5)
        {
            this.Path = aPath;
            this.MD5 = aMD5;
            this.Bytes = aBytes;
        }

        /// <summary>
        /// Resolves Path under basePath. A missing file passes only when MissingFile is set.
        /// Otherwise the length must equal Bytes exactly, and when MD5 is set the hash must match
        /// too.
        /// </summary>
        public bool IsValid(string basePath)
        {
            string fullPath = System.IO.Path.Combine(new string[] { basePath, this.Path });
            if (!System.IO.File.Exists(fullPath))
            {
                if (MissingFile)
                    return true;
                return false;
            }
            System.IO.FileInfo fInfo = new FileInfo(fullPath);
            if (fInfo.Length != this.Bytes)
                return false;
            if (!String.IsNullOrEmpty(this.MD5))
            {
                string fileMD5Hex = "";
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    using (var stream = System.IO.File.OpenRead(fullPath))
                    {
                        var hash = md5.ComputeHash(stream);
                        var sb = new System.Text.StringBuilder(hash.Length * 2);
                        foreach (byte b in hash)
                        {
                            // Builds lowercase two-digit hex, 32 characters for MD5. The
                            // comparison below is case-sensitive, so an MD5 stored in uppercase
                            // never matches.
                            sb.AppendFormat("{0:x2}", b);
                        }
                        fileMD5Hex = sb.ToString();
                    }
                }
                if (!fileMD5Hex.Equals(this.MD5))
                    return false;
            }
            return true;
        }
    }

    public class SpecificProductVersion
    {
        public SpecificProductVersion()
        {
        }

        public SpecificProductVersion( UnifiedTools.InstallationManager.InstallationEnum aProd, string aMinVersion, string aMaxVersion, List<SpecificFile> aRequiredFiles, List<SpecificRegistry> aRequiredRegistry)
        {
            this.Product = aProd;
            this.MinVersion = aMinVersion;
            this.MaxVersion = aMaxVersion;
            this.RequiredFiles = aRequiredFiles;
            this.RequiredRegistry = aRequiredRegistry;
        }

        public UnifiedTools.InstallationManager.InstallationEnum Product { get; set; }
        public string MinVersion { get; set; }
        public string MaxVersion { get; set; }

        public List<SpecificFile> RequiredFiles { get; set; }
        public List<SpecificRegistry> RequiredRegistry { get; set; }
        public List<SpecificCommand> RequiredCommand { get; set; }

        /// <summary>
        /// Fails when the product is not installed or its version is outside the range. The range
        /// is inclusive at both ends and is skipped when the installed version is empty. Then every
        /// listed file, registry value and command must pass, with files and commands resolved
        /// against the product's install path.
        /// </summary>
        public bool IsValid()
        {
            UnifiedTools.InstallationProductInfo productInfo = UnifiedTools.InstallationManager.Instance.GetInstallation(Product);
            if (!productInfo.Installed)
                return false;
            // Comparison uses System.Version, so "5.4" is below a MinVersion of "5.4.0": an unset
            // build counts as -1, which is less than 0. A string that Version cannot parse throws
            // out of this method, because nothing here catches it.
            if (MinVersion != null && !String.IsNullOrEmpty(productInfo.Version) && new Version(productInfo.Version) < new Version(MinVersion))
                return false;
            if (MaxVersion != null && !String.IsNullOrEmpty(productInfo.Version) && new Version(productInfo.Version) > new Version(MaxVersion))
                return false;
            if (RequiredFiles != null)
            {
                foreach (var file in RequiredFiles)
                {
                    if (!file.IsValid(productInfo.InstallPath))
                        return false;
                }
            }
            if (RequiredRegistry != null)
            {
                foreach (var reg in RequiredRegistry)
                {
                    if (!reg.IsValid())
                        return false;
                }
            }
            if (RequiredCommand != null)
            {
                foreach (var cmd in RequiredCommand)
                {
                    if (!cmd.IsValid(productInfo.InstallPath))
                        return false;
                }
            }
            return true;
        }
    }
}
