// log4net reads its settings from the log4net section of Web.config.
[assembly: log4net.Config.XmlConfigurator(Watch = true)]

// Named by Global.asax.cs's using directive.
namespace MIROVIA.Services.LY.Model.Enums
{
}
