/*
 * Builds and saves an ordered install plan for the simulator, held as the scheduled and executed
 * lists of steps, each naming a module id. Callers add steps from the status data in
 * ModuleStatusManager: AddLLEAP handles the LLEAP package and the firmware manifests it carries,
 * AddFirmware handles modules with a firmware manifest, and AddNonLLEAP handles one other package.
 * Each add goes through AddIfAvailable, which asks MayInstall and skips modules already listed or
 * with an action in progress. Save and Load keep the plan as indented JSON at a fixed path, and
 * NeedReboot reads the plan to decide whether a restart is due.
 */
using LLEAPSimulatorUpdateService.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

using System.IO;
using System.Xml;
using System.Xml.Serialization;

using LLEAPSimulatorUpdateService.Firmware;
using UpdateService;
using System.Web;

namespace LLEAPSimulatorUpdateService
{
    public class InstallationSchedule : InstallationScheduleModel
    {
        /// <summary>
        /// Checks both executed and scheduled, so a module already run under this plan is never
        /// scheduled again.
        /// </summary>
        private bool IsInList(string idmodule)
        {
            foreach (var existing in this.executed)
                if (existing.idmodule == idmodule)
                    return true;
            foreach (var existing in this.scheduled)
                if (existing.idmodule == idmodule)
                    return true;
            return false;
        }

        public void Save()
        {
            var path = FolderManager.GetInstallationSchedulePath();
            System.IO.File.WriteAllText(path, JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented));
        }
        /// <summary>
        /// Returns null when no plan file exists or when its contents fail to read or parse;
        /// ModuleStatusManager.InitializeSchedule treats null as nothing to resume.
        /// </summary>
        public static InstallationSchedule Load()
        {
            var path = FolderManager.GetInstallationSchedulePath();
            if (!System.IO.File.Exists(path)) return null;
            try
            {
                return JsonConvert.DeserializeObject<InstallationSchedule>(System.IO.File.ReadAllText(path));
            }
            catch
            {
                return null;
            }
        }

