/*
 * Reads enabled ports from T_BD_PORTINFO, either all of them or one by FID, ordered by FID.
 */
using System.Data;
using System.Data.SqlClient;
using MIROVIA.Services.LY.DAL.ToolClass;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 码头信息
    /// </summary>
    public static class PortInfoDALHelper
    {
        /// <summary>
        /// 查询码头信息，不传码头ID查全部
        /// </summary>
        public static DataTable SelectPortInfo(long? portId)
        {
            string sql = "select FID,FNUMBER,FNAME,FCOUNTRY,FREMARK from T_BD_PORTINFO where FFORBIDSTATUS=0";
            if (portId.HasValue)
            {
                sql += " and FID=@PortId";
            }
            // @PortId is always bound, as 0 when no id is given, but the text only uses it when
            // the id filter was appended.
            return SqlHelper.Query(sql + " order by FID", new SqlParameter("@PortId", portId ?? 0)).Tables[0];
        }
    }
}
