using System;
using System.Collections.Generic;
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
    
        /// <summary>
        /// 查询辅助资料（按辅助资料类型编码），未禁用的，按ID排序
        /// </summary>
        public static List<SupportInfoModel> QuerySupportInfo(SupportInfoModel model)
        {
            string sql = @"select a.FID Id,a.FNUMBER Number,a.FNAME Name,b.FNUMBER SupporInfoTypeNumber
                from T_BD_SUPPORTINFO a join T_BD_SUPPORTINFOTYPE b on a.FSUPPORTINFOTYPEID=b.FID
                where a.FFORBIDSTATUS=0 and b.FNUMBER=@SupporInfoTypeNumber order by a.FID";
            return Transformation.DataTableToList<SupportInfoModel>(SqlHelper.Query(sql, new SqlParameter("@SupporInfoTypeNumber", model.SupporInfoTypeNumber)).Tables[0]);
        }

        /// <summary>
        /// 写入操作日志
        /// </summary>
        public static int WriteOperateLog(OperationLogModel model)
        {
            string sql = @"insert into T_BD_OPERATIONLOG(UserId,BillId,TableName,OperateDate,OperateType,Contents,JsonData)
                values(@UserId,@BillId,@TableName,@OperateDate,@OperateType,@Contents,@JsonData)";
            return SqlHelper.ExecuteSQL(sql,
                new SqlParameter("@UserId", (object)model.UserId),
                new SqlParameter("@BillId", (object)model.BillId),
                new SqlParameter("@TableName", model.TableName),
                new SqlParameter("@OperateDate", string.IsNullOrWhiteSpace(model.OperateDate) ? DateTime.Now : Convert.ToDateTime(model.OperateDate)),
                new SqlParameter("@OperateType", model.OperateType),
                new SqlParameter("@Contents", model.Contents),
                new SqlParameter("@JsonData", model.JsonData));
        }
    }
}
