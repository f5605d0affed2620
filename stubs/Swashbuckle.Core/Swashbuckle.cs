// Stand-in for Swashbuckle.Core 5 (Swashbuckle.Application, Swashbuckle.Swagger), which no registry here serves.
// Only the members SwaggerConfig.Register calls; nothing calls Register, so they hold what is set and serve no documents.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Description;
using Swashbuckle.Swagger;

namespace Swashbuckle.Application
{
    /// <summary>
    /// Imitates the Swashbuckle configuration calls by storing what each configure callback sets,
    /// so that code configuring Swagger compiles and runs while no Swagger document or UI is
    /// served.
    /// </summary>
    public static class HttpConfigurationExtensions
    {
        /// <summary>
        /// The real EnableSwagger also adds the Swagger docs route to httpConfig; here configure
        /// runs and httpConfig is only kept.
        /// </summary>
        public static SwaggerEnabledConfiguration EnableSwagger(this HttpConfiguration httpConfig, Action<SwaggerDocsConfig> configure)
        {
            SwaggerDocsConfig config = new SwaggerDocsConfig();
            configure(config);
            return new SwaggerEnabledConfiguration(httpConfig, config);
        }
    }

    public class SwaggerEnabledConfiguration
    {
        public SwaggerEnabledConfiguration(HttpConfiguration httpConfig, SwaggerDocsConfig docsConfig)
        {
            HttpConfig = httpConfig;
            DocsConfig = docsConfig;
        }

        public HttpConfiguration HttpConfig { get; private set; }
        public SwaggerDocsConfig DocsConfig { get; private set; }
        public SwaggerUiConfig UiConfig { get; private set; }

        /// <summary>
        /// The real EnableSwaggerUi registers the UI route; this one only stores the settings.
        /// </summary>
        public void EnableSwaggerUi(Action<SwaggerUiConfig> configure)
        {
            UiConfig = new SwaggerUiConfig();
            configure(UiConfig);
        }
    }

    public class SwaggerDocsConfig
    {
        public string Version { get; private set; }
        public string Title { get; private set; }
        public List<BasicAuthSchemeBuilder> SecuritySchemes { get; } = new List<BasicAuthSchemeBuilder>();
        public List<Type> DocumentFilters { get; } = new List<Type>();
        public List<string> XmlCommentsPaths { get; } = new List<string>();

        public void SingleApiVersion(string version, string title)
        {
            Version = version;
            Title = title;
        }

        public BasicAuthSchemeBuilder BasicAuth(string name)
        {
            BasicAuthSchemeBuilder builder = new BasicAuthSchemeBuilder(name);
            SecuritySchemes.Add(builder);
            return builder;
        }

        public void DocumentFilter<TFilter>() where TFilter : IDocumentFilter, new()
        {
            DocumentFilters.Add(typeof(TFilter));
        }

        public void IncludeXmlComments(string filePath)
        {
            XmlCommentsPaths.Add(filePath);
        }
    }

    public class BasicAuthSchemeBuilder
    {
        public BasicAuthSchemeBuilder(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
        public string DescriptionText { get; private set; }

        public BasicAuthSchemeBuilder Description(string description)
        {
            DescriptionText = description;
            return this;
        }
    }

    public class SwaggerUiConfig
    {
    }
}

namespace Swashbuckle.Swagger
{
    public interface IDocumentFilter
    {
        void Apply(SwaggerDocument swaggerDoc, SchemaRegistry schemaRegistry, IApiExplorer apiExplorer);
    }

    public class SwaggerDocument
    {
        public IDictionary<string, PathItem> paths { get; set; } = new Dictionary<string, PathItem>();
    }

    public class PathItem
    {
    }

    public class SchemaRegistry
    {
    }

    public static class ApiDescriptionExtensions
    {
        /// <summary>The action's attributes of the type, then its controller's.</summary>
        public static IEnumerable<object> GetControllerAndActionAttributes<T>(this ApiDescription apiDescription)
        {
            return apiDescription.ActionDescriptor.GetCustomAttributes<object>().Where(a => a is T)
                .Concat(apiDescription.ActionDescriptor.ControllerDescriptor.GetCustomAttributes<object>().Where(a => a is T));
        }
    }
}

namespace Swashbuckle.Swagger.Annotations
{
    /// <summary>Present so that `using Swashbuckle.Swagger.Annotations;` compiles; no file applies it.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true)]
    public class SwaggerResponseAttribute : Attribute
    {
    }
}
