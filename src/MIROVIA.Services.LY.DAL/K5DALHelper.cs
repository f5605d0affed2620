/*
 * Handles waybills of the K5 channel supplier with the same shared WayBillDALHelper routines as
 * JunChuan: track pulling, label building, listing and order creation, keyed by the carrier code.
 * Unlike JunChuan, the listing is returned whole, with no paging or total count.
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
    /// K5（K5:BaseAddress）：渠道供应商编码 K5 的运单
    /// </summary>
    public static class K5DALHelper
    {
        private const string Carrier = "K5";

        /// <summary>
        /// 拉取已推送运单的轨迹
        /// </summary>
        public static void SearchShnner()
        {
            WayBillDALHelper.PullCarrierTracks(Carrier);
        }

        /// <summary>
        /// 批量打印：Ids（为空时 Id）的运单，返回 PDF 文件地址
        /// </summary>
        public static string BatchGetOrderLabel(K5WayBillModel model, UserSession user)
        {
            // Non-blank Ids takes priority; otherwise the single Id is turned into text and used
            // as the FID filter.
            return WayBillDALHelper.CarrierLabel(Carrier, "FID in (" + CommonDALHelper.IdList(new[] { string.IsNullOrWhiteSpace(model.Ids) ? model.Id + "" : model.Ids }) + ")");
        }

        /// <summary>
        /// 查询 K5 运单
        /// </summary>
        public static List<K5WayBillModel> QueryWayBillFromK5(K5WayBillModel model)
        {
            return Transformation.DataTableToList<K5WayBillModel>(WayBillDALHelper.QueryCarrierWayBills(Carrier, model.Id, model.Number, model.SalerId));
        }

        /// <summary>
        /// 推单，跟踪号写回运单
        /// </summary>
        public static bool BatchCreateOrder(K5WayBillModel model, UserSession user)
        {
            return WayBillDALHelper.CreateCarrierOrder(Carrier, model.Id);
        }
    }
}
