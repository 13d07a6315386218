// Stand-in for Swashbuckle (not served by any registry here): the configuration calls the service
// makes, the operation filter types and SwaggerResponseAttribute. It serves the API description
// that Web API's own ApiExplorer gives, with the operation filters applied, as JSON at
// swagger/docs/{apiVersion}, and a plain page listing the operations at swagger/ui/index.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Http.Routing;
using System.Xml.Linq;
using Newtonsoft.Json;
using Swashbuckle.Swagger;

namespace Swashbuckle.Swagger.Annotations
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true)]
    public class SwaggerResponseAttribute : Attribute
    {
        /// <summary>
        /// The type argument is dropped in this stub; Swashbuckle keeps it as the attribute's Type
        /// and describes the response body with that type's schema.
        /// </summary>
        public SwaggerResponseAttribute(HttpStatusCode statusCode, string description = null, Type type = null)
        {
            StatusCode = (int)statusCode;
            Description = description;
        }

        public int StatusCode { get; private set; }
        public string Description { get; private set; }
    }
}

namespace Swashbuckle.Swagger
{
    public class Parameter
    {
        public string name;
        public string @in;
        public string description;
        public bool? required;
        public string type;
    }

    public class Response
    {
        public string description;
    }

    public class Operation
    {
        public List<string> tags;
        public string summary;
        public string operationId;
        public List<string> consumes;
        public List<string> produces;
        public IList<Parameter> parameters;
        public IDictionary<string, Response> responses;
    }

    /// <summary>
    /// The registry of the schemas of the described types; this stand-in describes none.
    /// </summary>
    public class SchemaRegistry
    {
    }

    public interface IOperationFilter
    {
        void Apply(Operation operation, SchemaRegistry schemaRegistry, ApiDescription apiDescription);
    }
}

namespace Swashbuckle.Application
{
    public class SwaggerDocsConfig
    {
        internal string Version = "v1";
        internal string Title = "";
        internal bool Indented;
        internal bool IgnoreObsolete;
        internal XDocument XmlComments;
        internal readonly List<IOperationFilter> OperationFilters = new List<IOperationFilter>();
        internal Func<ApiDescription, string> GroupBy = description => description.ActionDescriptor.ControllerDescriptor.ControllerName;

        public void SingleApiVersion(string version, string title)
        {
            Version = version;
            Title = title;
        }

        public void PrettyPrint()
        {
            Indented = true;
        }

        public void IgnoreObsoleteActions()
        {
            IgnoreObsolete = true;
        }

        /// <summary>
        /// This stand-in describes no schemas, so it has no enums to describe by name.
        /// </summary>
        public void DescribeAllEnumsAsStrings(bool camelCase = false)
        {
        }

        /// <summary>
        /// The compiler's XML documentation, from which each action's summary is taken; without
        /// the file the operations have none.
        /// </summary>
        public void IncludeXmlComments(string xmlCommentsPath)
        {
            // A missing file is passed over here, so the document is built without summaries;
            // Swashbuckle instead fails on the missing file when it reads the comments to build
            // the document.
            if (System.IO.File.Exists(xmlCommentsPath))
                XmlComments = XDocument.Load(xmlCommentsPath);
        }

        /// <summary>
        /// The summary of the action's method ("M:Type.Method(...)"), or null.
        /// </summary>
        internal string Summary(ApiDescription description)
        {
            if (XmlComments == null)
                return null;
            string member = "M:" + description.ActionDescriptor.ControllerDescriptor.ControllerType.FullName + "." + description.ActionDescriptor.ActionName;
            // Overloads are not told apart here: the first member named M:Type.Action, or starting
            // with M:Type.Action(, that has a summary is used, where Swashbuckle also matches the
            // parameter types.
            XElement summary = XmlComments.Descendants("member")
                .Where(m => (string)m.Attribute("name") == member || ((string)m.Attribute("name")).StartsWith(member + "("))
                .Select(m => m.Element("summary")).FirstOrDefault(e => e != null);
            return summary == null ? null : string.Join(" ", summary.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
        }

        public void OperationFilter<T>() where T : IOperationFilter, new()
        {
            OperationFilters.Add(new T());
        }

        public void GroupActionsBy(Func<ApiDescription, string> keySelector)
        {
            GroupBy = keySelector;
        }
    }

    public class SwaggerUiConfig
    {
    }

    public class SwaggerEnabledConfiguration
    {
        private readonly HttpConfiguration configuration;

        internal SwaggerEnabledConfiguration(HttpConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public void EnableSwaggerUi(Action<SwaggerUiConfig> configure = null)
        {
            if (configure != null)
                configure(new SwaggerUiConfig());
            configuration.Routes.MapHttpRoute("swagger_ui", "swagger/ui/index", null, null, new SwaggerUiHandler(configuration));
            configuration.Routes.MapHttpRoute("swagger_ui_shortcut", "swagger", null, null, new RedirectHandler("swagger/ui/index"));
        }
    }

