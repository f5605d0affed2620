/*
 * Queues track push messages. For each waybill whose customer has a WeChat OpenId, the single
 * newest track row is selected, and a pending message is inserted unless one already exists for
 * that waybill and that track row. Running the method again therefore adds a row only when a
 * waybill's newest track differs from the tracks already queued for it.
 */
using System.Data.SqlClient;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 小程序消息
    /// </summary>
    public static partial class AppletMessageDALHelper
    {
        /// <summary>
        /// 生成轨迹推送消息：绑定了微信（FOPENID）的客户，其运单（或 OrderId 指定的运单）的最新轨迹尚未推送过的，各生成一条待推送消息
        /// </summary>
        public static bool AddAllPushMessage(AppletMessageModel model)
        {
            // The lateral subquery takes the newest track by FCREATEDATE, with FID breaking ties.
            // The status text is the support-info name, or FTRACKNAME when no support-info row
            // matches. A blank OrderId covers every waybill.
            SqlHelper.ExecuteSQL(@"insert into T_BD_APPLETMESSAGE(OpenId,OrderId,TrackRowId,Status,Marks,TemplateId,OperationDate,CompanyName)
 select c.FOPENID,w.FNUMBER,t.FID,isnull(s.FNAME,t.FTRACKNAME),@Marks,@TemplateId,t.FCREATEDATE,@CompanyName
 from T_SAL_WAYBILL w join T_BD_CUSTOMER c on c.FID=w.FCUSTOMERID
 join lateral (select * from T_SAL_WAYBILL_T x where x.FWAYBILLID=w.FID order by x.FCREATEDATE desc,x.FID desc limit 1) t on true
 left join T_BD_SUPPORTINFO s on s.FID=t.FTRACKID
 where isnull(c.FOPENID,'')<>'' and (@OrderId='' or w.FNUMBER=@OrderId)
 and not exists(select 1 from T_BD_APPLETMESSAGE m where m.OrderId=w.FNUMBER and m.TrackRowId=t.FID)",
                new SqlParameter("@Marks", model.Marks ?? ""), new SqlParameter("@TemplateId", model.templateId ?? ""),
                new SqlParameter("@CompanyName", model.CompanyName ?? ""), new SqlParameter("@OrderId", (model.OrderId ?? "").Trim()));
            // The method returns true however many rows were inserted, including none.
            return true;
        }
    }
}
