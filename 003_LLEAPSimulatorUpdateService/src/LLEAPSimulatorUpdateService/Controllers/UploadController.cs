/*
 * Receives a module's manifest and then its payload into the download area, and deletes a module's
 * files. Each upload first rejects ids that would resolve outside the download area and modules
 * that MayAlterModule reports as busy. A payload is accepted only after a manifest for the same id
 * is present in the module status. The payload is then verified against the MD5 from that
 * manifest, and each outcome is recorded on the module status through UpdateStatus. Failures are
 * logged and answered with 400, together with the module status where it exists.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using LLEAPSimulatorUpdateService.Models;
using LLEAPSimulatorUpdateService.Exceptions;
using UpdateService;
using Swashbuckle.Swagger.Annotations;
using static LLEAPSimulatorUpdateService.App_Start.FileHandler;

namespace LLEAPSimulatorUpdateService.Controllers
{
    public class UploadController : ApiController
    {
        [HttpDelete]
        public HttpResponseMessage Delete(string idpackage)
        {
            Log.Info("API:Upload/Delete");
            // In Delete, the busy check comes before the path check; the upload actions do these
            // checks in the reverse order.
            if (!ServiceImplementation.ModuleStatusManager.MayAlterModule(idpackage))
            {
                return this.Request.CreateResponse(HttpStatusCode.Conflict);
            }

            if (!IsInsideDownloadArea(idpackage))
            {
                return this.Request.CreateResponse(HttpStatusCode.BadRequest);
            }

            FolderManager.ClearModuleDownloadArea(idpackage);

            // 202 Accepted is returned once ClearModuleDownloadArea has returned.
            return this.Request.CreateResponse(HttpStatusCode.Accepted);
        }

        /// <summary>
        /// Receives a module's manifest: an InstallationPackageManifest, or a FirmwareManifest
        /// for a board id.
        /// </summary>
        [HttpPost]
        [SwaggerResponse(HttpStatusCode.OK, null, typeof(ModuleStatusModel))]
        [SwaggerResponse(HttpStatusCode.BadRequest)]
        [SwaggerResponse(HttpStatusCode.Conflict)]
        public HttpResponseMessage UploadManifest(string idpackage)
        {
            Log.Info("API:Upload/UploadManifest " + idpackage);
            // Rejects ids such as "..\x", or absolute paths, that would place files outside the
            // download area.
            if (!IsInsideDownloadArea(idpackage))
            {
                return this.Request.CreateResponse(HttpStatusCode.BadRequest);
            }
            if (!ServiceImplementation.ModuleStatusManager.MayAlterModule(idpackage))
            {
                return this.Request.CreateResponse(HttpStatusCode.Conflict);
            }

            try
            {
                // The id decides which manifest type is expected and where it is stored.
                if (InstallationManager.IsFirmware(idpackage))
                {
                    string target = FolderManager.GetFirmwareManifestFilePath(idpackage);
                    // With isRawBinary false, Receive strips a multipart header when the body has
                    // one and otherwise saves the body as it is.
                    Receive(this.Request, target, false);
                    // A manifest that cannot be parsed throws, and the catch below answers 400.
                    var manifest = FirmwareManifest.CreateFromFile(target);
                    // The firmware installed from is the payload verified against this manifest:
                    // an earlier one goes, so a rejected upload leaves nothing to install.
                    File.Delete(FolderManager.GetFirmwarePayloadPath(idpackage, manifest));
                    ServiceImplementation.ModuleStatusManager.UpdateStatus(idpackage, (status) => { status.firmware_manifest = manifest; status.action_error = ""; status.action_executed = false; });
                }
                else
                {
                    string target = FolderManager.GetManifestFilePath(idpackage);
                    Receive(this.Request, target, false);
                    var manifest = InstallationPackageManifest.CreateFromFile(target);
                    // Storing a new manifest clears the module's previous error and its executed
                    // flag.
                    ServiceImplementation.ModuleStatusManager.UpdateStatus(idpackage, (status) => { status.package_manifest = manifest; status.action_error = ""; status.action_executed = false; });
                }
                return this.Request.CreateResponse(HttpStatusCode.OK, ServiceImplementation.ModuleStatusManager.GetStatus(idpackage));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error receiving manifest for " + idpackage);
                return this.Request.CreateResponse(HttpStatusCode.BadRequest);
            }
        }

        /// <summary>
        /// Receives the payload of a module whose manifest was uploaded, and verifies it against
        /// that manifest; the module's error tells a failed upload or verification.
        /// </summary>
        [HttpPost]
        [SwaggerResponse(HttpStatusCode.OK, null, typeof(ModuleStatusModel))]
        [SwaggerResponse(HttpStatusCode.BadRequest, null, typeof(ModuleStatusModel))]
        [SwaggerResponse(HttpStatusCode.Conflict)]
        public HttpResponseMessage UploadPayload(string idpackage)
        {
            Log.Info("API:Upload/UploadPayload " + idpackage);
            var modules = ServiceImplementation.ModuleStatusManager;
            if (!IsInsideDownloadArea(idpackage))
            {
                return this.Request.CreateResponse(HttpStatusCode.BadRequest);
            }
            if (!modules.MayAlterModule(idpackage))
            {
                return this.Request.CreateResponse(HttpStatusCode.Conflict);
            }
            var module = modules.GetStatus(idpackage);
            // A payload needs an earlier manifest, because the storage path and the verification
            // both depend on it.
            if (module == null || (module.package_manifest == null && module.firmware_manifest == null))
            {
                Log.Error("No manifest uploaded for " + idpackage);
                return this.Request.CreateResponse(HttpStatusCode.BadRequest);
            }

            // A firmware payload is verified by its manifest's MD5 alone, then moved to where
            // the firmware is installed from.
            var manifest = module.package_manifest ?? new InstallationPackageManifest() { md5 = module.firmware_manifest.md5Hash };
            // The payload path is derived from the manifest. For firmware, that manifest is the
            // synthesized one built above.
            string payload = FolderManager.GetPayloadFilePath(idpackage, manifest);
            // Transferring is shown while the body is received. The final UpdateStatus below
            // always resets it, because every failure in between is caught.
            modules.UpdateStatus(idpackage, (status) => { status.action_in_progress = ModuleStatusModel.Action_Transferring; status.action_error = ""; });
            string error = "";
            try
            {
                Receive(this.Request, payload, true);
                if (!modules.VerifyPayload(idpackage, manifest))
                {
                    // The file is kept in place and the status records a verification error.
                    error = ModuleStatusModel.Error_UploadVerificationFail;
                }
                else if (module.firmware_manifest != null)
                {
                    string firmware = FolderManager.GetFirmwarePayloadPath(idpackage, module.firmware_manifest);
                    // The old file is deleted first because File.Move throws when the destination
                    // already exists.
                    File.Delete(firmware);
                    File.Move(payload, firmware);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error receiving payload for " + idpackage);
                error = ModuleStatusModel.Error_UploadFail;
            }
            modules.UpdateStatus(idpackage, (status) => { status.action_in_progress = ModuleStatusModel.Action_None; status.action_error = error; });
            // 200 when error is empty and 400 otherwise. Both responses carry the refreshed module
            // status.
            return this.Request.CreateResponse(error == "" ? HttpStatusCode.OK : HttpStatusCode.BadRequest, modules.GetStatus(idpackage));
        }

        /// <summary>
        /// Resolves both paths to absolute form and requires the candidate to start with the base
        /// folder plus a separator. With a base of C:\dl, "mod1" gives C:\dl\mod1 and passes; ".."
        /// gives C:\, "" gives C:\dl and "D:\x" stays D:\x, and all three fail. A null id throws
        /// inside Combine and yields false. When the download area is null, the base becomes the
        /// current directory.
        /// </summary>
        private static bool IsInsideDownloadArea(string idpackage)
        {
            try
            {
                string baseFolder = Path.GetFullPath(Path.Combine(FolderManager.GetDownloadArea() ?? string.Empty, "."));
                string candidate = Path.GetFullPath(Path.Combine(baseFolder, idpackage));
                string prefix = baseFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

    }
}
