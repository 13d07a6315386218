// Stand-in for the maker's UnifiedTools library (installed products and file locations), which
// this machine lacks. Products are read from the registry key
// HKEY_LOCAL_MACHINE\Software\Zalrevel Medical\<product> (values Version and InstallPath; a
// missing key is a product not installed). Used by part 002 and part 003 alike.
using System;
using System.IO;
using Microsoft.Win32;

namespace UnifiedTools
{
    public class InstallationManager
    {
        public enum InstallationEnum
        {
            SapsCommon
        }

        private static readonly InstallationManager instance = new InstallationManager();

        public static InstallationManager Instance
        {
            get { return instance; }
        }

        public InstallationProductInfo GetInstallation(InstallationEnum product)
        {
            return new InstallationProductInfo(@"Software\Zalrevel Medical\" + product);
        }

        /// <summary>
        /// A patch is blocked for a product when its name is listed in the product's
        /// BlockedPatches value (names separated by ';').
        /// </summary>
        public bool IsPatchBlocked(InstallationEnum product, Enum patch)
        {
            string blocked = GetInstallation(product).GetProductRegistryEntry("", "BlockedPatches") ?? "";
            return Array.IndexOf(blocked.Split(';'), patch.ToString()) >= 0;
        }
    }

    public class InstallationProductInfo
    {
        private readonly string keyPath;

        internal InstallationProductInfo(string keyPath)
        {
            this.keyPath = keyPath;
        }

        public bool Installed
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
                    return key != null;
            }
        }

        public string Version
        {
            get { return GetProductRegistryEntry("", "Version"); }
        }

        public string InstallPath
        {
            get { return GetProductRegistryEntry("", "InstallPath"); }
        }

        /// <summary>
        /// A value of the product's registry key or of a key below it; null when it is missing.
        /// </summary>
        public string GetProductRegistryEntry(string subKey, string valueName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey == "" ? keyPath : keyPath + @"\" + subKey))
            {
                object value = key == null ? null : key.GetValue(valueName);
                return value == null ? null : value.ToString();
            }
        }
    }

    public enum FileLocationEnum
    {
        Trends
    }

    /// <summary>
    /// The folders of the products' data files under one base folder: GetPath gives
    /// base/locale/location, GetPathWithoutCategory base/location.
    /// </summary>
    public class FileLocationManager
    {
        private readonly string baseFolder;
        private readonly string locale;

        public FileLocationManager(bool common, string baseFolder, string locale)
        {
            this.baseFolder = baseFolder;
            this.locale = locale;
        }

        public string GetPath(FileLocationEnum location, bool create)
        {
            return Make(Path.Combine(baseFolder, locale, location.ToString()), create);
        }

        public string GetPathWithoutCategory(FileLocationEnum location, bool create, bool common)
        {
            return Make(Path.Combine(baseFolder, location.ToString()), create);
        }

        private static string Make(string path, bool create)
        {
            if (create)
                Directory.CreateDirectory(path);
            return path;
        }
    }
}
