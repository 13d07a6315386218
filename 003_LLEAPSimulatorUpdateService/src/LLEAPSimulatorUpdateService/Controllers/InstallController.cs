/*
 * Handles the installation endpoints. SetInstallationInternetProxy stores a proxy in static
 * fields; these outlive the per-request controller instances, and
 * StatusController.GetInternetConnectivity reads them. The three start actions each pass a lambda
 * to Start, which logs, runs it, and turns each known exception from InstallationManager into its
 * own HTTP status and message. ClearSchedule deletes the schedule file. Prepare and
 * EnableServiceModeUpdates either forward a value or store it, and they answer with a fixed error
 * status when anything fails.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using LLEAPSimulatorUpdateService.Models;
using LLEAPSimulatorUpdateService.Exceptions;
using UpdateService;
using Swashbuckle.Swagger.Annotations;
using Newtonsoft.Json;
using System.IO;

namespace LLEAPSimulatorUpdateService.Controllers
{
    public class InstallController : ApiController
    {
        /// <summary>
        /// Shared by every request. The field stays null until SetInstallationInternetProxy has
        /// succeeded once.
        /// </summary>
        private static string _proxyIP;
        private static int _proxyPort;

        public static string ProxyIP { get { return _proxyIP; } }
        public static int ProxyPort{ get { return _proxyPort; } }

        private static bool _enableServiceModeUpdates;

        [HttpPost]
        public HttpResponseMessage SetInstallationInternetProxy(string ipOrClient, int port)
        {
            try
            {
                Log.Info("API:Install/SetInstallationInternetProxy : " + ipOrClient + " : " + port);

                // The literal "client" means "use the caller's own address as the proxy".
                if (ipOrClient == "client")
                {
                    try
                    {
                        // The indexer throws when the remote endpoint property is absent. That
                        // error is logged, rethrown, and then turned into 409 Conflict by the
                        // outer catch.
                        object endpointProp = this.Request.Properties[System.ServiceModel.Channels.RemoteEndpointMessageProperty.Name];
                        // Address is read by reflection. If the value is not a string, "as" yields
                        // null, which is then stored as the proxy IP.
                        ipOrClient = endpointProp.GetType().GetProperty("Address").GetValue(endpointProp, null) as string;
                        Log.Info("Converted client to ip " + ipOrClient);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Error getting client ip");
                        throw;
                    }
                }


                // Stored exactly as given. GetInternetConnectivity joins the two values as
                // "ip:port" and skips the proxy when the IP is null or empty.
                _proxyIP = ipOrClient;
                _proxyPort = port;

                return this.Request.CreateResponse(HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error setting service proxy: ");
                return this.Request.CreateResponse(HttpStatusCode.Conflict);
            }
        }


        [HttpDelete]
        public HttpResponseMessage ClearSchedule()
        {
            Log.Info("API:Install/ClearSchedule");
            // File.Delete does nothing when the file is absent, so clearing a schedule that does
            // not exist still returns 200.
            File.Delete(FolderManager.GetInstallationSchedulePath());
            return this.Request.CreateResponse(HttpStatusCode.OK);
        }

        /// <summary>
        /// Installs every uploaded module that may be installed.
        /// </summary>
        [HttpPost]
        [SwaggerResponse(HttpStatusCode.OK, null)]
        [SwaggerResponse(HttpStatusCode.Conflict)]
        [SwaggerResponse(HttpStatusCode.NotFound)]
        [SwaggerResponse(HttpStatusCode.PreconditionFailed)]
        [SwaggerResponse(HttpStatusCode.ServiceUnavailable)]
        public HttpResponseMessage StartInstall()
        {
            // Passing null, rather than a list, is how InstallationManager is asked for every
            // module.
            return Start("StartInstall", () => ServiceImplementation.InstallationManager.StartInstall(null));
        }

        /// <summary>
        /// Installs the listed modules (ids separated by commas).
        /// </summary>
        [HttpPost]
        [SwaggerResponse(HttpStatusCode.OK, null)]
        [SwaggerResponse(HttpStatusCode.Conflict)]
        [SwaggerResponse(HttpStatusCode.NotFound)]
        [SwaggerResponse(HttpStatusCode.PreconditionFailed)]
        [SwaggerResponse(HttpStatusCode.ServiceUnavailable)]
        public HttpResponseMessage StartInstallModule(string idmodules)
        {
            // Empty entries are dropped, so "a,,b" becomes ["a","b"] and "" becomes an empty
            // array. A null idmodules throws inside the lambda, and Start answers that with 500.
            return Start("StartInstallModule:" + idmodules, () => ServiceImplementation.InstallationManager.StartInstall(idmodules.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)));
        }

        /// <summary>
        /// Looks for Windows updates and installs them.
        /// </summary>
        [HttpPost]
        [SwaggerResponse(HttpStatusCode.OK, null)]
        [SwaggerResponse(HttpStatusCode.Conflict)]
        [SwaggerResponse(HttpStatusCode.Forbidden)]
        [SwaggerResponse(HttpStatusCode.NotFound)]
        [SwaggerResponse(HttpStatusCode.ServiceUnavailable)]
        public HttpResponseMessage StartWindowsUpdate()
        {
            return Start("StartWindowsUpdate", () => ServiceImplementation.InstallationManager.StartWindowsUpdate());
        }

        /// <summary>
        /// The specific catches come before the final catch of Exception, so each known condition
        /// gets its own status. Anything else is logged and answered with 500.
        /// </summary>
        private HttpResponseMessage Start(string action, Action start)
        {
            try
            {
                Log.Info("API:Install/" + action);
                start();
                return this.Request.CreateResponse(HttpStatusCode.OK);
            }
            catch (InstallationInProgressException)
            {
                return this.Request.CreateResponse(HttpStatusCode.Conflict, "Installation in progress");
            }
            catch (ModuleAlreadyPerfomingActionException ex)
            {
                // The message text is the exception's overridden ToString, which names the module
                // and its action.
                return this.Request.CreateResponse(HttpStatusCode.Conflict, ex.ToString());
            }
            catch (SimulationOngoingException)
            {
                return this.Request.CreateResponse(HttpStatusCode.Conflict, "Simulation ongoing");
            }
            catch (NoUpdatesAvailableToInstallException)
            {
                // The body also includes the current ServicingStatus, so the caller can see what
                // was checked.
                return this.Request.CreateResponse(HttpStatusCode.NotFound, new { message = "No updates available to install", servicing_status = ServiceImplementation.InstallationManager.ServicingStatus });
            }
            catch (NotConnectedToPowerException)
            {
                return this.Request.CreateResponse(HttpStatusCode.PreconditionFailed, "Not connected to power");
            }
            catch (OnlyAvailableOnWin10Exception)
            {
                return this.Request.CreateResponse(HttpStatusCode.Forbidden, "Only available on Windows 10");
            }
            catch (WaitingForWindowsUpdateException)
            {
                return this.Request.CreateResponse(HttpStatusCode.ServiceUnavailable, "Waiting for Windows Update");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error starting " + action);
                // Unlike the known cases, this response has no body; the details are only in the
                // log.
                return this.Request.CreateResponse(HttpStatusCode.InternalServerError);
            }
        }

        [HttpPost]
        [SwaggerResponse(HttpStatusCode.OK, null)]
        [SwaggerResponse(HttpStatusCode.Conflict)]
        public HttpResponseMessage Prepare(int seconds)
        {
            try
            {
                Log.Info("API:Install/Prepare:" + seconds + "s");
                // Any failure in Prepare, whatever its type, is reported as 409 Conflict.
                ServiceImplementation.InstallationManager.Prepare(seconds);
                return this.Request.CreateResponse(HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error preparing for update");

                return this.Request.CreateResponse(HttpStatusCode.Conflict);
            }
        }

        [HttpPost]
        [SwaggerResponse(HttpStatusCode.OK, null)]
        [SwaggerResponse(HttpStatusCode.Forbidden)]
        public HttpResponseMessage EnableServiceModeUpdates(bool executeWinUpdate = true)
        {
            try
            {
                Log.Info("API:Install/EnableServiceModeUpdates:" + executeWinUpdate.ToString());
                // The parameter defaults to true, so a call without a query value enables the
                // mode.
                _enableServiceModeUpdates = executeWinUpdate;
                return this.Request.CreateResponse(HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error enabling service mode updates for update");

                return this.Request.CreateResponse(HttpStatusCode.Forbidden);
            }
        }
    }
}
