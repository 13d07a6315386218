/*
 * Serves a small HTML landing page that shows the service version and links to the Swagger
 * documentation.
 */
using System;
using System.Net.Http;
using System.Web.Http;

namespace LLEAPSimulatorUpdateService.Controllers
{
    public class HomeController : ApiController
    {
        [HttpGet]
        public HttpResponseMessage Index()
        {
            HttpResponseMessage resp = new HttpResponseMessage();
            // The version comes from the entry assembly, which is the hosting executable, and not
            // necessarily from the assembly that contains this controller.
            resp.Content = new StringContent("<html><head><title>LLEAP Simulator Update Service</title></head><body><h1>LLEAP Simulator Update Service v " + System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString() + "</h1><a href='/swagger'>Documentation of API in Swagger</a></body></html>");
            // Set explicitly because StringContent otherwise labels the body as text/plain.
            resp.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/html");
            return resp;
        }
    }
}
