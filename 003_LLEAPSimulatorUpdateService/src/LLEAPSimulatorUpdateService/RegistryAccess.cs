using System;
using Microsoft.Win32;

namespace LLEAPSimulatorUpdateService
{
    /// <summary>
    /// The service's values in the registry: its status, kept across restarts, and the version
    /// of the simulator's operating system image that the installer records.
    /// </summary>
    public static class RegistryAccess
    {
        private const string ServiceKey = @"SOFTWARE\Zalrevel Medical\LLEAPSimulatorUpdateService";

        /// <summary>
        /// The stored status; idle when none is stored or it is not a status.
        /// </summary>
        public static ServiceStatusEnum GetServiceStatus()
        {
            ServiceStatusEnum status;
            if (Enum.TryParse(GetValue("ServiceStatus"), out status))
                return status;
            return ServiceStatusEnum.idle;
        }

        public static void SetServiceStatus(ServiceStatusEnum status)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ServiceKey))
                key.SetValue("ServiceStatus", status.ToString());
        }

        /// <summary>
        /// The image's platform information as JSON (PlatformInfo); null when none is recorded.
        /// </summary>
        public static string GetLLEAPSomVersion()
        {
            return GetValue("LLEAPSomVersion");
        }

        private static string GetValue(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServiceKey))
            {
                object value = key == null ? null : key.GetValue(name);
                return value == null ? null : value.ToString();
            }
        }
    }
}
