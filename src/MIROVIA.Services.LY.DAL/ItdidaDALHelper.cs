/*
 * Routes Itdida carrier operations to the shared WayBillDALHelper routines under the carrier code
 * and base-address config key: order creation, label download address and waybill listing. Unlike
 * the InOneHour wrapper, nothing is caught here, so exceptions from the shared routines reach the
 * caller.
 */
using System;
using System.Collections.Generic;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 白俄（Itdida）：推单、面单、运单列表（appSettings Itdida:BaseAddress）
    /// </summary>
    public static class ItdidaDALHelper
    {
        private const string Carrier = "Itdida";
        private const string BaseAddressKey = "Itdida:BaseAddress";

        /// <summary>
        /// 运单推送到白俄（Itdida）下单，记下服务商单号；服务商拒单时抛出其原因
        /// </summary>
        public static bool BatchCreateOrder(ItdidaWayBillModel model, UserSession userSession)
        {
            // Success means the shared routine returned a non-empty order number; a null or empty
            // result gives false. The user's login company goes along as extra order data.
            return !string.IsNullOrEmpty(WayBillDALHelper.CarrierCreateOrder(Carrier, BaseAddressKey, model.Id, userSession.UserId, new { company = userSession.LoginCompany }));
        }

        /// <summary>
        /// 运单（Id 或 ids）的白俄（Itdida）面单，返回面单 PDF 的下载地址
        /// </summary>
        public static string BatchGetOrderLabel(ItdidaWayBillModel model, UserSession userSession)
        {
            // Uses CarrierLabelUrl rather than the CarrierLabelPdf call made for InOneHour, and
            // returns its string directly.
            return WayBillDALHelper.CarrierLabelUrl(Carrier, BaseAddressKey, model);
        }

        /// <summary>
        /// 推送到白俄（Itdida）的运单
        /// </summary>
        public static List<ItdidaWayBillModel> QueryWayBillFromItdida(ItdidaWayBillModel model)
        {
            return WayBillDALHelper.CarrierWayBills<ItdidaWayBillModel>(Carrier, model);
        }
    }
}