        public void AddLLEAP(FirmwareManager fwManager, ModuleStatusManager moduleStatusManager)
        {
            // Returns at once if LLEAP is already planned or done, which also leaves the embedded
            // firmware manifests untouched.
            if (IsInList(ModuleStatusManager.Module_LLEAP))
                return;

            // Adds the first LLEAP package and subsequent embedded firmware
            foreach (var module in moduleStatusManager.Modules)
            {
                if (module.idmodule == ModuleStatusManager.Module_LLEAP)
                {
                    AddIfAvailable(fwManager, moduleStatusManager, this.scheduled, module);

                    // After adding the OS, add firmwares included in this package, if available
                    if (module.package_manifest != null && module.package_manifest.firmware != null)
                    {
                        foreach (var includedFirmware in module.package_manifest.firmware)
                        {
                            var includedModule = moduleStatusManager.GetStatus(includedFirmware.identifier);
                            if (includedModule != null)
                            {
                                if (includedModule.firmware_manifest == null)
                                {
                                    try
                                    {
                                        // Only modules already in the status map that have no
                                        // firmware manifest of their own receive the one listed in
                                        // the package. This runs whether or not LLEAP itself was
                                        // scheduled above, and it lets a later AddFirmware call
                                        // schedule those boards.
                                        includedModule.firmware_manifest = includedFirmware;
                                    } catch (Exception ex) { Log.Error(ex, "Error adding embedded firmware to schedule"); }
                                }
                            }
                        }
                    }

                    // Stops after the first LLEAP entry.
                    break;
                }
            }
        }
        public void AddNonLLEAP(FirmwareManager fwManager, ModuleStatusManager moduleStatusManager)
        {
            // Adds the rest that doesn't require firmware updates
            foreach (var module in moduleStatusManager.Modules.OrderBy(o => o.idmodule))
            {
                if (module.idmodule == ModuleStatusManager.Module_LLEAP)
                    continue; // Already processed

                if (module.firmware_manifest != null)
                    continue; // Not supported non-OS packages including firmware

                if (IsInList(module.idmodule))
                    continue;

                // A module that MayInstall rejects is passed over for the next one.
                AddIfAvailable(fwManager, moduleStatusManager, this.scheduled, module);
                // only add 1
                if (IsInList(module.idmodule))
                    break;
            }
        }
        /// <summary>
        /// Unlike AddNonLLEAP, this schedules every eligible firmware module, in idmodule order.
        /// forceUpdate is passed on to MayInstall, where it allows any different version even if it
        /// is not newer.
        /// </summary>
        public void AddFirmware(FirmwareManager fwManager, ModuleStatusManager moduleStatusManager, bool forceUpdate = false)
        {
            if (moduleStatusManager.Modules != null)
            {
                Log.Info("Stepping through modules");

                // Adds the modules that have firmware updates
                foreach (var module in moduleStatusManager.Modules.OrderBy(o => o.idmodule))
                {
                    if (module.idmodule == ModuleStatusManager.Module_LLEAP)
                        continue; // OS package uses manifest info

                    if (module.firmware_manifest == null)
                        continue;

                    if (IsInList(module.idmodule))
                        continue;

                    AddIfAvailable(fwManager, moduleStatusManager, this.scheduled, module, forceUpdate);
                }
            }
        }
        /// <summary>
        /// Appends a step for module to list when MayInstall allows it and the module has no action
        /// in progress; base-board steps are inserted right after LLEAP instead of at the end.
        /// </summary>
        public static void AddIfAvailable(FirmwareManager fwManager, ModuleStatusManager moduleStatusManager, List<SimulatorInstallationStep> list, ModuleStatusModel module, bool forceUpdate = false)
        {
            if (!moduleStatusManager.MayInstall(fwManager, module.idmodule, forceUpdate))
            {
                Log.Info("Skip " + module.idmodule);
                return;
            }

            Log.Info("Add " + module.idmodule + " to schedule");

            var status = moduleStatusManager.GetStatus(module.idmodule);
            if (status != null && !String.IsNullOrEmpty(status.action_in_progress))
                return; // scheduled already

            var add = new SimulatorInstallationStep()
            {
                idmodule = module.idmodule,
            };
            // Install base board first, before the other boards
            if (module.idmodule == FirmwareDefines.FirmwareBoardType.BaseBoard.ToString())
            {
                // Example: with list [A, LLEAP, B], i reaches 2 at LLEAP, so the base board lands
                // at index 2, straight after LLEAP and before B. With no LLEAP entry, i ends at
                // list.Count and the step goes to the end.
                int i = 0;

                // find position before LLEAP
                foreach (var item in list)
                {
                    i++;
                    if (item.idmodule == ModuleStatusManager.Module_LLEAP)
                        break;
                }

                try
                {
                    list.Insert(i, add);
                }
                catch
                {
                    list.Insert(0, add); // this module will be installed first
                }
            }
            else
            {
                list.Add(add);
            }
        }
        /// <summary>
        /// Returns true when forceReboot is set, or when any scheduled or executed step names a
        /// module without a firmware manifest, that is a package install; a plan made only of
        /// firmware steps needs no reboot.
        /// </summary>
        public bool NeedReboot(ModuleStatusManager moduleStatusManager)
        {
            if (forceReboot == true)
                return true;
            if (scheduled != null)
            {
                foreach (var item in scheduled)
                {
                    // GetStatus must find each listed module, since its result is used directly.
                    if (moduleStatusManager.GetStatus(item.idmodule).firmware_manifest == null)
                        return true; // installing non-OS packages
                }
            }
            if (executed != null)
            {
                foreach (var item in executed)
                {
                    if (moduleStatusManager.GetStatus(item.idmodule).firmware_manifest == null)
                        return true; // installed non-OS packages
                }
            }

            return false;
        }
    }
}
