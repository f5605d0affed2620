/*
 * Records each tracking push received from 17Track by inserting the raw body and its request
 * headers as one new row stamped with the database's current time, and returns the ExecuteSQL
 * result unchanged.
 */
using System.Data.SqlClient;
using MIROVIA.Services.LY.DAL.ToolClass;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 17Track 轨迹推送
    /// </summary>
    public static class SeventeenTrackDALHelper
    {
        /// <summary>
        /// 保存收到的轨迹推送及其请求头
        /// </summary>
        public static int ReceiveTrack(string data, string headers)
        {
            return SqlHelper.ExecuteSQL("insert into T_BD_SEVENTEENTRACK(FDATA,FHEADERS,FCREATEDATE) values(@Data,@Headers,now())",
                new SqlParameter("@Data", data), new SqlParameter("@Headers", headers));
        }
    }
}
