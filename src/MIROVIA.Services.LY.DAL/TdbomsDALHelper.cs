/*
 * Sends the Tdboms channel's waybill query, label printing and order push to the shared carrier
 * helpers in WayBillDALHelper, each called with the same carrier code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

using MIROVIA.Services.LY.Model.TdbomsModel;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 晋丰者世纪（Tdboms:BaseAddress）：渠道供应商编码 Tdboms 的运单
    /// </summary>
    public static class TdbomsDALHelper
    {
        private const string Carrier = "Tdboms";

        /// <summary>
        /// 查询晋丰者世纪运单
        /// </summary>
        public static List<WayBillModel> QueryWayBillFromTdboms(V_WayBillModel model)
        {
            return Transformation.DataTableToList<WayBillModel>(WayBillDALHelper.QueryCarrierWayBills(Carrier, model.Id, model.Number, model.SalerId));
        }

        /// <summary>
        /// 打印：运单号（逗号分隔）的标签，返回 PDF 文件地址
        /// </summary>
        public static string BatchGetOrderLabel(string numbers)
        {
            // The numbers are split on commas, trimmed and have single quotes doubled, then joined
            // into an IN list; e.g. "A1, B'2" gives FNUMBER in ('A1','B''2'). A null string
            // throws.
            return WayBillDALHelper.CarrierLabel(Carrier, "FNUMBER in ('" + string.Join("','", numbers.Split(',').Select(n => n.Trim().Replace("'", "''"))) + "')");
        }

        /// <summary>
        /// 推单，跟踪号写回运单
        /// </summary>
        public static bool BatchCreateOrder(TdbomsWayBillModel model)
        {
            // Only the model's Id is passed on.
            return WayBillDALHelper.CreateCarrierOrder(Carrier, model.Id);
        }
    }
}
