/*
 * Ninjavan data access that mostly forwards to the shared carrier routines in WayBillDALHelper,
 * passing the carrier name "Ninjavan" so they act on that carrier's waybills. Only the webhook
 * handler runs its own SQL: it resolves the pushed tracking number to a waybill id and appends one
 * track row for it.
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
    /// Ninjavan：运单列表、下单、面单、webhook 轨迹
    /// </summary>
    public static class NinjavanDALHelper
    {
        /// <summary>
        /// Ninjavan 的运单
        /// </summary>
        public static DataTable QueryWayBillInfo(NinjavanModel model, ref int count)
        {
            // count is passed by ref so the shared routine can set the total alongside the
            // returned page of rows.
            return WayBillDALHelper.QueryCarrierWayBills("Ninjavan", model.Number, model.page, model.limit, ref count);
        }

        /// <summary>
        /// 推送 Ninjavan 下单
        /// </summary>
        public static JObject Ninjavan_CreateOrder(NinjavanModel model)
        {
            return WayBillDALHelper.PushCarrierOrders("Ninjavan", model.Ids);
        }

        /// <summary>
        /// 推送 Ninjavan 下单（新加坡）
        /// </summary>
        public static JObject Ninjavan_CreateOrder_SG(NinjavanModel model)
        {
            // Same push as Ninjavan_CreateOrder, plus an anonymous options object carrying country
            // SG that PushCarrierOrders receives.
            return WayBillDALHelper.PushCarrierOrders("Ninjavan", model.Ids, new { country = "SG" });
        }

        /// <summary>
        /// Ninjavan 面单 PDF
        /// </summary>
        public static string Ninjavan_Print(NinjavanModel model)
        {
            return WayBillDALHelper.PrintCarrierLabels("Ninjavan", model.Ids);
        }

        /// <summary>
        /// 保存 webhook 推来的轨迹：按 Ninjavan 单号找运单，写运单轨迹
        /// </summary>
        public static bool Ninjavan_TrackReceive(Track_ReceiveModel model, UserSession userSession)
        {
            // A null tracking_id becomes empty and spaces are trimmed before the exact match on
            // FTRACKNO; with no order by, the first returned row is used when several waybills
            // share a number.
            DataTable dt = SqlHelper.Query("select FID from T_SAL_WAYBILL where FTRACKNO=@TrackNo", new SqlParameter("@TrackNo", (model.tracking_id ?? "").Trim())).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("运单不存在：" + model.tracking_id);
            }
            DateTime time;
            // An unparsable or missing timestamp falls back to the server's current time, and null
            // status or comments are stored as empty strings, so a sparse webhook still writes a
            // row.
            SqlHelper.ExecuteSQL("insert into T_SAL_WAYBILL_T(FWAYBILLID,FCREATEDATE,FSTAGE,FTRACKNAME,FREMARKS) values(@WayBillId,@Time,'Ninjavan',@Status,@Comments)",
                new SqlParameter("@WayBillId", Convert.ToInt32(dt.Rows[0]["FID"])), new SqlParameter("@Time", DateTime.TryParse(model.timestamp, out time) ? time : DateTime.Now),
                new SqlParameter("@Status", model.status ?? ""), new SqlParameter("@Comments", model.comments ?? ""));
            return true;
        }
    }
}
