/*
 * Keeps one status record per module id in _map, covering LLEAP, third-party packages and firmware
 * boards, and decides what may be installed. Initialize fills the map from the LLEAP version file,
 * third-party XML manifests, the boards reported by FirmwareManager and the manifests found in the
 * download area, then restores action state from the saved InstallationSchedule. GetStatus,
 * SetStatus and UpdateStatus lock _map, and UpdateStatus creates a record on first use, so any id
 * passed to it exists afterwards. MayInstall and IsVersionSame compare installed and offered
 * versions for InstallationSchedule, and VerifyPayload checks a downloaded package's size, MD5 and
 * signature.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LLEAPSimulatorUpdateService.Models;
using System.IO;

using System.Xml.Serialization;
using UnifiedTools_CS;
using LLEAPSimulatorUpdateService.Firmware;
using System.Security.Cryptography;
using UpdateService;

namespace LLEAPSimulatorUpdateService
{
    public class ModuleStatusManager
    {
        /// <summary>
        /// Static field shared by all instances; it serves as the module id of the LLEAP package
        /// throughout.
        /// </summary>
        public static string Module_LLEAP = "LLEAP";
        /// <summary>
        /// Keyed by idmodule. Records made through UpdateStatus always carry the same idmodule as
        /// their key.
        /// </summary>
        public Dictionary<string, ModuleStatusModel> _map = new Dictionary<string, ModuleStatusModel>();
        public ModuleStatusManager ()
        {
            IsConnectedToPower = PowerStatusEnum.Unknown;
        }
        /// <summary>
        /// Order matters here: later sources overwrite the version and manifests that earlier ones
        /// set for the same id. The schedule is applied last, so its action state sits on the final
        /// records.
        /// </summary>
        public void Initialize(FirmwareManager firmwareManager)
        {
            // Get LLEAP version
            var somVersion = "";
            // If the version file is missing, LLEAP still gets a record, with an empty version.
            var verfile = @"c:\program files\Zalrevel Medical\SimSW Server\ServerApplication\ri\ver.txt";
            if (File.Exists(verfile))
            {
                somVersion = File.ReadAllText(verfile).Trim();
            }
            UpdateStatus(ModuleStatusManager.Module_LLEAP, (status) => { status.version = somVersion; });
            Log.Info("LLEAP version found: " + somVersion);

            // parse manifests
            foreach(var filename in Directory.GetFiles(FolderManager.GetThirdPartyApplicationManifestFolder(), "*.xml"))
            {
                try
                {
                    var serializer = new XmlSerializer(typeof(PatchProductInfo));
                    var xml = File.ReadAllText(filename);
                    // A manifest that fails to read or deserialize is written to the console and
                    // skipped; the remaining files are still read.
                    var info = (PatchProductInfo) serializer.Deserialize(new MemoryStream(Encoding.UTF8.GetBytes(xml)));

                    UpdateStatus(info.PatchName, (status) => { status.version = info.Version; });
                } catch (Exception ex) { Console.WriteLine(ex.ToString()); }
            }

            // parse maniferst from firmware.json
            foreach (var board in firmwareManager.FirmwareBoards)
            {
                // Boards with neither a boot nor a software version get no record here.
                if (!string.IsNullOrEmpty(board.boot_version) || !string.IsNullOrEmpty(board.software_version))
                {
                    var id = board.id;
                    UpdateStatus(id.ToString(), (status) =>
                    {
                        status.version = !string.IsNullOrEmpty(board.software_version) ? board.software_version : !string.IsNullOrEmpty(board.boot_version) ? "0.0.0.0" : "";
                        status.notes = new Dictionary<string, string>();
                        status.notes["boot_version"] = board.boot_version;
                        status.notes["hardware_version"] = board.hardware_version;
                    });
                }
            }

            this.SimulatorSerial = firmwareManager.SimulatorSerial;

            // Current module packages and firmware files
            var area = FolderManager.GetDownloadArea();
            if (!Directory.Exists(area)) Directory.CreateDirectory(area);

            // Move firmwares installed as part of installation package
            var programPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Zalrevel Medical", "SimSW Server", "LLEAPSimulatorUpdateService", "firmware");
            if (Directory.Exists(programPath))
            {
                foreach (var dir in Directory.GetDirectories(programPath))
                {
                    try
                    {
                        var folderName = Path.GetFileName(dir);

                        // Never copy this since it can be updated at the same time since we're running in the service, and is actually replaced in the installation folder
                        if (folderName != Module_LLEAP.ToString())
                        {
                            var copyTo = Path.Combine(area, folderName);
                            // A bundled folder is copied only when the download area has no
                            // <name>.firmware.* file for it, so firmware already downloaded is
                            // kept.
                            if (!Directory.Exists(copyTo) || Directory.GetFiles(copyTo, folderName + ".firmware.*").Length == 0)
                            {
                                Log.Info("Copying firmware for " + folderName + " from installation since it's missing");
                                if (!Directory.Exists(copyTo)) Directory.CreateDirectory(copyTo);
                                foreach (var subFile in Directory.GetFiles(dir, "*.*"))
                                {
                                    // File.Copy does not overwrite, so a file already present
                                    // under the same name throws; the catch then ends copying for
                                    // that folder while the other folders go on.
                                    File.Copy(subFile, Path.Combine(area, folderName, Path.GetFileName(subFile)));
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Error copying firmware from installation to data disk");
                    }
                }
            }
            // Parse manifests 
            foreach (var dir in Directory.GetDirectories(area))
            {
                // Each subfolder of the download area is named after its module id, and its files
                // are matched by that prefix.
                var idmodule = Path.GetFileName(dir);

                // get packages with version info
                foreach (var file in Directory.GetFiles(dir, idmodule + ".payload.*"))
                {
                    var idpackage = idmodule;

                    // The manifest path depends only on idmodule, so several payload files in one
                    // folder all set the same manifest.
                    var manifestFile = FolderManager.GetManifestFilePath(idmodule);
                    if (File.Exists(manifestFile))
                    {
                        var manifest = InstallationPackageManifest.CreateFromFile(manifestFile);
                        Log.Info("Found manifest for payload " + idmodule + " v " + manifest.version);

                        this.UpdateStatus(idpackage, (status) =>
                        {
                            status.package_manifest = manifest;
                        });
                    }
                    else
                    {
                        Log.Error("Unable to find manifest for payload " + file);
                    }

                }

                // get firmwares with version info
                foreach (var file in Directory.GetFiles(dir, idmodule + ".firmware.*"))
                {
                    // Only logs; the record is still created below.
                    if (!HasModule(idmodule))
                    {
                        Log.Info("Found firmware for module that we do not have: " + idmodule);
                    }

                    var manifestFile = FolderManager.GetFirmwareManifestFilePath(idmodule);
                    if (File.Exists(manifestFile))
                    {
                        var manifest = FirmwareManifest.CreateFromFile(manifestFile);
                        var payloadFile = FolderManager.GetFirmwarePayloadPath(idmodule, manifest);
                        if (File.Exists(payloadFile))
                        {
                            this.UpdateStatus(idmodule, (status) =>
                            {
                                // The manifest is read again here, so the record holds its own
                                // instance rather than the one used for the payload check.
                                status.firmware_manifest = FirmwareManifest.CreateFromFile(manifestFile);
                            });
                        }
                        else
                        {
                            Log.Error("Unable to find payload for firmware with manifest: " + idmodule);
                        }
                    }
                    else
                    {
                        // Legacy patch?
                        Log.Error("Unable to find manifest for firmware " + file);

                        // A folder that names no board has no board here.
                        var board = firmwareManager.FirmwareBoards.FirstOrDefault(b => b.id.ToString() == idmodule);

                        // Any generation other than Gen1 or Gen2, or no board, keeps the first default.
                        var updater = "STM32Gen2HexParser";
                        switch (board?.gen)
                        {
                            case FirmwareDefines.FirmwareBoardGeneration.Gen1: updater = "PIC24HexParser"; break;
                            case FirmwareDefines.FirmwareBoardGeneration.Gen2: updater = "STM32Gen1HexParser"; break;
                        }

                        this.UpdateStatus(idmodule, (status) =>
                        {
                            status.firmware_manifest = new FirmwareManifest()
                            {
                                identifier = idmodule,
                                version = "1.0.0.0",
                                updater = updater,
                            };
                        });
                    }


                }
            }

            // initialize to resume
            this.InitializeSchedule(InstallationSchedule.Load());
        }

        private bool HasModule(string idmodule)
        {
            foreach (var module in this.Modules)
            {
                if (module.idmodule == idmodule) return true;
            }
            return false;
        }


        /// <summary>
        /// Resets the action fields of every record and leaves versions and manifests as they are.
        /// </summary>
        public void ClearStatus()
        {
            foreach (var module in Modules)
            {
                module.action_error = "";
                module.action_progress_percent = 0;
                module.action_in_progress = "";
                module.action_executed = false;
            }
        }

        /// <summary>
        /// Queued steps get Action_Queued at 0%, and executed steps are marked done at 100% with
        /// their stored error. Executed entries are applied second, so an id in both lists ends up
        /// marked executed.
        /// </summary>
        public void InitializeSchedule(InstallationSchedule schedule)
        {
            if (schedule == null)
                return;
            foreach (var item in schedule.scheduled)
            {
                UpdateStatus(item.idmodule, (status) =>
                {
                    status.action_in_progress = ModuleStatusModel.Action_Queued;
                    status.action_progress_percent = 0;
                    status.action_error = "";
                });
            }
            foreach (var item in schedule.executed)
            {
                UpdateStatus(item.idmodule, (status) =>
                {
                    status.action_in_progress = "";
                    status.action_progress_percent = 100;
                    status.action_error = item.error;
                    status.action_executed = true;
                });
            }
        }

        public IEnumerable<ModuleStatusModel> Modules
        {
            get
            {
                return _map.Values;
            }
        }

        public string SimulatorSerial { get; set; }
        public PowerStatusEnum IsConnectedToPower { get; set; }
        public string SimulationMaster { get; set; }

        public ModuleStatusModel GetStatus(string idmodule)
        {
            lock (_map)
            {
                ModuleStatusModel value = null;
                if (_map.TryGetValue(idmodule, out value))
                {
                    return value;
                }
                return null;
            }
        }


        /// <summary>
        /// Replaces the record for idmodule outright, unlike UpdateStatus, which edits the record
        /// in place.
        /// </summary>
        public void SetStatus(string idmodule, ModuleStatusModel model)
        {
            lock (_map)
            {
                _map[idmodule] = model;
            }
        }
        /// <summary>
        /// The callback runs synchronously while _map is locked, so it must not wait on another
        /// thread that needs the lock. An unknown id gets a fresh record with only idmodule set
        /// before the callback sees it.
        /// </summary>
        public void UpdateStatus(string idmodule, Action<ModuleStatusModel> alterModelCallback)
        {
            lock (_map)
            {
                ModuleStatusModel model = null;
                if (_map.TryGetValue(idmodule, out model) == false)
                {
                    model = new ModuleStatusModel() { idmodule = idmodule };
                    _map[idmodule] = model;
                }
                alterModelCallback(model);
            }
        }
        /// <summary>
        /// Unknown modules may be altered; known ones only when no action is in progress.
        /// </summary>
        public bool MayAlterModule(string idmodule)
        {
            var module = GetStatus(idmodule);
            if (module == null)
                return true;
            if (!String.IsNullOrEmpty(module.action_in_progress))
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Returns true only when every check that applies passes: the size if the manifest gives
        /// one, the MD5 if it gives one, and a trusted signature for ids that are not
        /// FirmwareBoardType names. The checks run inside UpdateStatus, so they hold the _map lock
        /// during file reads and hashing, and a record is created for an unknown id.
        /// </summary>
        public bool VerifyPayload(string idmodule, InstallationPackageManifest manifest)
        {
            object threadLock = new object();
            // Starts false, so any early return from the callback leaves the result false.
            bool returnOK = false;
            // Will be executed if MayAlterModule = true
            this.UpdateStatus(idmodule, (status) =>
            {
                var payload = FolderManager.GetPayloadFilePath(idmodule, manifest);

                if (manifest.size_bytes != null)
                {
                    var fi = new FileInfo(payload);
                    if (fi.Length != manifest.size_bytes)
                    {
                        Log.Error("Size differs for payload " + idmodule + ", " + fi.Length + " != " + manifest.size_bytes);
                        lock (threadLock)
                        {
                            returnOK = false;
                        }
                        return;
                    }
                }

                if (manifest.md5 != null)
                {
                    string md5 = "";
                    using (var md5Instance = MD5.Create())
                    {
                        using (var stream = File.OpenRead(payload))
                        {
                            var ret = md5Instance.ComputeHash(stream);
                            var sb = new StringBuilder(ret.Length * 2);
                            foreach (var b in ret)
                            {
                                // Writes two lowercase hex digits per byte, so manifest.md5 must
                                // be lowercase hex to match.
                                sb.AppendFormat("{0:x2}", b);
                            }
                            md5 = sb.ToString();
                        }
                    }
                    if (md5 != manifest.md5)
                    {
                        Log.Error("MD5 differs for payload " + idmodule + ", " + md5 + " != " + manifest.md5);
                        lock (threadLock)
                        {
                            returnOK = false;
                        }
                        return;
                    }
                }

                FirmwareDefines.FirmwareBoardType ignore;
                // Ids that parse as a board type are treated as firmware and skip the signature
                // check.
                bool isFirmware = Enum.TryParse(idmodule, out ignore);
                if (!isFirmware)
                {
                    Log.Info("Non-firmware, so check if trusted");
                    var valid = CertificateManager.IsTrusted(payload);
                    if (valid == false)
                    {
                        Log.Error("Payload for " + idmodule + " is not trusted");
                        lock (threadLock)
                        {
                            returnOK = false;
                        }
                        return;
                    }
                }
                lock (threadLock)
                {
                    returnOK = true;
                }
            });

            lock (threadLock)
            {
                return returnOK;
            }
        }

        /// <summary>
        /// Firmware modules (with a firmware manifest) and packages (with a package manifest)
        /// follow separate rules. An unknown id, or a module with neither manifest, is refused.
        /// </summary>
        public bool MayInstall(FirmwareManager fwManager, string idmodule, bool forceUpdate = false)
        {
            var status = GetStatus(idmodule);
            if (status == null)
                return false;
            if (status.firmware_manifest != null)
            {
                try
                {
                    Version current;
                    // An installed version that cannot be parsed is treated as 0.0.
                    if (!Version.TryParse(status.version, out current)) current = new Version();
                    
                    // A malformed offered version throws here; the catch below logs it and the
                    // method refuses.
                    var offered = Version.Parse(status.firmware_manifest.version);

                    if (!String.IsNullOrEmpty(status.version) && IsVersionSame(status.firmware_manifest.version,status.version))
                    {
                        Log.Info("Skipped installation of " + idmodule + " due to version being the same");
                        return false;
                    }
                    // Forcing allows any different version, older ones included, and is checked
                    // before the board checks below.
                    if (forceUpdate == true)
                    {
                        if (IsVersionSame(status.firmware_manifest.version, status.version)) { }
                        else
                        {
                            Log.Info("Allow due to forced and not same version");
                            return true;
                        }
                    }

                    // Avoid trying to upgrade nodes with no firmware to av erys specific version, which they will
                    // fail on. Current lockdown process expects that all nodes are updated to 2.X but are not to be updated
                    var hasBootOrAppVer = false;
                    try
                    {
                        // If GetBoard throws, the board is treated as lacking versions and the
                        // module is skipped.
                        hasBootOrAppVer = !String.IsNullOrEmpty(fwManager.GetBoard(status.idmodule).boot_version) || !String.IsNullOrEmpty(fwManager.GetBoard(status.idmodule).software_version);
                    }
                    catch
                    {
                        Log.Info("Skip, since lacking boot or app ver");
                        return false;
                    }

                    if(!hasBootOrAppVer)
                    {
                        Log.Info("Skip, since lacking boot or app ver");
                        return false;

                    }

                    // Reached only when the board reports a boot or software version but the
                    // record's version is empty.
                    if (String.IsNullOrEmpty(status.version)) {
                        Log.Info("Allow installing on broken node");
                        return true;
                    }

                    if (!IsVersionSame(status.firmware_manifest.version, status.version) && offered > current)
                    {
                        Log.Info("Allow due to newer version");
                        return true;
                    }
                    Log.Error("Denied installation of "+idmodule+ " due to version: forced: "+ forceUpdate .ToString()+", current: " + current+", available: "+offered);
                }
                catch (Exception ex)
                {
                    Log.Error(ex.ToString());
                }
            } else
            {
                if (status.package_manifest != null)
                {
                    if (status.package_manifest.patchinfo != null)
                    {
                        // patchinfo is checked only when present, and IsValid returning false
                        // refuses the package.
                        if( status.package_manifest.patchinfo.IsValid(false,false)==false)
                        {
                            Log.Info("Package is not valid to install");
                            return false;
                        }
                    }
                    // With no installed version, any package that passes the patch check is
                    // allowed.
                    if (!String.IsNullOrEmpty(status.version))
                    {
                        try

                        {
                            Version current;
                            if (!Version.TryParse(status.version, out current)) current = new Version();

                            var offered = System.Version.Parse(status.package_manifest.version);

                            // Only a newer package passes; an equal version or a parse failure
                            // falls through to false.
                            if (offered > current)
                            {
                                return true;
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex.ToString());
                        }
                    }
                    else
                        return true;

                }
            }
            return false;
        }
        /// <summary>
        /// Two empty values count as the same; one empty and one set count as different.
        /// </summary>
        public static bool IsVersionSame(string v1str, string v2str)
        {
            bool v1Empty = String.IsNullOrEmpty(v1str);
            bool v2Empty = String.IsNullOrEmpty(v2str);

            if (v1Empty && v2Empty)
                return true;

            if (v1Empty || v2Empty)
                return false;

            // Check syntax
            var v1len = v1str.Split('.').Length;
            for (int i = 0; i < 4 - v1len; i++)
            {
                v1str += ".0";
            }
            var v2len = v2str.Split('.').Length;
            for (int i = 0; i < 4 - v2len; i++)
            {
                v2str += ".0";
            }

            return new Version(v1str) == new Version(v2str);
        }
    }
}
