/*
 * Runs a Windows service that, on start, enables TLS 1.2 when allowed, re-imports an HTTPS
 * certificate and handles first-install and hand-off cases, then initializes three static managers
 * in a fixed order. After that it opens a self-hosted Web API with Swagger docs, publishes an mDNS
 * record and resumes any pending installation. OnStart is a run of guarded sections, and several
 * of them end early through return or Environment.Exit, so the HTTP server is not opened in those
 * cases. Service state lives in RegistryAccess status values: OnStart reads them to decide whether
 * to serve and whether to go idle, and OnStop and OnShutdown set them to stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.IO;
using System.Configuration;
using System.Web.Http;
using System.Web;
using System.Web.Http.SelfHost;
using Microsoft.Win32;
using LLEAPSimulatorUpdateService.Firmware;
using LLEAPSimulatorUpdateService.Framework;
using LLEAPSimulatorUpdateService.Models;
using System.Net;
using System.Runtime.InteropServices;
using System.Net.Http;
using Swashbuckle.Application;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Diagnostics;
using System.Reflection;

namespace LLEAPSimulatorUpdateService
{
    /// <summary>
    /// The attribute holds the install-time settings: automatic start, dependencies on the WMI and
    /// TCP/IP services, and the account the service runs under.
    /// </summary>
    [WindowsService("LLEAPSimulatorUpdateService",
        DisplayName = "LLEAPSimulatorUpdateService",
        Description = "LLEAP Simulator Update Service",
        EventLogSource = "LLEAPSimulatorUpdateService",
        ServiceDependsOn = new[] { "winmgmt", "Tcpip"},
        UserName = @".\Administrator",
        Password = "ADMIN_PASSWORD_PLACEHOLDER",
        StartMode = ServiceStartMode.Automatic)]
    public class ServiceImplementation : IWindowsService, IDisposable
    {
        // The managers are static, so they exist once per process, and the static properties hand
        // out those same instances; OnStart wires them together later through their Initialize
        // calls.
        private static InstallationManager _installationManager = new InstallationManager();
        public static InstallationManager InstallationManager => _installationManager;

        // Must not be used before the firmware manager is initialized, because its Initialize
        // takes the firmware manager as input.
        private static ModuleStatusManager _moduleStatusManager = new ModuleStatusManager();
        public static ModuleStatusManager ModuleStatusManager => _moduleStatusManager;

        // Talks to the baseboard; OnStop and OnShutdown disconnect it.
        private static FirmwareManager _firmwareManager = new FirmwareManager();
        public static FirmwareManager FirmwareManager => _firmwareManager;

        // Created only by OnStart and released in OnStop or OnShutdown; stays null when OnStart
        // returns before the server section.
        HttpSelfHostServer _server;
        // Set once in OnStart and released only by Dispose.
        MDNSPublisher _bonjour;

        // Relative path that OnStart joins to the disk manager's config folder.
        const string TLS_CONFIG_PATH = @"zalrevel\security\tls.txt";

        // Releases only the mDNS publisher; the HTTP server is released in OnStop and OnShutdown
        // instead.
        public void Dispose()
        {
            if (_bonjour != null)
            {
                _bonjour.Dispose();
                _bonjour = null;
            }
        }

        public void OnStart(string[] args)
        {
            //' Ensure the operating system enables TLS 1.2 protocol if possible.
            string TLS12_CONFIG_FILENAME = Path.Combine(UpdateService.DiskManager.GetConfigPath(), TLS_CONFIG_PATH);
            // Enables the protocols when the OS major version is 10 or higher, or when the config
            // file's trimmed text is exactly "1.2"; for example, an OS reporting major version 6
            // needs the file. string.Compare returns 0 only for equal strings.
            if (10 <= Environment.OSVersion.Version.Major || (File.Exists(TLS12_CONFIG_FILENAME) && 0 == string.Compare(File.ReadAllText(TLS12_CONFIG_FILENAME).Trim(), "1.2")))
            {
                UpdateService.Log.Info("Enabling TLS 1.2");
                //' Enable TLS 1.2 first, which is NOT supported on some older 32-bit platforms.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }

            // SSL CERTIFICATE //
            try
            {
                // Certificate path under the 32-bit Program Files folder; if the file is missing,
                // the import is skipped and only a log line is written.
                string certFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Zalrevel Medical", "SimSW Server", "LLEAPSimulatorUpdateService", "https.pfx");
                if( File.Exists(certFileName))
                {
                    UpdateService.Log.Info("Re-applying self signed cert: " + certFileName);
                    
                    // Runs certutil through cmd.exe with -f, so an already imported certificate is
                    // overwritten. Standard output is redirected so failures can be logged.
                    Process process = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = "cmd.exe",
                            Arguments = "/C certutil -f -p PFX_PASSWORD_PLACEHOLDER -importpfx \"" + certFileName + "\"",
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            CreateNoWindow = true
                        }
                    };
                    process.Start();

                    string output = "";
                    // Reads output line by line until the stream ends; the lines are joined
                    // without separators.
                    while (!process.StandardOutput.EndOfStream)
                    {
                        output += process.StandardOutput.ReadLine();
                    }
                    // A non-zero exit code is only logged, so a failed import never stops startup.
                    if (process.ExitCode != 0)
                    {
                        UpdateService.Log.Info("Error:  " + output);
                    }                    
                }
                else
                {
                    UpdateService.Log.Info("Unable to find installed self-signed certificate");
                }
            }
            catch (Exception e)
            {
                UpdateService.Log.Error(e, "Error setting certificate");
            }

            // ARGS //
            try
            {
                // Unlike the OnStart args, Environment.GetCommandLineArgs returns the arguments
                // the process itself was launched with.
                string[] cmd_args = Environment.GetCommandLineArgs();
                foreach (string arg in cmd_args)
                {
                    if (arg == "-install")
                    {
                        UpdateService.Log.Info("Exiting after install has been performed");
                        // Ends the whole process at once, so none of the later sections run.
                        Environment.Exit(0);
                    }
                }

                UpdateService.Log.Info("Starting LLEAPSimulatorUpdateService");
                UpdateService.Log.Info("Download folder is " + FolderManager.GetDownloadArea());

                // On first run after install of Fairfield, perform firstinstall to clear out service status etc.
                if (!File.Exists(Path.Combine(FolderManager.GetDownloadArea(), "first-install.done")) 
                    && UpdateService.DiskManager.IsRunningOnSOM
                    )
                {


                    // Reached only when the marker file in the download area is missing and the
                    // disk manager reports running on SOM; the marker presumably gets written by
                    // the first-install child process.
                    UpdateService.Log.Info("Unable to find 'first-install.done' file");
                    UpdateService.Log.Info("Trying to connect to baseboard to check that it's available");
                    //Give it a chance to connect to main port for dummy test
                    if (UpdateService.BaseboardClient.Instance.MakeConnection(IPAddress.Parse((string)ConfigurationManager.AppSettings.Get("BaseBoardIP")), int.Parse((string)ConfigurationManager.AppSettings.Get("BaseBoardMainPort"))))
                    {
                        // The main-port connection serves only as a reachability probe and is
                        // closed before the service port is tried.
                        UpdateService.BaseboardClient.Instance.Disconnect();
                        
                        UpdateService.Log.Info("Got connection to main port. Now wait until we get connection on service port");

                        //also make a connection on the service port before FirmwareManager
                        for (int i = 0; i < 20; i++)
                        {
                            // Up to 20 attempts with 5 s pauses, so about 100 s at most; after the
                            // last failure the code still goes on to the first install.
                            try
                            {
                                if (UpdateService.BaseboardClient.Instance.MakeConnection(IPAddress.Parse((string)ConfigurationManager.AppSettings.Get("BaseBoardIP")), int.Parse((string)ConfigurationManager.AppSettings.Get("BaseBoardServicePort"))))
                                {
                                    UpdateService.Log.Info("Got connection on service port");
                                    break;
                                }
                            }
                            catch
                            {
                                UpdateService.Log.Info("Unable to connect baseboard on service port");
                            }
                            // The pause also follows a connection call that returned false without
                            // throwing, so each failed attempt waits the same time.
                            System.Threading.Thread.Sleep(5000);
                        }


                        // Written before the child process is started.
                        InstallationManager.WriteWindowsUpdateFile();

                        UpdateService.Log.Info("Try to perform firstinstall");
                        // Starts this same executable with -firstinstall and blocks OnStart until
                        // that process exits.
                        var process = Process.Start(Assembly.GetEntryAssembly().Location, "-firstinstall");
                        process.WaitForExit();
                    }
                    else
                    {
                        UpdateService.Log.Info("Failed to connect to baseboard so don't call first-install");
                    }
                }
            }
            catch (Exception e)
            {
                // Failures in the argument check or the first install are logged, and startup
                // continues.
                UpdateService.Log.Error(e, "Error performing first install");
            }

            // PREVIOUS SOM VERSIONS //
            try
            {
                //does an installed file exists that is marked as an old version?
                string somVersionFilename = "c:\\program files\\Zalrevel Medical\\SimSW Server\\ServerApplication\\ri\\ver.txt";
                // Version.Parse throws on malformed text; the catch below logs it and startup
                // continues as if no old version were installed.
                if (File.Exists(somVersionFilename))
                {
                    var versionText = File.ReadAllText(somVersionFilename).Trim();
                    var version = Version.Parse(versionText);
                    // For example, "7.4.1" has major version 7, so the status is set to idle and
                    // the process exits, while "8.0" goes on.
                    if (version.Major < 8)
                    {
                        UpdateService.Log.Info("Found old SOM installation: " + versionText);
                        //then immediately write status that we are idling, then exit so that the legacy can take over.
                        RegistryAccess.SetServiceStatus(ServiceStatusEnum.idle);

                        UpdateService.Log.Info("Setting idle and exiting to allow old UpdateService to handle updates");
                        Environment.Exit(0);
                    }
                }
            }
            catch (Exception e)
            {
                UpdateService.Log.Error(e, "Error getting SOM install version");
            }

            // RECOVERY DISK RECOVERY //
            if (UpdateService.WindowsPlatformManager.GetPlatformStatic() != UpdateService.PlatformEnum.Win10)
            {
                // The recovery check is made only when the platform is not Win10.
                try
                {
                    //are we coming back from recovery disc?
                    using RegistryKey registryEntry = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Zalrevel Medical\\SimMan3G");
                    if (registryEntry != null)
                    {
                        string[] registryValues = registryEntry.GetValueNames();
                        foreach (string value in registryValues)
                        {
                            // Only the presence of the value name counts; its data is never read.
                            if (value.Equals("RebootAndCommit"))
                            {
                                UpdateService.Log.Info("Found RebootAndCommit from recovery disk");

                                //then immediately write status that we are idling, then exit so that the legacy can take over.
                                RegistryAccess.SetServiceStatus(ServiceStatusEnum.idle);

                                UpdateService.Log.Info("Set idle and run silently");
                                // Returning here leaves the HTTP server and mDNS unstarted, while
                                // the process keeps running.
                                return;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    UpdateService.Log.Error(e, "Error looking for recovery disk registry entry");
                }
            }

            // BREAK OUT BEFORE STARTING HTTP SERVER //
            if (RegistryAccess.GetServiceStatus() == ServiceStatusEnum.commit_and_reboot_into_protected)
            {
                // No managers, server or mDNS are started while this status is set.
                UpdateService.Log.Info("Waiting for reboot, so just do nothing");

                return;
            }

            // INITIALIZE MANAGERS //
            UpdateService.Log.Info("Initializing managers");

            string ip = null;
            foreach (var arg in args)
            {
                if (arg.StartsWith("-ip:"))
                    ip = arg.Substring("-ip:".Length);
            }

            // The wait comes from config with a 3000 ms default and is read once for the log and
            // once for the sleep.
            UpdateService.Log.Info("Startup baseboard waiting: " + FirmwareManager.GetConfigInt("pre_initialize_wait", 3000) + " ms");
            System.Threading.Thread.Sleep(FirmwareManager.GetConfigInt("pre_initialize_wait", 3000));

            //Either one of us needs to make sure that the scheduled updates are up to date
            _installationManager.CheckForUsermode();

            //firmware manager access baseboard and installation manager needs the info
            _firmwareManager.Initialize(ip, InstallationManager.NeedToRestartProcessToInstall(false) || InstallationManager.GotLLEAPAsScheduledContent());

            //module status manager only allowed use after the firmware manager
            _moduleStatusManager.Initialize(_firmwareManager);
            
            //pass the references
            _installationManager.Initialize(_firmwareManager, _moduleStatusManager);
            // Called after the managers are initialized, so the log shows the addresses in place
            // when the API opens.
            LogIP();

            // REST CONFIG / ROUTES / FORMATTER / SWAGGER //
            UpdateService.Log.Info("Initialize endpoints");
            // The endpoint string comes from appSettings. UpdateBonjourRecords parses the same
            // setting for its port. The upload limit set next is 200*1024*1000 = 204,800,000
            // bytes.
            var config = new HttpSelfHostSecureConfiguration((string)ConfigurationManager.AppSettings["endpoint"]);
            //make sure we support the biggest possible upload
            config.MaxReceivedMessageSize = 200 * 1024 * 1000;

            UpdateService.Log.Info("Add routes");
            // An empty route template maps the site root to Home/Index.
            UpdateService.Log.Info("Home");
            //home
            config.Routes.MapHttpRoute("api/home", "", new
            {
                controller = "Home",
                action = "Index",
                id = RouteParameter.Optional
            });

            UpdateService.Log.Info("api/status");
            //status
            config.Routes.MapHttpRoute("StatusGet", "api/status", new
            {
                controller = "Status",
                action = "Get"
            });
            // Only the {idmodule} segment varies; the literal status routes around it each map to
            // their own action.
            config.Routes.MapHttpRoute("StatusGetModuleCallback", "api/status/module/{idmodule}", new
            {
                controller = "Status",
                action = "GetModuleStatus"
            });
            config.Routes.MapHttpRoute("StatusGetLastInstall", "api/status/lastinstall", new
            {
                controller = "Status",
                action = "GetLastInstall"
            });
            config.Routes.MapHttpRoute("StatusGetSchedule", "api/status/schedule", new
            {
                controller = "Status",
                action = "GetSchedule"
            });
            config.Routes.MapHttpRoute("StatusGetLog", "api/status/log", new
            {
                controller = "Status",
                action = "GetLog"
            });
            config.Routes.MapHttpRoute("StatusGetInternetConnectivity", "api/status/internet", new
            {
                controller = "Status",
                action = "GetInternetConnectivity"
            });
            config.Routes.MapHttpRoute("StatusPostCheckWinUpdates", "api/status/checkwinupdates", new
            {
                controller = "Status",
                action = "PostCheckWinUpdates"
            });

            UpdateService.Log.Info("api/install");
            //install
            config.Routes.MapHttpRoute("InstallStart", "api/install/start", new
            {
                controller = "Install",
                action = "StartInstall"
            });
            // The bare api/install/start path matches the InstallStart route above, and paths with
            // one more segment reach this route, which passes it as idmodules.
            config.Routes.MapHttpRoute("InstallStartModule", "api/install/start/{idmodules}", new
            {
                controller = "Install",
                action = "StartInstallModule"
            });
            config.Routes.MapHttpRoute("InstallStartWindowsUpdate", "api/install/windowsupdate", new
            {
                controller = "Install",
                action = "StartWindowsUpdate"
            });
            config.Routes.MapHttpRoute("InstallSetInternetProxy", "api/install/setinternetproxy", new
            {
                controller = "Install",
                action = "SetInstallationInternetProxy"
            });
            config.Routes.MapHttpRoute("EnableServiceModeUpdates", "api/install/enableservicemodeupdates", new
            {
                controller = "Install",
                action = "EnableServiceModeUpdates"
            });
            config.Routes.MapHttpRoute("InstallClearSchedule", "api/install/clearschedule", new
            {
                controller = "Install",
                action = "ClearSchedule"
            });

            // The three upload routes share the {idpackage} segment and differ only in the last
            // literal segment, which picks the action.
            UpdateService.Log.Info("api/upload");
            //upload
            config.Routes.MapHttpRoute("UploadDeleteCallback", "api/upload/{idpackage}/delete", new
            {
                controller = "Upload",
                action = "Delete"

            });
            config.Routes.MapHttpRoute("UploadManifestCallback", "api/upload/{idpackage}/manifest", new
            {
                controller = "Upload",
                action = "UploadManifest"
            });
            config.Routes.MapHttpRoute("UploadPayloadCallback", "api/upload/{idpackage}/payload", new
            {
                controller = "Upload",
                action = "UploadPayload"
            });

            UpdateService.Log.Info("Setting formatter");
            // Lets the JSON formatter answer requests that accept text/html, such as those from a
            // browser, so they get JSON instead of a content-negotiation failure.
            config.Formatters.JsonFormatter.SupportedMediaTypes.Add(new MediaTypeHeaderValue("text/html"));


            //swagger docs
            UpdateService.Log.Info("Register swagger");
            // Static Swagger setup is done before the per-configuration Swagger options are given.
            SwaggerConfig.Register();
            config.EnableSwagger(c =>
            {
                // Errors inside the options callback are logged and swallowed, so a Swagger setup
                // fault does not end startup.
                try
                {
                    c.SingleApiVersion("v1", "LLEAPSimulatorUpdateService.API");
                    c.DescribeAllEnumsAsStrings(true);

                    //enable file upload support
                    c.OperationFilter<App_Start.FileOperationFilter>();

                    //enable descriptions
                    SwaggerConfig.LoadDescription(c);
                }
                catch (Exception e)
                {
                    UpdateService.Log.Error(e, "Error while setting up swagger");
                }



            }).EnableSwaggerUi();

            // START HTTP SERVER //
            if (_server == null)
            {
                // A server is built only when none exists yet.
                UpdateService.Log.Info("Start server");

                // Under Mono the HTTP channel listener's first accept can end before its caller
                // reads the accept's result, so the open faults with a NullReferenceException
                // (seen on one core or a busy machine). Such a server is closed and a new one
                // opened, a few times at most.
                for (int attempt = 1; ; attempt++)
                {
                    // Each attempt builds a new server from the same configuration. The filter
                    // retries only a NullReferenceException inside the AggregateException while
                    // attempt is below 5, so the fifth failure, or any other exception, leaves
                    // OnStart.
                    _server = new HttpSelfHostServer(config);
                    try
                    {
                        _server.OpenAsync().Wait();
                        break;
                    }
                    catch (AggregateException e) when (e.InnerException is NullReferenceException && attempt < 5)
                    {
                        UpdateService.Log.Error(e, "Error opening http server, reopening it");
                        // The faulted instance is closed and disposed before the next one replaces
                        // it in _server.
                        _server.CloseAsync().Wait();
                        _server.Dispose();
                    }
                }
            }

            // BONJOUR //
            UpdateService.Log.Info("Setting up bonjour");
            if (_bonjour == null)
            {
                // The publisher is created once; UpdateBonjourRecords fills its records and
                // announces the HTTP port.
                _bonjour = new MDNSPublisher(MDNSServices.mZalrevelDNSTypes.SimSW);
                UpdateBonjourRecords();
            }

            // START INSTALLATION AUTO FLOW IF NECESSARY //

            // Run when version checking is on
            if (!_firmwareManager.SkippedVersionCheck)
            {
                // Flags read from the firmware manager's board list, used to decide whether any
                // hardware is present.
                bool nobaseboardboard = false;
                bool nonodeboard = false;
                bool fairfield = false;

                foreach (var fw in _firmwareManager.FirmwareBoards)
                {
                    // The BaseBoardFFS entry is skipped entirely.
                    if (fw.id != FirmwareDefines.FirmwareBoardType.BaseBoardFFS)
                    {
                        if (fw.id == FirmwareDefines.FirmwareBoardType.BaseBoard)
                        {
                            // The baseboard counts as absent when both its boot and software
                            // versions are empty.
                            nobaseboardboard = string.IsNullOrEmpty(fw.boot_version) && string.IsNullOrEmpty(fw.software_version);

                            Version swVersion = null;
                            if (Version.TryParse(fw.software_version, out swVersion))
                            {
                                // For example, software version "3.1.0" sets fairfield to true and
                                // "2.9" leaves it false; an unparsable version also leaves it
                                // false.
                                fairfield = swVersion.Major >= 3;
                            }
                        }
                        else
                        {
                            // Despite its name, nonodeboard becomes true as soon as any other
                            // board reports a boot or software version, and it stays true.
                            nonodeboard |= !string.IsNullOrEmpty(fw.boot_version) || !string.IsNullOrEmpty(fw.software_version);
                        }
                    }
                }

                // Return no board if neither is present or on Fairfield.
                if (nobaseboardboard || (fairfield && !nonodeboard))
                {
                    //Set status to Idle if we are not using any network... then we are most probably running on a VM without any baseboard
                    UpdateService.Log.Info("No baseboard detected, or no node board detected");

                    // use_ip ends up true only when no Ethernet or Wi-Fi IPv4 address equals the
                    // firmware manager's address. If the outer enumeration throws, it stays false.
                    bool use_ip = false;
                    try
                    {
                        bool using_ip = false;
                        foreach (NetworkInterface I in NetworkInterface.GetAllNetworkInterfaces())
                        {
                            try
                            {
                                if (I.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                                    I.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                                {
                                    foreach (UnicastIPAddressInformation UII in I.GetIPProperties().UnicastAddresses)
                                    {
                                        if (UII.Address.AddressFamily == AddressFamily.InterNetwork)
                                        {
                                            // IPAddress.Equals compares address values, not object
                                            // identity.
                                            if (UII.Address.Equals(_firmwareManager.m_IPAdress))
                                            {
                                                using_ip = true;
                                                // The break leaves only the address loop; the
                                                // remaining adapters are still scanned, but using_ip
                                                // stays true.
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                UpdateService.Log.Error(e, "Error iterating network interfaces (inside)");
                            }
                        }
                        use_ip = !using_ip;
                    }
                    catch (Exception e)
                    {
                        UpdateService.Log.Error(e, "Error iterating network interfaces (outside)");
                    }
                    
                    // When a local adapter holds the baseboard address, or the enumeration failed,
                    // each board is marked with a skipped-communication error, the service goes
                    // idle, and OnStart ends. Otherwise the code goes on to the installation check
                    // as if running on a virtual machine.
                    if (!use_ip)
                    {
                        foreach (var fw in _firmwareManager.FirmwareBoards)
                        {
                            // The status entry is keyed by the board id's enum name, and the
                            // lambda changes only its action error field.
                            _moduleStatusManager.UpdateStatus(fw.id.ToString(), (o) => { o.action_error = ModuleStatusModel.Error_SkippedCommunicationProblem; });
                        }

                        SetIdle();
                        // Returning here skips the installation continuation below.
                        return;
                    }
                    else
                    {
                        UpdateService.Log.Info("Running on virtual machine (no baseboard network adapter available)");
                    }
                }
            }

            UpdateService.Log.Info("Check if we should continue any installation");
            try
            {
                // The callback gets the installation result. ShutDown stops this service.
                // Otherwise, unless the registry shows one of three reboot states, the service
                // goes idle and starts a Windows update check.
                InstallationManager.ContinueInstallation( (res) =>
                {
                    if (res == InstallationManager.InstallationStatusResult.ShutDown)
                    {
                        UpdateService.Log.Info("Stopping own service");
                        try
                        {
                            // Asks the service control manager through sc to stop this service;
                            // the process is killed only if starting sc itself throws.
                            Process.Start("sc", "stop LLEAPSimulatorUpdateService");
                        }
                        catch (Exception e)
                        {
                            UpdateService.Log.Info("Unable to stop service, so just kill it");
                            Process.GetCurrentProcess().Kill();
                        }
                    }
                    else if (RegistryAccess.GetServiceStatus() != ServiceStatusEnum.reboot_into_protected && 
                        RegistryAccess.GetServiceStatus() != ServiceStatusEnum.commit_and_reboot_into_protected &&
                        RegistryAccess.GetServiceStatus() != ServiceStatusEnum.reboot_into_update)
                    {
                        // Reached only when no reboot state is pending, so going idle cannot
                        // overwrite a status a reboot depends on.
                        UpdateService.Log.Info("All done, now idle");
                        SetIdle();

                        // A new WindowsUpdateManager is created for each check.
                        WindowsUpdateManager WUM = new WindowsUpdateManager();
                        WUM.CheckForUpdates(true);
                    }
                    else
                    {
                        UpdateService.Log.Info("All done, waiting for reboot");
                    }
                }, false, true);
            }
            catch (Exception e)
            {
                UpdateService.Log.Error(e, "Exception when checking for continued installation");
                // Uses the same three-state guard as the callback, so an exception does not
                // replace a pending reboot status with idle.
                if (RegistryAccess.GetServiceStatus() != ServiceStatusEnum.reboot_into_protected &&
                    RegistryAccess.GetServiceStatus() != ServiceStatusEnum.commit_and_reboot_into_protected &&
                    RegistryAccess.GetServiceStatus() != ServiceStatusEnum.reboot_into_update)
                {
                    SetIdle();
                }
            }
        }

        // Holds the installation manager's poll-timer lock for about 30 s. The timer is disabled,
        // idle is written, and the timer is enabled again after the sleep. Callers block for those
        // 30 s, and any other code locking the same object waits too.
        private void SetIdle()
        {
            lock (InstallationManager._infoPollTimerLock)
            {
                InstallationManager._infoPollTimer.Enabled = false;

                RegistryAccess.SetServiceStatus(ServiceStatusEnum.idle);
                UpdateService.Log.Info("Sleep a bit to hold the lock while ri_app to starts");
                System.Threading.Thread.Sleep(30000);

                InstallationManager._infoPollTimer.Enabled = true;
                UpdateService.Log.Info("Enable polling again");
            }
        }

        // Logs each IPv4 address of the Ethernet and Wi-Fi adapters. A failure on one adapter is
        // logged and the others are still listed.
        private void LogIP()
        {
            try
            {
                //log all IP
                foreach (NetworkInterface I in NetworkInterface.GetAllNetworkInterfaces())
                {
                    try
                    {
                        if (I.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                            I.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                        {
                            foreach (UnicastIPAddressInformation UII in I.GetIPProperties().UnicastAddresses)
                            {
                                if (UII.Address.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    UpdateService.Log.Info("IP: " + UII.Address.ToString());
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        UpdateService.Log.Error(e, "Error iterating network interfaces (inside)");
                    }
                }
            }
            catch (Exception e)
            {
                UpdateService.Log.Error(e, "Error iterating network interfaces (outside)");
            }
        }

        // Tears down in order: HTTP server, baseboard connection, installation abort, and then the
        // stopped status. Each step has its own try, so a failure does not skip later steps. The
        // final registry write has no guard.
        public void OnStop()
        {
            UpdateService.Log.Info("Service OnStop");

            try
            {
                if (_server != null)
                {
                    _server.Dispose();
                    _server = null;
                }
            }
            catch (Exception e)
            {
                UpdateService.Log.Error(e, "Error disposing http server");
            }

            try
            {
                if (_firmwareManager != null)
                {
                    _firmwareManager.Disconnect(false);
                }
            }
            catch (Exception e)
            {
                UpdateService.Log.Error(e, "Error disconnecting from baseboard");
            }

            try
            {
                // Stop the timer and make sure no new installation is done
                InstallationManager.Abort();
            }
            catch (Exception e)
            {
                UpdateService.Log.Error(e, "Error aborting installation manager");
            }

            RegistryAccess.SetServiceStatus(ServiceStatusEnum.stopped);
        }

        // Pause only logs; the server and managers keep running.
        public void OnPause()
        {
            UpdateService.Log.Info("Service OnPause");
        }

        public void OnContinue()
        {
            UpdateService.Log.Info("Service OnContinue");
        }

        // Same teardown as OnStop, but first notifies the installation manager and finally ends
        // the process with Environment.Exit(0).
        public void OnShutdown()
        {
            if (_installationManager != null)
            {
                _installationManager.OnShutdown();
            }

            UpdateService.Log.Info("Service OnShutdown");

            try
            {
                if (_server != null)
                {
                    _server.Dispose();
                    _server = null;
                }
            }
            catch (Exception e)
            {
                UpdateService.Log.Error(e, "Error disposing http server");
            }

            try
            {
                if (_firmwareManager != null)
                {
                    _firmwareManager.Disconnect(false);
                }
            }
            catch (Exception e)
            {
                UpdateService.Log.Error(e, "Error disconnecting from baseboard");
            }

            try
            {
                // Stop the timer and make sure no new installation is done
                InstallationManager.Abort();
            }
            catch (Exception e)
            {
                UpdateService.Log.Error(e, "Error aborting installation manager");
            }

            RegistryAccess.SetServiceStatus(ServiceStatusEnum.stopped);

            // Ends the process as soon as the stopped status is written.
            Environment.Exit(0);
        }

        // Custom commands are only logged; no command number has an effect.
        public void OnCustomCommand(int command)
        {
            UpdateService.Log.Info("Service OnCustomCommand: " + command);
        }

        private void UpdateBonjourRecords()
        {
            if (_bonjour != null)
            {
                if (_bonjour.Records == null)
                {
                    _bonjour.Records = new Dictionary<string, string>();
                }

                _bonjour.Records["sec"] = "ss,ba";

                var endPoint = (string)ConfigurationManager.AppSettings["endpoint"];
                endPoint = endPoint.Substring(endPoint.LastIndexOf(":") + 1);

                try
                {
                    _bonjour.RefreshLocalService(int.Parse(endPoint));
                }
                catch (Exception ex)
                {
                    UpdateService.Log.Error(ex.ToString());
                }
            }
        }
    }
}
