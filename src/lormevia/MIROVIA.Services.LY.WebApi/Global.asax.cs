/*
 * Sets up the ASP.NET Web API application at startup. It replaces the assemblies resolver, allows
 * CORS from any origin, maps an action-based route, and fixes the JSON date format. It then starts
 * a background thread that waits 30 seconds and calls the ScheduleManage job starters in turn.
 * Unhandled errors are logged, and ScheduleManage.ShutdownAll runs when the application ends.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Web;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.Model.Enums;


namespace MIROVIA.Services.LY.WebApi
{
    public class Global : HttpApplication
    {
        private static log4net.ILog logger = LogManager.GetLogger("logger");

        protected void Application_Start(object sender, EventArgs e)
        {
            // Controllers are found through LocalAssembliesResolver instead of the default
            // resolver.
            GlobalConfiguration.Configuration.Services.Replace(typeof(IAssembliesResolver), new LocalAssembliesResolver());
            GlobalConfiguration.Configuration.EnableCors(new System.Web.Http.Cors.EnableCorsAttribute(origins: "*", headers: "*", methods: "*"));
            // The template includes {action}, so endpoints are addressed by method name, for
            // example api/SignFor/UpLoadSignForImage.
            GlobalConfiguration.Configuration.Routes.MapHttpRoute(
                name: "default-api",
                routeTemplate: "api/{controller}/{action}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );

            // 作为应用程序的入口，都会执行这行代码。
            // API返回值序列化：时间格式
            ReturnDataFormatInJsonSerializersSettings();
            try
            {
                //运行定时任务
                Thread mThread = new Thread(() =>
                {
                    // After the 30-second delay, the starters run one after another on this
                    // thread, in the order listed.
                    Thread.Sleep(30000);
                    ScheduleManage.AfulogisticsWork_YC_New();
                    ScheduleManage.AfulogisticsWork();
                    ScheduleManage.Show();
                    ScheduleManage.GarteLorWork();
                    ScheduleManage.YiJingTongWork();
                    ScheduleManage.DongMaPush_Customer();
                    ScheduleManage.DongMaSendEmail();
                    ScheduleManage.WxPushRpaReaper();
                    ScheduleManage.TrackPullTask();
                });
                // A background thread does not keep the process alive during shutdown.
                mThread.IsBackground = true;
                mThread.Start();
            }
            catch (Exception ex)
            {
                logger.Error("Thread执行失败" + System.DateTime.Now.ToString() + ":" + ex.Message);
            }
            logger.Info("Application Start ...");
        }

        /// <summary>
        /// API返回值序列化设置
        /// </summary>
        private static void ReturnDataFormatInJsonSerializersSettings()
        {
            JsonSerializerSettings jsonSNSettings = GlobalConfiguration.Configuration.Formatters.JsonFormatter.SerializerSettings;
            // DateTime values are converted to local time and written in the fixed 24-hour
            // "yyyy-MM-dd HH:mm:ss" format.
            jsonSNSettings.DateTimeZoneHandling = Newtonsoft.Json.DateTimeZoneHandling.Local;
            jsonSNSettings.DateFormatString = "yyyy-MM-dd HH:mm:ss";
        }

        protected void Session_Start(object sender, EventArgs e)
        {
        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {

        }

        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {

        }

        protected void Application_Error(object sender, EventArgs e)
        {
            // GetBaseException unwraps to the innermost exception, so the log shows the root cause
            // instead of the wrapper.
            Exception exc = Server.GetLastError().GetBaseException();
            logger.Error("Application_Error ", exc);
        }

        protected void Session_End(object sender, EventArgs e)
        {
        }

        protected void Application_End(object sender, EventArgs e)
        {
            // Stops the scheduled jobs started from Application_Start before the end of the
            // application is logged.
            ScheduleManage.ShutdownAll();
            logger.Info("Application End ...");
        }
    }
}
