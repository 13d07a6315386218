/*
 * Sets up Swagger documentation for the service's Web API. Register turns it on for the global
 * configuration with one API version, pretty-printed output and obsolete actions left out. It also
 * reads XML comments from the path GetXmlCommentsPath builds in the application's base directory.
 * LoadDescription is a separate step: it takes an existing Swagger configuration, adds the same
 * comments and groups actions under headings drawn from each controller's XML summary. Register
 * doesn't call it.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using System.Xml.Linq;
using Swashbuckle.Application;
using System.Xml.XPath;

namespace LLEAPSimulatorUpdateService
{
    /// <summary>
    /// The swagger configuration class.
    /// </summary>
    public class SwaggerConfig
    {
        /// <summary>
        /// Register the functions.
        /// </summary>
        public static void Register()
        {
            var thisAssembly = typeof(SwaggerConfig).Assembly;

            GlobalConfiguration.Configuration
              .EnableSwagger(c =>
                  {
                    c.SingleApiVersion("v1", "LLEAPSimulatorUpdateService");
                    c.PrettyPrint();
                    c.IgnoreObsoleteActions();
                    c.IncludeXmlComments(GetXmlCommentsPath());
                  })
              .EnableSwaggerUi(c =>
                    {
                    });
        }

        /// <summary>
        /// Get the XML comments path.
        /// </summary>
        /// <returns>The XML comment path.</returns>
        public static string GetXmlCommentsPath()
        {
            // to 'General Settings' -> 'XML documentation file' path
            string filename = string.Format("{0}LLEAPSimulatorUpdateService.XML", AppDomain.CurrentDomain.BaseDirectory);
            // A missing file is only logged; the path is still returned, so each caller decides
            // how to cope.
            if (!System.IO.File.Exists(filename))
            {
                UpdateService.Log.Info("Unable to find XML comments");
            }

            return filename;
        }

        /// <summary>
        /// Load the description.
        /// </summary>
        /// <param name="config">The configuration.</param>
        public static void LoadDescription(SwaggerDocsConfig config)
        {
            var path = AppDomain.CurrentDomain.BaseDirectory;
            var commentsFile = SwaggerConfig.GetXmlCommentsPath();

            config.IncludeXmlComments(commentsFile);
            // Unlike the check above, loading the file here throws when it is absent.
            var xmlDoc = XDocument.Load(commentsFile);

            config.GroupActionsBy(apiDesc =>
                {
                    var controller = apiDesc.ActionDescriptor.ControllerDescriptor.ControllerName;
                    // XML doc member names use the namespace-qualified type, so the lookup needs
                    // FullName rather than the short controller name; for example, type
                    // Ns.FooController is found under "T:Ns.FooController".
                    var fullController = apiDesc.ActionDescriptor.ControllerDescriptor.ControllerType.FullName;

                    var xmlControllerNode = xmlDoc.Root?.XPathSelectElement(string.Format(
                        "/doc/members/member[@name=\"T:{0}\"]/summary", fullController));

                    if (xmlControllerNode != null)
                    {
                        // The heading becomes "name : summary", with the summary text kept as
                        // stored, its whitespace and line breaks untrimmed.
                        return string.Format("{0} : {1}", controller, xmlControllerNode.Value);
                    }
                    else
                    {
                        return string.Format("{0}", controller);
                    }
                });
        }
    }
}
