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
            if (!ServiceImplementation.ModuleStatusManager.MayAlterModule(idpackage))
            {
                return this.Request.CreateResponse(HttpStatusCode.Conflict);
            }

            if (!IsInsideDownloadArea(idpackage))
            {
                return this.Request.CreateResponse(HttpStatusCode.BadRequest);
            }

            FolderManager.ClearModuleDownloadArea(idpackage);

            return this.Request.CreateResponse(HttpStatusCode.Accepted);
        }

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
