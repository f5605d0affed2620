/*
 * Turns on Swagger documentation and its UI for this Web API when the Swagger:Enabled app setting
 * parses as true; a missing or unparsable value leaves them off. The generated document uses a
 * single v1 version and declares basic authentication. It reads XML comments from the build output
 * and passes through HiddenApiFilter, which drops paths whose controller or action carries
 * HiddenApiAttribute.
 */
using System;
using System.Reflection;
using System.Web.Http;
using Swashbuckle.Application;
using Swashbuckle.Swagger;
using System.Linq;
using System.Web.Http.Description;
using System.Configuration;

namespace MIROVIA.Services.LY.WebApi
{
	public class SwaggerConfig
	{
        public static void Register()
        {
            bool enabled;

            if (bool.TryParse(ConfigurationManager.AppSettings["Swagger:Enabled"], out enabled) && enabled)
            {
                var thisAssembly = typeof(SwaggerConfig).Assembly;

                GlobalConfiguration.Configuration
                    .EnableSwagger(c =>
                    {
                        c.SingleApiVersion("v1", "MIROVIA.Services.LY.WebApi");
                        c.BasicAuth("basic")
                            .Description("Basic HTTP Authentication");   
                        c.DocumentFilter<HiddenApiFilter>();
                        c.IncludeXmlComments(GetXmlCommentsPath());

                    })
                    .EnableSwaggerUi(c =>
                    {
                    });
            }
        }

        private static string GetXmlCommentsPath()
        {
            // The XML comments file is read from the bin folder beneath the application base
            // directory.
            return string.Format("{0}/bin/MIROVIA.Services.LY.WebApi.xml", AppDomain.CurrentDomain.BaseDirectory);
        }

        [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
        public class HiddenApiAttribute : Attribute
        {
        }

        public class HiddenApiFilter : IDocumentFilter
        {
            public void Apply(SwaggerDocument swaggerDoc, SchemaRegistry schemaRegistry, IApiExplorer apiExplorer)
            {
                foreach (var apiDescription in apiExplorer.ApiDescriptions)
                {
                    if (apiDescription.GetControllerAndActionAttributes<HiddenApiAttribute>().OfType<HiddenApiAttribute>().Any())
                    {
                        // RelativePath includes the query template, which Swagger path keys leave
                        // out, so api/Car/Get?id={id} becomes /api/Car/Get.
                        var route = "/" + apiDescription.RelativePath;

                        if (route.Contains("?"))
                        {
                            var index = route.IndexOf("?", StringComparison.Ordinal);
                            route = route.Substring(0, index);
                        }

                        // Removing the path key drops every operation listed under it, not only
                        // the hidden action's HTTP method.
                        swaggerDoc.paths.Remove(route);
                    }
                }
            }
        }
    }
}
