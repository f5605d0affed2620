// Stand-in for Swagger.Net 0.5 (Swagger.Net, Swagger.Net.Application), which no registry here serves.
// SwaggerActionFilter makes requests on the route whose defaults hold "swagger" answer with the named controller's
// actions from the ApiExplorer; XmlCommentDocumentationProvider reads their summaries from the XML documentation file.
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Description;
using System.Web.Http.Filters;
using System.Xml.Linq;
using System.Xml.XPath;
using Swagger.Net.Application;

namespace Swagger.Net
{
    /// <summary>Stand-in: hands the documentation requests to SwaggerDocsHandler.</summary>
    public class SwaggerActionFilter : ActionFilterAttribute
    {
        public SwaggerActionFilter()
        {
            HttpConfiguration config = GlobalConfiguration.Configuration;
            if (!config.MessageHandlers.OfType<SwaggerDocsHandler>().Any())
            {
                config.MessageHandlers.Add(new SwaggerDocsHandler());
            }
        }
    }

    /// <summary>Stand-in: summaries of actions, parameters and controllers from the compiler's XML documentation file.</summary>
    public class XmlCommentDocumentationProvider : IDocumentationProvider
    {
        private readonly XDocument document;

        public XmlCommentDocumentationProvider(string documentPath)
        {
            document = XDocument.Load(documentPath);
        }

        public string GetDocumentation(HttpActionDescriptor actionDescriptor)
        {
            ReflectedHttpActionDescriptor reflected = actionDescriptor as ReflectedHttpActionDescriptor;
            return reflected == null ? null : Summary("M:" + reflected.MethodInfo.DeclaringType.FullName + "." + reflected.MethodInfo.Name, "summary");
        }

        public string GetDocumentation(HttpParameterDescriptor parameterDescriptor)
        {
            ReflectedHttpActionDescriptor reflected = parameterDescriptor.ActionDescriptor as ReflectedHttpActionDescriptor;
            return reflected == null ? null : Summary("M:" + reflected.MethodInfo.DeclaringType.FullName + "." + reflected.MethodInfo.Name,
                "param[@name='" + parameterDescriptor.ParameterName + "']");
        }

        public string GetDocumentation(HttpControllerDescriptor controllerDescriptor)
        {
            return Summary("T:" + controllerDescriptor.ControllerType.FullName, "summary");
        }

        public string GetResponseDocumentation(HttpActionDescriptor actionDescriptor)
        {
            ReflectedHttpActionDescriptor reflected = actionDescriptor as ReflectedHttpActionDescriptor;
            return reflected == null ? null : Summary("M:" + reflected.MethodInfo.DeclaringType.FullName + "." + reflected.MethodInfo.Name, "returns");
        }

        private string Summary(string memberName, string element)
        {
            XElement member = document.XPathSelectElements("/doc/members/member")
                .FirstOrDefault(m => { string name = (string)m.Attribute("name"); return name == memberName || name.StartsWith(memberName + "("); });
            XElement node = member == null ? null : member.XPathSelectElement(element);
            return node == null ? null : node.Value.Trim();
        }
    }
}

namespace Swagger.Net.Application
{
    /// <summary>Stand-in: answers a request routed with "swagger" with the controller's actions and their summaries.</summary>
    public class SwaggerDocsHandler : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var routeData = request.GetRouteData();
            if (routeData == null || !routeData.Values.ContainsKey("swagger"))
            {
                return base.SendAsync(request, cancellationToken);
            }
            string controller = (string)routeData.Values["controller"];
            var apis = request.GetConfiguration().Services.GetApiExplorer().ApiDescriptions
                .Where(d => string.Equals(d.ActionDescriptor.ControllerDescriptor.ControllerName, controller, StringComparison.OrdinalIgnoreCase)
                    && d.Route.RouteTemplate.Contains("{action}"))
                .Select(d => new
                {
                    path = "/" + d.RelativePath,
                    action = d.ActionDescriptor.ActionName,
                    httpMethod = d.HttpMethod.Method,
                    summary = d.Documentation,
                    parameters = d.ParameterDescriptions.Select(p => new { name = p.Name, type = p.ParameterDescriptor == null ? null : p.ParameterDescriptor.ParameterType.Name, description = p.Documentation })
                })
                .ToList();
            HttpStatusCode status = apis.Count > 0 ? HttpStatusCode.OK : HttpStatusCode.NotFound;
            return Task.FromResult(request.CreateResponse(status, new { resourcePath = "/" + controller, apis }));
        }
    }
}
