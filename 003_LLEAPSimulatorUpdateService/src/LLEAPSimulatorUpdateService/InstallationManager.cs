using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using LLEAPSimulatorUpdateService.Exceptions;
using LLEAPSimulatorUpdateService.Firmware;
using LLEAPSimulatorUpdateService.Models;
using Newtonsoft.Json;
using UpdateService;

namespace LLEAPSimulatorUpdateService
{
    /// <summary>
    /// Carries out installations: builds the schedule of the modules to install, saves it, and
    /// runs its steps one at a time in the background, showing each module's progress through
    /// the ModuleStatusManager. A schedule left by a restart is resumed by ContinueInstallation.
    /// It also runs Windows Update, keeps the reservation that clients make before they upload,
    /// and polls the baseboard's power state.
    /// </summary>
    public class InstallationManager
    {
        public enum InstallationStatusResult
        {
            NothingToContinue,
            Completed,
            ShutDown
        }

        /// <summary>
        /// Keeps ModuleStatusManager.IsConnectedToPower current; whoever holds the lock keeps it
        /// from reaching the baseboard.
        /// </summary>
        public static readonly System.Timers.Timer _infoPollTimer = new System.Timers.Timer(5000);
        public static readonly object _infoPollTimerLock = new object();

        private FirmwareManager _firmwareManager;
        private ModuleStatusManager _moduleStatusManager;
        private readonly object _lock = new object();
        private Thread _worker;
        private volatile bool _abort;
        private DateTime _reservedUntil = DateTime.MinValue;
        private string _proxy;

        public ServicingStatus ServicingStatus { get; } = new ServicingStatus();

        private bool IsInstalling
        {
            get { return _worker != null && _worker.IsAlive; }
        }

        private bool IsReserved
        {
            get { return DateTime.Now < _reservedUntil; }
        }

        public void Initialize(FirmwareManager firmwareManager, ModuleStatusManager moduleStatusManager)
        {
            _firmwareManager = firmwareManager;
            _moduleStatusManager = moduleStatusManager;
            _abort = false;
            _infoPollTimer.Elapsed -= PollInfo;
            _infoPollTimer.Elapsed += PollInfo;
            _infoPollTimer.Enabled = true;
        }

        private void PollInfo(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!Monitor.TryEnter(_infoPollTimerLock))
                return;
            try
            {
                // The baseboard is left alone while an installation or a client uses it.
                if (!IsInstalling && !IsReserved)
                    _moduleStatusManager.IsConnectedToPower = _firmwareManager.PollIsConnectedToPower();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error polling the baseboard");
            }
            finally
            {
                Monitor.Exit(_infoPollTimerLock);
            }
        }

        #region Start-up
        /// <summary>
        /// A saved schedule with nothing left to run is finished: its result is written and the
        /// schedule removed, so that the service starts in user mode.
        /// </summary>
        public void CheckForUsermode()
        {
            var schedule = InstallationSchedule.Load();
            if (schedule != null && schedule.scheduled.Count == 0)
            {
                Log.Info("Finishing an installation schedule with nothing left to run");
                Finish(schedule);
            }
        }

        /// <summary>
        /// Whether a saved schedule still has steps that this process must run after a restart:
        /// software packages, and firmware too when includeFirmware is set.
        /// </summary>
        public bool NeedToRestartProcessToInstall(bool includeFirmware)
        {
            var schedule = InstallationSchedule.Load();
            return schedule != null && schedule.scheduled.Any(step => includeFirmware || !IsFirmware(step.idmodule));
        }

        public bool GotLLEAPAsScheduledContent()
        {
            var schedule = InstallationSchedule.Load();
            return schedule != null && schedule.scheduled.Any(step => step.idmodule == ModuleStatusManager.Module_LLEAP);
        }

