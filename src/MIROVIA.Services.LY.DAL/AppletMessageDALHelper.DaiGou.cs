/*
 * Queues one pending push message in T_BD_APPLETMESSAGE for a purchase order, addressed to the
 * WeChat OpenId of the customer who created that order. The insert copies its row from the order
 * table joined to the customer, so nothing is queued, and false is returned, when the order is
 * missing or its creator has no OpenId. Null model fields are sent as empty strings.
 */
using System.Data.SqlClient;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    public static partial class AppletMessageDALHelper
    {
        /// <summary>
        /// 生成一条待推送消息，推送给代购订单（订单号 OrderId）的下单客户
        /// </summary>
        public static bool AddPushMessage(AppletMessageModel model, UserSession userSession)
        {
            return SqlHelper.ExecuteSQL(@"insert into T_BD_APPLETMESSAGE(OpenId,OrderId,Status,Marks,TemplateId,OperationDate,CompanyName)
 select c.FOPENID,o.订单号,@Status,@Marks,@TemplateId,now(),@CompanyName from 订单表 o join T_BD_CUSTOMER c on c.FID=o.创建人
 where o.订单号=@OrderId and isnull(c.FOPENID,'')<>''",
                new SqlParameter("@Status", model.Status ?? ""), new SqlParameter("@Marks", model.Marks ?? ""), new SqlParameter("@TemplateId", model.templateId ?? ""),
                new SqlParameter("@CompanyName", model.CompanyName ?? ""), new SqlParameter("@OrderId", model.OrderId ?? "")) > 0;
        }
    }
}