    public static class HttpConfigurationExtensions
    {
        public static SwaggerEnabledConfiguration EnableSwagger(this HttpConfiguration configuration, Action<SwaggerDocsConfig> configure)
        {
            var docs = new SwaggerDocsConfig();
            configure(docs);
            configuration.Routes.MapHttpRoute("swagger_docs", "swagger/docs/{apiVersion}", null, null, new SwaggerDocsHandler(configuration, docs));
            return new SwaggerEnabledConfiguration(configuration);
        }
    }

    /// <summary>
    /// The API description as swagger 2.0 JSON, built from the configuration's ApiExplorer.
    /// </summary>
    internal class SwaggerDocsHandler : HttpMessageHandler
    {
        private readonly HttpConfiguration configuration;
        private readonly SwaggerDocsConfig docs;

        public SwaggerDocsHandler(HttpConfiguration configuration, SwaggerDocsConfig docs)
        {
            this.configuration = configuration;
            this.docs = docs;
        }

        internal static IEnumerable<ApiDescription> Descriptions(HttpConfiguration configuration)
        {
            return configuration.Services.GetApiExplorer().ApiDescriptions;
        }

        /// <summary>
        /// The {apiVersion} in the route is never checked, so every version gets this one document;
        /// Swashbuckle answers a version it was not configured with by 404.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var paths = new SortedDictionary<string, Dictionary<string, Operation>>();
            foreach (ApiDescription description in Descriptions(configuration))
            {
                if (docs.IgnoreObsolete && description.ActionDescriptor.GetCustomAttributes<ObsoleteAttribute>().Any())
                    continue;
                // Unlike Swashbuckle, a parameter's type is the CLR type name (Int32, not
                // integer). Responses come only from the action's own SwaggerResponse attributes,
                // not the controller's. No default success response is added.
                var operation = new Operation
                {
                    tags = new List<string> { docs.GroupBy(description) },
                    summary = docs.Summary(description),
                    operationId = description.ActionDescriptor.ControllerDescriptor.ControllerName + "_" + description.ActionDescriptor.ActionName,
                    consumes = new List<string>(),
                    produces = new List<string> { "application/json" },
                    parameters = description.ParameterDescriptions.Select(p => new Parameter
                    {
                        name = p.Name,
                        @in = p.Source == ApiParameterSource.FromUri ? (description.Route.RouteTemplate.Contains("{" + p.Name + "}") ? "path" : "query") : "body",
                        description = p.Documentation,
                        required = p.ParameterDescriptor == null || !p.ParameterDescriptor.IsOptional,
                        type = p.ParameterDescriptor == null ? null : p.ParameterDescriptor.ParameterType.Name
                    }).ToList(),
                    responses = description.ActionDescriptor.GetCustomAttributes<Swashbuckle.Swagger.Annotations.SwaggerResponseAttribute>()
                        .ToDictionary(a => a.StatusCode.ToString(), a => new Response { description = a.Description ?? ((HttpStatusCode)a.StatusCode).ToString() })
                };
                foreach (IOperationFilter filter in docs.OperationFilters)
                    filter.Apply(operation, new SchemaRegistry(), description);

                string path = "/" + description.RelativePath.Split('?')[0];
                if (!paths.ContainsKey(path))
                    paths[path] = new Dictionary<string, Operation>();
                paths[path][description.HttpMethod.Method.ToLowerInvariant()] = operation;
            }

            var document = new
            {
                swagger = "2.0",
                info = new { version = docs.Version, title = docs.Title },
                host = request.RequestUri.Authority,
                schemes = new[] { request.RequestUri.Scheme },
                paths = paths
            };
            string json = JsonConvert.SerializeObject(document, docs.Indented ? Formatting.Indented : Formatting.None,
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
        }
    }

    internal class RedirectHandler : HttpMessageHandler
    {
        private readonly string target;

        public RedirectHandler(string target)
        {
            this.target = target;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = new HttpResponseMessage(HttpStatusCode.MovedPermanently);
            response.Headers.Location = new Uri(request.RequestUri, "/" + target);
            return Task.FromResult(response);
        }
    }

    /// <summary>
    /// A plain page that lists the operations and links the JSON description.
    /// </summary>
    internal class SwaggerUiHandler : HttpMessageHandler
    {
        private readonly HttpConfiguration configuration;

        public SwaggerUiHandler(HttpConfiguration configuration)
        {
            this.configuration = configuration;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The link always points at v1, whatever SingleApiVersion set, where Swashbuckle's UI
            // loads the document of the configured version.
            var html = new StringBuilder("<html><body><h1>API</h1><p><a href=\"../docs/v1\">swagger/docs/v1</a></p><ul>");
            foreach (ApiDescription description in SwaggerDocsHandler.Descriptions(configuration))
                html.Append("<li>" + WebUtility.HtmlEncode(description.HttpMethod.Method + " /" + description.RelativePath) + "</li>");
            html.Append("</ul></body></html>");
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(html.ToString(), Encoding.UTF8, "text/html") });
        }
    }
}
