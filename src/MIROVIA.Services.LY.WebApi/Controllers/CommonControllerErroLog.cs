using System;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// CommonController.WriteErroLog until CommonController.cs itself is in the build (then this file leaves the project).
    /// </summary>
    public class CommonController
    {
        /// <summary>
        /// 写入系统错误日志
        /// </summary>
        public static void WriteErroLog(UserSession userSession, string sourceType, string sourceNO, bool isSuccess, string errorMessage)
        {
            try
            {
                new CommonDALHelper().WriteErroLog(userSession, sourceType, sourceNO, isSuccess, errorMessage);
            }
            catch (Exception)
            {
                // 吞掉异常
            }
        }
    }
}
