/*
 * Thin adapter for the "Badatong" carrier. Each method forwards to a shared WayBillDALHelper
 * routine, passing this carrier name and the appSettings key that holds its base address. Order
 * creation reports success when the returned carrier number is non-empty, and the label and list
 * calls return the helper's results unchanged.
 */
using System;
using System.Collections.Generic;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 绑大通：推单、面单、运单列表（appSettings Badatong:BaseAddress）
    /// </summary>
    public static class BadatongDALHelper
    {
        private const string Carrier = "Badatong";
        private const string BaseAddressKey = "Badatong:BaseAddress";

        /// <summary>
        /// 运单推送到绑大通下单，记下服务商单号；服务商拒单时抛出其原因
        /// </summary>
        public static bool BatchCreateOrder(BadatongWayBillModel model, UserSession userSession)
        {
            // The session's company is passed as an extra anonymous payload. A null or empty
            // carrier number from the helper gives false.
            return !string.IsNullOrEmpty(WayBillDALHelper.CarrierCreateOrder(Carrier, BaseAddressKey, model.Id, userSession.UserId, new { company = userSession.LoginCompany }));
        }

        /// <summary>
        /// 运单（Id 或 ids）的绑大通面单，返回面单 PDF 文件地址
        /// </summary>
        public static string BatchGetOrderLabel(BadatongWayBillModel model, UserSession userSession)
        {
            // Returns whatever file address the shared label routine returns for this carrier.
            return WayBillDALHelper.CarrierLabelPdf(Carrier, BaseAddressKey, model);
        }

        /// <summary>
        /// 推送到绑大通的运单
        /// </summary>
        public static List<BadatongWayBillModel> QueryWayBillFromBadatong(BadatongWayBillModel model)
        {
            // Filtering is done by the shared routine, using this carrier name and the model's
            // fields.
            return WayBillDALHelper.CarrierWayBills<BadatongWayBillModel>(Carrier, model);
        }
    }
}
