/*
 * Registers Swagger documentation for the Web API in two phases that WebActivatorEx runs around
 * application start. PreStart adds a documentation route, and PostStart installs a global Swagger
 * action filter and swaps in a description provider that reads the build's XML documentation file.
 */
using System;
using System.Web.Http;
using System.Web.Http.Description;
using System.IO;
using Swagger.Net;
using Swagger.Net.Application;
using System.Net.Http;

using System.Web;
using System.Web.Http.Filters;
using WebActivatorEx;
using MIROVIA.Services.LY.WebApi.App_Start;
using System.Web.Routing;

[assembly: WebActivatorEx.PreApplicationStartMethod(typeof(SwaggerNet), "PreStart")]
[assembly: PostApplicationStartMethod(typeof(SwaggerNet), "PostStart")]

namespace MIROVIA.Services.LY.WebApi.App_Start
{
    public static class SwaggerNet
    {
        public static void PreStart()
        {
            // A request such as api/docs/JunChuan matches this template and carries swagger = true
            // from the route defaults.
            RouteTable.Routes.MapHttpRoute(
                 name: "SwaggerApi",
                 routeTemplate: "api/docs/{controller}",
                 defaults: new { swagger = true }
             );
        }

        public static void PostStart()
        {

            var config = GlobalConfiguration.Configuration;

            config.Filters.Add(new SwaggerActionFilter());
            try
            {
                // The XML path is mapped from the application root through HttpContext.Current; a
                // FileNotFoundException while building the provider stops startup with the setup
                // message below.
                config.Services.Replace(typeof(IDocumentationProvider),
                      new XmlCommentDocumentationProvider(HttpContext.Current.Server.MapPath("~/bin/MIROVIA.Services.LY.WebApi.XML")));
            }
            catch (FileNotFoundException)
            {
                throw new Exception("Please enable \"XML documentation file\" in project properties with default (bin\\MIROVIA.Services.LY.WebApi.XML) value or edit value in App_Start\\SwaggerNet.cs");
            }
        }
    }
}
