/*
 * Hands Web API a list containing only this project's own assembly, so controller discovery and
 * other assembly scans find no types in referenced assemblies.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using System.Reflection;

namespace MIROVIA.Services.LY.WebApi
{
    public class LocalAssembliesResolver : IAssembliesResolver
    {
        public ICollection<Assembly> GetAssemblies()
        {
            List<Assembly> baseAssemblies = new List<Assembly>();
            baseAssemblies.Add(typeof(LocalAssembliesResolver).Assembly);

            return baseAssemblies;
        }
    }
}
