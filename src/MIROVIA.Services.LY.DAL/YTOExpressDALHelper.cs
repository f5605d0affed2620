/*
 * Serves the carrier keyed "YTOExpress" by routing tracking, waybill lists, order creation and
 * labels through WayBillDALHelper. The single Carrier constant keeps all four operations on the
 * same key, so changing the carrier key here changes every call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

using Newtonsoft.Json.Linq;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 圆通（YTOExpress:BaseAddress）：渠道供应商编码 YTOExpress 的运单
    /// </summary>
    public static class YTOExpressDALHelper
    {
        private const string Carrier = "YTOExpress";

        /// <summary>
        /// 查询圆通轨迹：承运商的应答（code、msg、data.events）
        /// </summary>
        public static JObject QueryYTOExpressTrack(string trackNo)
        {
            // Sends the number as trackingNumber to the carrier's "track" action and returns its
            // JSON answer unchanged.
            return WayBillDALHelper.PostCarrier(Carrier, "track", new { trackingNumber = trackNo }, false);
        }

        /// <summary>
        /// 查询圆通运单
        /// </summary>
        public static List<YTOExpressWayBillModel> QueryWayBillFromYTOExpress(YTOExpressWayBillModel model)
        {
            // Filters the carrier's waybills by the model's Id, Number and SalerId and maps the
            // rows to the model.
            return Transformation.DataTableToList<YTOExpressWayBillModel>(WayBillDALHelper.QueryCarrierWayBills(Carrier, model.Id, model.Number, model.SalerId));
        }

        /// <summary>
        /// 推单，跟踪号写回运单
        /// </summary>
        public static bool BatchCreateOrder(YTOExpressWayBillModel model)
        {
            // Only model.Id is passed on to the order creation.
            return WayBillDALHelper.CreateCarrierOrder(Carrier, model.Id);
        }

        /// <summary>
        /// 面单：Ids（为空时 Id）的运单，返回 PDF 文件地址
        /// </summary>
        public static string BatchGetOrderLabel(YTOExpressWayBillModel model)
        {
            // Ids wins when it is not blank. Otherwise the single Id is used: a blank Ids with Id
            // 15 passes ["15"] to IdList to build the FID filter.
            return WayBillDALHelper.CarrierLabel(Carrier, "FID in (" + CommonDALHelper.IdList(new[] { string.IsNullOrWhiteSpace(model.Ids) ? model.Id + "" : model.Ids }) + ")");
        }
    }
}
