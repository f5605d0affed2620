using System.Data;
using System.Data.SqlClient;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 公共数据
    /// </summary>
    public class CommonDALHelper
    {
        /// <summary>
        /// 写入系统错误日志
        /// </summary>
        public void WriteErroLog(UserSession userSession, string sourceType, string sourceNO, bool isSuccess, string errorMessage)
        {
            SqlHelper.ExecuteSQL("insert into T_BD_ERRORLOG(FUSERID,FSOURCETYPE,FSOURCENO,FISSUCCESS,FERRORMESSAGE,FCREATEDATE) values(@UserId,@SourceType,@SourceNO,@IsSuccess,@ErrorMessage,now())",
                new SqlParameter("@UserId", userSession == null ? 0 : userSession.UserId),
                new SqlParameter("@SourceType", sourceType),
                new SqlParameter("@SourceNO", sourceNO),
                new SqlParameter("@IsSuccess", isSuccess ? 1 : 0),
                new SqlParameter("@ErrorMessage", errorMessage));
        }
    }
}
