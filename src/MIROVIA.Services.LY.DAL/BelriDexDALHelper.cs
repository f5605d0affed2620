/*
 * Handles three BelriDex flows: a tracking lookup for the newest waybill whose number starts with
 * BLD, an upsert that marks an incoming parcel as stored, and an order push that creates a partner
 * waybill numbered BLD plus the order number. The push and the lookup share that BLD prefix, so
 * waybills created by the push are the ones the lookup can find. Each method reports bad input or
 * the outcome as a message or response model.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json.Linq;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// BelriDex：包裹入库推送、订单推送、物流查询
    /// </summary>
    public static class BelriDexDALHelper
    {
        /// <summary>
        /// 查询最近一票 BelriDex 订单在 BelriDex 的物流
        /// </summary>
        public static HttpResponseModel QueryLogisticOrder()
        {
            // Takes the row with the highest FID among BLD-prefixed waybills, which is the most
            // recently inserted one. Only the first table of the result set is read.
            DataTable dt = SqlHelper.Query("select FNUMBER,FTRACKNO from T_SAL_WAYBILL where FNUMBER like 'BLD%' order by FID desc limit 1").Tables[0];
            if (dt.Rows.Count == 0)
            {
                return new HttpResponseModel { code = HttpResponseCode.Fail, msg = "暂无 BelriDex 订单" };
            }
            // The tracking cell is joined to an empty string, so a DBNull value becomes an empty
            // string instead of failing a cast.
            JObject answer = WayBillDALHelper.PostCarrier("BelriDex", "track", new { trackingNumber = "" + dt.Rows[0]["FTRACKNO"] }, false);
            // A carrier code of 0 counts as success. Because + binds tighter than ??, the message
            // falls back to the waybill number when the carrier sends no msg.
            return new HttpResponseModel
            {
                code = (int)answer["code"] == 0 ? HttpResponseCode.Success : HttpResponseCode.Fail, msg = (string)answer["msg"] ?? "" + dt.Rows[0]["FNUMBER"], data = answer["data"]
            };
        }

        /// <summary>
        /// 包裹入库：已有的快递改为已入库，没有的建为已入库快递
        /// </summary>
        public static string BelriDexReceivePackage(BelriDexPackage package)
        {
            // Only the express number is required; customer, piece count and weight may be absent.
            if (package == null || string.IsNullOrWhiteSpace(package.ExpressNO))
            {
                return "快递单号不能为空";
            }
            // Absent optional values are sent as DBNull, so isnull in the update keeps the stored
            // column instead of overwriting it. The same array is reused by the insert.
            SqlParameter[] parameters = { new SqlParameter("@ExpressNO", package.ExpressNO.Trim()), new SqlParameter("@CustomerId", (object)(int?)package.CustomerId ?? DBNull.Value),
                new SqlParameter("@Pcs", (object)package.Pcs ?? DBNull.Value), new SqlParameter("@Weight", (object)package.Weight ?? DBNull.Value) };
            // Update first and insert only when no row was affected, so a repeated call for one
            // express number updates the existing row.
            if (SqlHelper.ExecuteSQL(@"update T_SAL_DELIVERYEXPRESS set FSTATUS='已入库',FSTORAGEDATE=now(),FCUSTOMERID=isnull(@CustomerId,FCUSTOMERID),FPCS=isnull(@Pcs,FPCS),
                FWEIGHT=isnull(@Weight,FWEIGHT) where FEXPRESSNO=@ExpressNO", parameters) == 0)
            {
                SqlHelper.ExecuteSQL("insert into T_SAL_DELIVERYEXPRESS(FEXPRESSNO,FCUSTOMERID,FSTATUS,FPCS,FWEIGHT,FSTORAGEDATE) values(@ExpressNO,@CustomerId,'已入库',@Pcs,@Weight,now())", parameters);
            }
            return "操作成功";
        }

        /// <summary>
        /// 订单推送：订单号未推送过时建待入库运单（BLD+订单号）
        /// </summary>
        public static string BelriDexReceiveOrder(DaGuanJiaWayBillPush order)
        {
            if (order == null || string.IsNullOrWhiteSpace(order.OrderNo))
            {
                return "订单号不能为空";
            }
            // The check uses the trimmed number with the prefix, so order " 123 " is checked as
            // BLD123, the same number given to AddPartnerWayBill below.
            if (SqlHelper.Query("select 1 from T_SAL_WAYBILL where FNUMBER=@Number", new SqlParameter("@Number", "BLD" + order.OrderNo.Trim())).Tables[0].Rows.Count > 0)
            {
                return string.Format("订单{0}已推送", order.OrderNo);
            }
            // FormNO keeps the order number without the prefix, while the waybill number passed
            // separately carries BLD.
            WayBillModel model = new WayBillModel
            {
                Consignees = order.ReceiverName, Tel = order.ReceiverPhone, Address = order.ReceiverAddress, GoodsName = order.GoodsName, QTY = order.Qty, Weight = order.Weight,
                ExpressNo = order.ExpressNo, FormNO = order.OrderNo
            };
            // A newly constructed UserSession is passed rather than a caller's session.
            WayBillDALHelper.AddPartnerWayBill(model, "BLD" + order.OrderNo.Trim(), new UserSession());
            return "操作成功";
        }
    }
}
