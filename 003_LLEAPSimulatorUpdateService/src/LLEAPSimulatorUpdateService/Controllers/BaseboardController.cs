/*
 * An empty Web API controller that declares no actions of its own.
 */
using System.Net.Http;
using System.Web.Http;
using LLEAPSimulatorUpdateService.Models;
using UpdateService;
using Swashbuckle.Swagger.Annotations;

namespace LLEAPSimulatorUpdateService.Controllers
{
    public class BaseboardController : ApiController
    { 
    }
}
