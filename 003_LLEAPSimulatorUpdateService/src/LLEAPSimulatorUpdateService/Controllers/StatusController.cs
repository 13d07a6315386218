/*
 * Read-only status endpoints, plus two actions: starting a Windows update check and probing
 * internet access. Get builds a snapshot from the registry, the installation and module managers,
 * and files in the download area. On the way it refreshes the available Windows updates from the
 * file that WindowsUpdateManager writes. The schedule and last-install endpoints deserialize JSON
 * files and return null when those files are absent. The connectivity probe applies the proxy
 * stored by InstallController for the duration of the call and always resets it to null
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using LLEAPSimulatorUpdateService.Models;
using UpdateService;
using Swashbuckle.Swagger.Annotations;
using System.IO;
using Newtonsoft.Json;

namespace LLEAPSimulatorUpdateService.Controllers
{
    public class StatusController : ApiController
    {
        /// <summary>
        /// gets instantaneous service status (what it was doing when this API started processing) 
        /// </summary>
        /// <returns>status</returns>
        [HttpGet]
        public ServiceStatus Get()
        {
            ServiceImplementation.InstallationManager.ReserveExtend(10); // leave it sometimes for entity to download data after requesting status

            string gVersion = RegistryAccess.GetLLEAPSomVersion();
            PlatformInfo platformInfo = null;
            try
            {
                // A version string that does not parse is ignored, which leaves platformInfo null
                // and software_environment_version null.
                platformInfo = JsonConvert.DeserializeObject<PlatformInfo>(gVersion);
            }
            catch { }

            string lastWinUpdate = null;
            string lastWinSearch = null;

            // The search date is read before the refresh further down. As a result,
            // last_win_update_search reflects the summary as it was when the request began, while
            // servicing_status carries the refreshed one.
            if (ServiceImplementation.InstallationManager.ServicingStatus != null && ServiceImplementation.InstallationManager.ServicingStatus.windows_updates_available != null)
            {
                lastWinSearch = ServiceImplementation.InstallationManager.ServicingStatus.windows_updates_available.date_checked.ToString("yyyy-MM-ddTHH:mm:ss");
            }

            try
            {
                // The text of winupdate.txt is returned verbatim. A missing file or a read error
                // leaves last_win_update null.
                var lastWinUpdateFile = Path.Combine(FolderManager.GetDownloadArea(), "winupdate.txt");
                if(File.Exists(lastWinUpdateFile))
                {
                    lastWinUpdate = File.ReadAllText(lastWinUpdateFile);
                }
            }
            catch { }

            try
            {
                WindowsUpdateManager mgr = new WindowsUpdateManager();
                string filePath = mgr.GetFilePath();
                if (File.Exists(filePath))
                {
                    // If ServicingStatus is null, this throws; the catch below logs it and the
                    // rest of the status is still returned.
                    ServiceImplementation.InstallationManager.ServicingStatus.windows_updates_available = new AvailableWindowsUpdatesSummary(JsonConvert.DeserializeObject<WindowsUpdates>(File.ReadAllText(filePath)));
                }
                else
                {
                    // With no updates file present, the summary is cleared, so stale results do
                    // not survive.
                    ServiceImplementation.InstallationManager.ServicingStatus.windows_updates_available = null;
                }
            }
            catch (Exception ex)
            {
                UpdateService.Log.Error(ex, "Error updating available win updates from file");
            }

            return new ServiceStatus()
            {
                status = RegistryAccess.GetServiceStatus().ToString(),
                write_filter = WindowsPlatformManager.IsEWFEnabled() || WindowsPlatformManager.IsUWFEnabled(),
                modules = ServiceImplementation.ModuleStatusManager.Modules,
                simulator_name = System.Net.Dns.GetHostName(),
                simulator_serial = ServiceImplementation.ModuleStatusManager.SimulatorSerial,
                software_environment_version = (platformInfo == null ? null : platformInfo.Image + "@" + WindowsPlatformManager.GetPlatformStatic().ToString()),
                simulation_master = ServiceImplementation.ModuleStatusManager.SimulationMaster,
                is_connected_to_power = ServiceImplementation.ModuleStatusManager.IsConnectedToPower,
                last_win_update = lastWinUpdate,
                last_win_update_search =lastWinSearch,
                servicing_status = ServiceImplementation.InstallationManager.ServicingStatus
            };
        }

        /// <summary>
        /// gets status of a module
        /// </summary>
        /// <param name="idmodule">id of module</param>
        /// <returns>status</returns>
        [HttpGet]
        [SwaggerResponse(HttpStatusCode.OK, null, typeof(ModuleStatusModel))]
        public ModuleStatusModel GetModuleStatus(string idmodule)
        {
            return ServiceImplementation.ModuleStatusManager.GetStatus(idmodule);
        }

        /// <summary>
        /// get details the last installation process ended
        /// </summary>
        /// <returns>last install details</returns>
        [HttpGet]
        [SwaggerResponse(HttpStatusCode.OK, null, typeof(InstallationScheduleModel))]
        public InstallationScheduleModel GetLastInstall()
        {
            string fp = FolderManager.GetInstallationResultPath();

            if (File.Exists(fp))
            {
                // Returns null when no result file exists. A malformed file throws out of the
                // action.
                return JsonConvert.DeserializeObject<InstallationScheduleModel>(File.ReadAllText(fp));
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// gets the schedule for updates
        /// </summary>
        /// <returns>schedule</returns>
        [HttpGet]
        [SwaggerResponse(HttpStatusCode.OK, null, typeof(InstallationScheduleModel))]
        public InstallationScheduleModel GetSchedule()
        {
            string fp = FolderManager.GetInstallationSchedulePath();

            if (File.Exists(fp))
            {
                return JsonConvert.DeserializeObject<InstallationScheduleModel>(File.ReadAllText(fp));
            }
            else
            {
                return null;
            }
        }

        [HttpPost]
        [SwaggerResponse(HttpStatusCode.OK, null, typeof(IEnumerable<string>))]
        public void PostCheckWinUpdates()
        {
            Log.Info("api/status/checkwinupdates");
            // The task is started without being awaited, so the request returns at once. Any
            // exception raised inside the task is never observed here.
            Task t = new Task(() =>
            {
                WindowsUpdateManager mgr = new WindowsUpdateManager();
                mgr.CheckForUpdates(false);
            });
            t.Start();
            // do not wait
        }

        [HttpGet]
        [SwaggerResponse(HttpStatusCode.OK, null, typeof(IEnumerable<string>))]
        public IEnumerable<string> GetLog()
        {
            string fp = Log.FilePath;
            if (File.Exists(fp))
            {
                // Splitting on Environment.NewLine and then reversing puts the newest lines first.
                // For example, "a\r\nb\r\n" splits into ["a","b",""] and is returned as
                // ["","b","a"].
                string[] lines = File.ReadAllText(fp).Split(new string[]{Environment.NewLine}, StringSplitOptions.None);
                return lines.Reverse<string>();
            }

            // Null when no log file exists.
            return null;
        }

        [HttpGet]
        [SwaggerResponse(HttpStatusCode.OK, null, typeof(IEnumerable<bool>))]
        public bool GetInternetConnectivity()
        {
            try
            {
                Log.Info("GetInternetConnectivity");
                if (!string.IsNullOrEmpty(InstallController.ProxyIP))
                {
                    // The proxy is only applied when one has been stored, in host:port form, for
                    // example with port 8080 as "…:8080".
                    ServiceImplementation.InstallationManager.SetProxy(InstallController.ProxyIP + ":" + InstallController.ProxyPort);
                }

                // Any response from the public site counts as connected. Any exception counts as
                // not connected, and so does a request that exceeds the 3000 ms timeout.
                Task<bool> t = new Task<bool>(delegate
                {
                    try
                    {
                        string url = "https://www.microsoft.com/";
                        int timeout = 3000;
                        var request = (HttpWebRequest)WebRequest.Create(url);
                        request.KeepAlive = false;
                        request.Timeout = timeout;
                        using (var response = (HttpWebResponse)request.GetResponse())
                        {
                            Log.Info("Got internet connectivity");
                            return true;
                        }
                    }
                    catch
                    {
                        Log.Info("No internet connectivity");
                        return false;
                    }
                });

                t.Start();
                // The outer wait shares the same 3000 ms limit. Because of this, a request that is
                // close to its own timeout can make the wait expire first, and the result is
                // false.
                if(!t.Wait(3000))
                {
                    Log.Info("Internet connectivity task timeout out");
                    return false;
                }
                else
                {
                    return t.Result;
                }

            }
            catch
            {
                Log.Info("No internet connectivity");

            }
            finally
            {
                // Runs on every path, including the early returns, so the proxy never remains set
                // after the probe.
                ServiceImplementation.InstallationManager.SetProxy(null);
            }

            // Reached only after the outer catch has swallowed an exception.
            return false;
        }
    }
}
