/*
 * Wraps Flash Express calls around the shared carrier helpers in WayBillDALHelper. Each call
 * passes either the carrier name, which selects Flash orders and waybills, or the appSettings key
 * that locates the Flash endpoint. CreateOrder turns any failure into a failed response, while the
 * label, waybill and route methods let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// Flash Express：下单、面单、轨迹、运单列表（appSettings FlashExpress:BaseAddress）
    /// </summary>
    public static class FlashExpressDALHelper
    {
        /// <summary>
        /// Carrier name handed to the shared helpers for order creation, waybill lookup and PDF
        /// writing.
        /// </summary>
        private const string Carrier = "FlashExpress";
        private const string BaseAddressKey = "FlashExpress:BaseAddress";

        /// <summary>
        /// 运单推送到 Flash 下单（FormNO 为商户单据类型）；成功时 data 为运单 Id 与 Flash 单号，拒单时 msg 为原因
        /// </summary>
        public static HttpResponseModel CreateOrder(WayBillModel wayBillModel)
        {
            // The response starts as Fail, so an exception anywhere in the try leaves it failed
            // with the exception text in msg.
            HttpResponseModel res = new HttpResponseModel { code = HttpResponseCode.Fail };
            try
            {
                // FormNO travels as the extra formNo field of the request, and the returned Flash
                // number is what goes back as TrackNO.
                string trackNo = WayBillDALHelper.CarrierCreateOrder(Carrier, BaseAddressKey, wayBillModel.Id, wayBillModel.CreaterId, new { formNo = wayBillModel.FormNO });
                res.code = HttpResponseCode.Success;
                res.data = new { wayBillModel.Id, TrackNO = trackNo };
            }
            catch (Exception ex)
            {
                res.msg = ex.Message;
            }
            return res;
        }

        /// <summary>
        /// 推送到 Flash 的运单
        /// </summary>
        public static List<FlashExpressWayBillModel> QueryWayBillToFlashExpress(FlashExpressWayBillModel model)
        {
            return WayBillDALHelper.CarrierWayBills<FlashExpressWayBillModel>(Carrier, model);
        }

        /// <summary>
        /// Flash 单号的小标签（是否单扫随请求送给 Flash），写成 PDF，返回文件地址
        /// </summary>
        public static string GetSmallLabelFile(string trackNo, bool isDanSao)
        {
            // A null number is sent as an empty string. This label's lines become the only entry
            // of the array CarrierWritePdf takes, so each call writes a PDF holding one label.
            string[] lines = WayBillDALHelper.CarrierLabelLines(BaseAddressKey, new { trackingNumber = trackNo ?? "", isDanSao });
            return WayBillDALHelper.CarrierWritePdf(Carrier, new[] { lines });
        }

        /// <summary>
        /// Flash 单号的轨迹；Flash 不认识的单号返回空
        /// </summary>
        public static object QueryRoutesBatch(string trackNo)
        {
            return WayBillDALHelper.CarrierEvents(BaseAddressKey, trackNo);
        }
    }
}
