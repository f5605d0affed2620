/*
 * Wraps COMONE carrier operations: pushing a waybill order, getting a label URL and listing
 * waybills. Each call delegates to the shared WayBillDALHelper carrier methods with a fixed
 * carrier name. The order and label calls also pass the appSettings key that holds the carrier's
 * base address.
 */
using System;
using System.Collections.Generic;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// COMONE：推单、面单、运单列表（appSettings COMONE:OrderAddress）
    /// </summary>
    public static class ComoneDALHelper
    {
        /// <summary>
        /// This is the carrier identifier passed into every WayBillDALHelper call in this class.
        /// </summary>
        private const string Carrier = "Comone";
        /// <summary>
        /// This is the appSettings key handed to WayBillDALHelper for the COMONE endpoint address.
        /// </summary>
        private const string BaseAddressKey = "COMONE:OrderAddress";

        /// <summary>
        /// 运单推送到COMONE下单，记下服务商单号；服务商拒单时抛出其原因
        /// </summary>
        public static bool BatchCreateOrder(ComoneWayBillModel model, UserSession userSession)
        {
            // Success is judged only by CarrierCreateOrder returning a non-empty string. The
            // anonymous object sends the login company along with the order.
            return !string.IsNullOrEmpty(WayBillDALHelper.CarrierCreateOrder(Carrier, BaseAddressKey, model.Id, userSession.UserId, new { company = userSession.LoginCompany }));
        }

        /// <summary>
        /// 运单（Id 或 ids）的COMONE面单，返回面单 PDF 的下载地址
        /// </summary>
        public static string BatchGetOrderLabel(ComoneWayBillModel model, UserSession userSession)
        {
            // The whole model is passed on, so it alone decides which waybills the label covers.
            return WayBillDALHelper.CarrierLabelUrl(Carrier, BaseAddressKey, model);
        }

        /// <summary>
        /// 推送到COMONE的运单
        /// </summary>
        public static List<ComoneWayBillModel> QueryWayBillFromComone(ComoneWayBillModel model)
        {
            return WayBillDALHelper.CarrierWayBills<ComoneWayBillModel>(Carrier, model);
        }
    }
}
