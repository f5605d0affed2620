/*
 * Handles waybills of the JunChuan channel supplier by passing the carrier code to shared
 * WayBillDALHelper routines for track pulling, label building, listing and order creation. The
 * listing fetches all matching rows and pages them in memory, reporting the full count through
 * totalCount.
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
    /// 骏川（JunChuan:BaseAddress）：渠道供应商编码 JunChuan 的运单
    /// </summary>
    public static class JunChuanDALHelper
    {
        private const string Carrier = "JunChuan";

        /// <summary>
        /// 拉取已推送运单的轨迹
        /// </summary>
        public static void SearchShnner()
        {
            WayBillDALHelper.PullCarrierTracks(Carrier);
        }

        /// <summary>
        /// 批量生成标签：Ids（为空时 Id）的运单，返回 PDF 文件地址
        /// </summary>
        public static string BatchGetOrderLabel(JunChuanWayBillModel model, UserSession userSession)
        {
            // Ids is used when it has non-blank text, otherwise the single Id as text; IdList
            // turns that into the FID IN list.
            return WayBillDALHelper.CarrierLabel(Carrier, "FID in (" + CommonDALHelper.IdList(new[] { string.IsNullOrWhiteSpace(model.Ids) ? model.Id + "" : model.Ids }) + ")");
        }

        /// <summary>
        /// 查询骏川运单，分页，totalCount 为总数
        /// </summary>
        public static List<JunChuanWayBillModel> QueryWayBillFromJunChuan(JunChuanWayBillModel model, ref int totalCount)
        {
            List<JunChuanWayBillModel> list = Transformation.DataTableToList<JunChuanWayBillModel>(WayBillDALHelper.QueryCarrierWayBills(Carrier, model.Id, model.Number, model.SalerId));
            // The count is taken before paging, so it is the total of all matches, not the size of
            // the page.
            totalCount = list.Count;
            // Paging applies only when page and limit are both positive; e.g. page 3 with limit 20
            // skips 40 rows and takes 20. Otherwise the whole list is returned.
            return model.page > 0 && model.limit > 0 ? list.Skip((model.page - 1) * model.limit).Take(model.limit).ToList() : list;
        }

        /// <summary>
        /// 推单，跟踪号写回运单
        /// </summary>
        public static bool BatchCreateOrder(JunChuanWayBillModel model, UserSession userSession)
        {
            return WayBillDALHelper.CreateCarrierOrder(Carrier, model.Id);
        }
    }
}
