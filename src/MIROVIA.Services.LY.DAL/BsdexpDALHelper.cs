/*
 * Routes Bsdexp booking, label printing and waybill listing to the shared carrier routines in
 * WayBillDALHelper. Each call passes the carrier name held in Carrier, and booking and labels also
 * pass the configuration key for the base address.
 */
using System;
using System.Collections.Generic;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// Bsdexp：推单、面单、运单列表（appSettings Bsdexp:BaseAddress）
    /// </summary>
    public static class BsdexpDALHelper
    {
        private const string Carrier = "Bsdexp";
        private const string BaseAddressKey = "Bsdexp:BaseAddress";

        /// <summary>
        /// 运单推送到Bsdexp下单，记下服务商单号；服务商拒单时抛出其原因
        /// </summary>
        public static bool BatchCreateOrder(BsdexpWayBillModel model, UserSession userSession)
        {
            // Success means the shared booking call returned a non-empty string. The login company
            // is sent as extra body data.
            return !string.IsNullOrEmpty(WayBillDALHelper.CarrierCreateOrder(Carrier, BaseAddressKey, model.Id, userSession.UserId, new { company = userSession.LoginCompany }));
        }

        /// <summary>
        /// 运单（Id 或 ids）的Bsdexp面单，返回面单 PDF 文件地址
        /// </summary>
        public static string BatchGetOrderLabel(BsdexpWayBillModel model, UserSession userSession)
        {
            // The whole model is passed so the shared routine can pick the waybills from it.
            return WayBillDALHelper.CarrierLabelPdf(Carrier, BaseAddressKey, model);
        }

        /// <summary>
        /// 推送到Bsdexp的运单
        /// </summary>
        public static List<BsdexpWayBillModel> QueryWayBillFromBsdexp(BsdexpWayBillModel model)
        {
            // Filtering by carrier name is left to the shared routine.
            return WayBillDALHelper.CarrierWayBills<BsdexpWayBillModel>(Carrier, model);
        }
    }
}
