// 暂代 src/WebApi/Controllers/CommonController.cs 中的 WriteErroLog（同一方法体），该文件进入编译时删去本文件。
using System;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class CommonController : ApiController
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
