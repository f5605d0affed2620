/*
 * Sends orders for six carriers through one shared creation path. Each method differs only in the
 * carrier key passed to WayBillDALHelper.CreateCarrierOrder, and model.Id is the only model value
 * forwarded. Only YellowDuck also has a waybill query. Supporting another carrier here means one
 * more method with its own key.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 小黄鸭（YellowDuck:BaseAddress）及天汇、泰祺、福咔乐、三色、远峰（各自的 BaseAddress）推单
    /// </summary>
    public static class YellowDuckDALHelper
    {
        /// <summary>
        /// 查询小黄鸭运单（渠道供应商编码 YellowDuck）
        /// </summary>
        public static List<YellowDuckWayBillModel> QueryWayBillFromYellowDuck(YellowDuckWayBillModel model)
        {
            // Uses the same "YellowDuck" key as its order method, so the listed waybills are the
            // ones that method pushes.
            return Transformation.DataTableToList<YellowDuckWayBillModel>(WayBillDALHelper.QueryCarrierWayBills("YellowDuck", model.Id, model.Number, model.SalerId));
        }

        /// <summary>
        /// 小黄鸭推单
        /// </summary>
        public static bool BatchCreateOrder(YellowDuckWayBillModel model) => WayBillDALHelper.CreateCarrierOrder("YellowDuck", model.Id);

        /// <summary>
        /// 天汇推单
        /// </summary>
        public static bool TianHuiBatchCreateOrder(YellowDuckWayBillModel model) => WayBillDALHelper.CreateCarrierOrder("TianHui", model.Id);

        /// <summary>
        /// 泰祺推单
        /// </summary>
        public static bool TaiQiBatchCreateOrder(YellowDuckWayBillModel model) => WayBillDALHelper.CreateCarrierOrder("TaiQi", model.Id);

        /// <summary>
        /// 福咔乐推单
        /// </summary>
        public static bool FuKaLeBatchCreateOrder(YellowDuckWayBillModel model) => WayBillDALHelper.CreateCarrierOrder("FuKaLe", model.Id);

        /// <summary>
        /// 三色推单
        /// </summary>
        public static bool SanSeBatchCreateOrder(YellowDuckWayBillModel model) => WayBillDALHelper.CreateCarrierOrder("SanSe", model.Id);

        /// <summary>
        /// 远峰推单
        /// </summary>
        public static bool YuanFengBatchCreateOrder(YellowDuckWayBillModel model) => WayBillDALHelper.CreateCarrierOrder("YuanFeng", model.Id);
    }
}