        /// <summary>
        /// Records when Windows Update was last run (GET api/status reports it).
        /// </summary>
        public void WriteWindowsUpdateFile()
        {
            Directory.CreateDirectory(FolderManager.GetDownloadArea());
            File.WriteAllText(Path.Combine(FolderManager.GetDownloadArea(), "winupdate.txt"), DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));
        }

        /// <summary>
        /// Resumes a saved schedule in the background; the callback gets the result when it
        /// ends, or at once when there is nothing to continue. Each step keeps the forced flag it
        /// was saved with; forceUpdate and inBackground are not read.
        /// </summary>
        public void ContinueInstallation(Action<InstallationStatusResult> callback, bool forceUpdate, bool inBackground)
        {
            var schedule = InstallationSchedule.Load();
            if (schedule == null || schedule.scheduled.Count == 0)
            {
                Log.Info("No installation to continue");
                callback(InstallationStatusResult.NothingToContinue);
                return;
            }
            Log.Info("Continuing installation of " + string.Join(", ", schedule.scheduled.Select(s => s.idmodule)));
            Run(schedule, callback);
        }
        #endregion

        #region Installation
        /// <summary>
        /// Schedules and starts the installation of the given modules, or of everything that may
        /// be installed when none are given.
        /// </summary>
        public void StartInstall(IEnumerable<string> idmodules)
        {
            lock (_lock)
            {
                if (IsInstalling)
                    throw new InstallationInProgressException();
                if (ServicingStatus.windows_update_running)
                    throw new WaitingForWindowsUpdateException();
                if (!string.IsNullOrEmpty(_moduleStatusManager.SimulationMaster))
                    throw new SimulationOngoingException();
                if (_moduleStatusManager.IsConnectedToPower == PowerStatusEnum.Disconnected)
                    throw new NotConnectedToPowerException();

                var schedule = new InstallationSchedule() { start = DateTime.Now, proxy = _proxy };
                if (idmodules == null)
                {
                    schedule.AddLLEAP(_firmwareManager, _moduleStatusManager);
                    schedule.AddNonLLEAP(_firmwareManager, _moduleStatusManager);
                    schedule.AddFirmware(_firmwareManager, _moduleStatusManager);
                }
                else
                {
                    foreach (string idmodule in idmodules)
                    {
                        var status = _moduleStatusManager.GetStatus(idmodule);
                        if (status == null)
                            continue;
                        if (!string.IsNullOrEmpty(status.action_in_progress))
                            throw new ModuleAlreadyPerfomingActionException(idmodule, status.action_in_progress);
                        InstallationSchedule.AddIfAvailable(_firmwareManager, _moduleStatusManager, schedule.scheduled, status);
                    }
                }
                if (schedule.scheduled.Count == 0)
                    throw new NoUpdatesAvailableToInstallException();

                schedule.Save();
                Run(schedule, null);
            }
        }

        private void Run(InstallationSchedule schedule, Action<InstallationStatusResult> callback)
        {
            _abort = false;
            _moduleStatusManager.InitializeSchedule(schedule);
            ThreadStart work = () =>
            {
                var result = Execute(schedule);
                if (callback != null)
                    callback(result);
            };
            _worker = new Thread(work) { IsBackground = true, Name = "Installation" };
            _worker.Start();
        }

        /// <summary>
        /// Runs the scheduled steps in order, saving the schedule after each one. After a
        /// software package that leaves steps behind, the process is restarted to run them.
        /// </summary>
        private InstallationStatusResult Execute(InstallationSchedule schedule)
        {
            while (schedule.scheduled.Count > 0 && !_abort)
            {
                var step = schedule.scheduled[0];
                _moduleStatusManager.UpdateStatus(step.idmodule, (status) =>
                {
                    status.action_in_progress = ModuleStatusModel.Action_Installing;
                    status.action_progress_percent = 0;
                    status.action_error = "";
                });
                step.error = ExecuteStep(step);
                schedule.scheduled.RemoveAt(0);
                schedule.executed.Add(step);
                schedule.Save();
                _moduleStatusManager.UpdateStatus(step.idmodule, (status) =>
                {
                    status.action_in_progress = ModuleStatusModel.Action_None;
                    status.action_progress_percent = 100;
                    status.action_error = step.error;
                    status.action_executed = true;
                });

                if (!IsFirmware(step.idmodule) && string.IsNullOrEmpty(step.error) && schedule.scheduled.Count > 0)
                {
                    Log.Info("Restarting to install the rest of the schedule");
                    return InstallationStatusResult.ShutDown;
                }
            }
            if (_abort)
                return InstallationStatusResult.ShutDown;

            // Boards that took new firmware report their new versions.
            if (schedule.executed.Any(step => IsFirmware(step.idmodule) && string.IsNullOrEmpty(step.error)))
            {
                _firmwareManager.Initialize(_firmwareManager.m_IPAdress.ToString());
                _moduleStatusManager.Initialize(_firmwareManager);
            }

            // Only a step that ran can need a reboot.
            if (schedule.executed.Any(step => string.IsNullOrEmpty(step.error)) && schedule.NeedReboot(_moduleStatusManager))
            {
                Log.Info("The installation needs a reboot");
                RegistryAccess.SetServiceStatus(ServiceStatusEnum.reboot_into_protected);
            }
            Finish(schedule);
            return InstallationStatusResult.Completed;
        }

        /// <summary>
        /// Installs one module; returns its error, or "" on success.
        /// </summary>
        private string ExecuteStep(SimulatorInstallationStep step)
        {
            var status = _moduleStatusManager.GetStatus(step.idmodule);
            Action<int> progress = (percent) => _moduleStatusManager.UpdateStatus(step.idmodule, (s) => { s.action_progress_percent = percent; });
            try
            {
                if (status.firmware_manifest != null)
                {
                    var manifest = status.firmware_manifest;
                    Log.Info("Installing firmware " + step.idmodule + " v " + manifest.version);
                    _firmwareManager.Install(_moduleStatusManager, step.idmodule, FolderManager.GetFirmwarePayloadPath(step.idmodule, manifest), manifest, progress, step.forced);
                    return "";
                }
                if (status.package_manifest == null)
                    return ModuleStatusModel.Error_NoManifest;

                var package = status.package_manifest;
                if (!_moduleStatusManager.VerifyPayload(step.idmodule, package))
                    return ModuleStatusModel.Error_UploadVerificationFail;

                string payload = FolderManager.GetPayloadFilePath(step.idmodule, package);
                Log.Info("Installing " + step.idmodule + " v " + package.version + " (" + package.payload_format + ")");
                progress(10);
                bool succeeded;
                switch (package.payload_format)
                {
                    case InstallationPackageManifest.PAYLOADFORMAT_NSIS:
                        ControlNSIS.Instance.saveInstallerTodisk(File.ReadAllBytes(payload));
                        succeeded = ControlNSIS.Instance.startInstall(package.payload_installer_title, "/S") != null;
                        break;
                    case InstallationPackageManifest.PAYLOADFORMAT_MSI:
                        succeeded = RunProcess("msiexec", "/i \"" + payload + "\" /qn /norestart") == 0;
                        break;
                    default:
                        succeeded = RunProcess(payload, "/S") == 0;
                        break;
                }
                return succeeded ? "" : ModuleStatusModel.Error_UpdateFail;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error installing " + step.idmodule);
                return ex.Message;
            }
        }

        private static int RunProcess(string fileName, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Writes the finished schedule as the installation result and removes the schedule.
        /// </summary>
        private static void Finish(InstallationSchedule schedule)
        {
            schedule.end = DateTime.Now;
            File.WriteAllText(FolderManager.GetInstallationResultPath(), JsonConvert.SerializeObject(schedule, Formatting.Indented));
            File.Delete(FolderManager.GetInstallationSchedulePath());
        }

        /// <summary>
        /// Whether a module id names a firmware board.
        /// </summary>
        internal static bool IsFirmware(string idmodule)
        {
            FirmwareDefines.FirmwareBoardType board;
            return Enum.TryParse(idmodule, out board);
        }

        /// <summary>
        /// Stops a running installation after its current step; the saved schedule keeps the rest.
        /// </summary>
        public void Abort()
        {
            _abort = true;
            _infoPollTimer.Enabled = false;
        }

        public void OnShutdown()
        {
            Abort();
            if (_worker != null)
                _worker.Join(TimeSpan.FromSeconds(20));
        }
        #endregion

        #region Windows Update
        /// <summary>
        /// Looks for Windows updates and, when there are some, installs them in the background.
        /// ServicingStatus shows the search's result and the progress.
        /// </summary>
        public void StartWindowsUpdate()
        {
            if (WindowsPlatformManager.GetPlatformStatic() != PlatformEnum.Win10)
                throw new OnlyAvailableOnWin10Exception();
            lock (_lock)
            {
                if (IsInstalling)
                    throw new InstallationInProgressException();
                if (ServicingStatus.windows_update_running)
                    throw new WaitingForWindowsUpdateException();
                ServicingStatus.windows_update_running = true;
            }

            var manager = new WindowsUpdateManager();
            WindowsUpdates updates = manager.CheckForUpdates(false);
            if (updates == null && File.Exists(manager.GetFilePath()))
                updates = JsonConvert.DeserializeObject<WindowsUpdates>(File.ReadAllText(manager.GetFilePath()));
            if (updates != null)
                ServicingStatus.windows_updates_available = new AvailableWindowsUpdatesSummary(updates);
            if (updates == null || updates.error != null || updates.available.Count == 0)
            {
                ServicingStatus.windows_update_running = false;
                throw new NoUpdatesAvailableToInstallException();
            }

            _worker = new Thread(() =>
            {
                var progress = ServicingStatus.windows_updates_progress;
                try
                {
                    manager.PerformUpdates((state, title, percent) =>
                    {
                        progress.searching = state == WindowsUpdateManager.WindowsUpdateStateEnum.search;
                        progress.downloading = state == WindowsUpdateManager.WindowsUpdateStateEnum.download;
                        progress.installing = state == WindowsUpdateManager.WindowsUpdateStateEnum.install;
                        progress.repairing = state == WindowsUpdateManager.WindowsUpdateStateEnum.repair;
                        progress.current_update_installing = title;
                        progress.progress = percent;
                    }, null);
                    WriteWindowsUpdateFile();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error running Windows Update");
                    ServicingStatus.windows_updates_available.error = ex.Message;
                }
                finally
                {
                    ServicingStatus.windows_update_running = false;
                }
            }) { IsBackground = true, Name = "WindowsUpdate" };
            _worker.Start();
        }
        #endregion

        #region Proxy and reservation
        /// <summary>
        /// The web proxy for what the service fetches from the internet ("host:port"); null or
        /// empty goes back to the system's.
        /// </summary>
        public void SetProxy(string proxy)
        {
            _proxy = proxy;
            WebRequest.DefaultWebProxy = string.IsNullOrEmpty(proxy) ? WebRequest.GetSystemWebProxy() : new WebProxy(proxy);
        }

        /// <summary>
        /// Reserves the service for a client for the given seconds, during which the baseboard
        /// is not polled.
        /// </summary>
        public void Prepare(int seconds)
        {
            if (IsInstalling)
                throw new InstallationInProgressException();
            _reservedUntil = DateTime.Now.AddSeconds(seconds);
        }

        /// <summary>
        /// Extends a reservation that is still running to at least the given seconds from now.
        /// </summary>
        public void ReserveExtend(int seconds)
        {
            if (IsReserved && _reservedUntil < DateTime.Now.AddSeconds(seconds))
                _reservedUntil = DateTime.Now.AddSeconds(seconds);
        }
        #endregion
    }
}
