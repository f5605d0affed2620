// Stand-in for WebActivatorEx, which no registry here serves: ASP.NET calls ActivationManager.Run before the
// application starts; it runs the PreApplicationStartMethod methods of the application's assemblies at once, and
// ActivationModule (registered in Web.config) runs their PostApplicationStartMethod methods once, after Application_Start.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;

[assembly: PreApplicationStartMethod(typeof(WebActivatorEx.ActivationManager), "Run")]

namespace WebActivatorEx
{
    /// <summary>
    /// Runs the pre-start methods when ASP.NET calls Run and the post-start methods once, from the
    /// first ActivationModule.Init.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class PreApplicationStartMethodAttribute : BaseActivationMethodAttribute
    {
        public PreApplicationStartMethodAttribute(Type type, string methodName) : base(type, methodName) { }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class PostApplicationStartMethodAttribute : BaseActivationMethodAttribute
    {
        public PostApplicationStartMethodAttribute(Type type, string methodName) : base(type, methodName) { }
    }

    public abstract class BaseActivationMethodAttribute : Attribute
    {
        protected BaseActivationMethodAttribute(Type type, string methodName)
        {
            Type = type;
            MethodName = methodName;
        }

        public Type Type { get; private set; }
        public string MethodName { get; private set; }

        public void InvokeMethod()
        {
            Type.GetMethod(MethodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, null);
        }
    }

    public static class ActivationManager
    {
        private static bool postStarted;

        public static void Run()
        {
            RunActivationMethods<PreApplicationStartMethodAttribute>();
        }

        internal static void RunPostStartMethods()
        {
            lock (typeof(ActivationManager))
            {
                if (postStarted)
                {
                    return;
                }
                postStarted = true;
            }
            RunActivationMethods<PostApplicationStartMethodAttribute>();
        }

        private static void RunActivationMethods<T>() where T : BaseActivationMethodAttribute
        {
            // Only DLLs in the bin folder are scanned, and a file that is not a .NET assembly is
            // skipped.
            foreach (string file in Directory.GetFiles(HttpRuntime.BinDirectory, "*.dll"))
            {
                Assembly assembly;
                try
                {
                    assembly = Assembly.Load(AssemblyName.GetAssemblyName(file));
                }
                catch (BadImageFormatException)
                {
                    continue;
                }
                foreach (T attribute in assembly.GetCustomAttributes(typeof(T), false).Cast<T>())
                {
                    attribute.InvokeMethod();
                }
            }
        }
    }

    /// <summary>Runs the post-start methods when the first application instance is set up.</summary>
    public class ActivationModule : IHttpModule
    {
        public void Init(HttpApplication context)
        {
            ActivationManager.RunPostStartMethods();
        }

        public void Dispose()
        {
        }
    }
}
