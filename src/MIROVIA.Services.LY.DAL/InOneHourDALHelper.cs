/*
 * Routes InOneHour carrier work to shared WayBillDALHelper routines, passing the carrier code and
 * the config key for the carrier's base address. That work is listing pushed waybills, creating
 * orders and producing label PDFs. The push and print methods turn every exception into a
 * PrintEntity with Error "1" and the exception message, so callers check Error instead of
 * catching.
 */
using System;
using System.Collections.Generic;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 1小时达：推单、面单、运单列表（appSettings InOneHour:BaseAddress）
    /// </summary>
    public static class InOneHourDALHelper
    {
        /// <summary>
        /// Carrier code passed to each shared waybill routine below; the base-address key names the
        /// appSettings entry those routines are given.
        /// </summary>
        private const string Carrier = "InOneHour";
        private const string BaseAddressKey = "InOneHour:BaseAddress";

        /// <summary>
        /// 推送到1小时达的运单
        /// </summary>
        public static List<InOneHourModel> QueryWayBillInfo(InOneHourModel model)
        {
            return WayBillDALHelper.CarrierWayBills<InOneHourModel>(Carrier, model);
        }

        /// <summary>
        /// 运单推送到1小时达下单；Error 为 "0" 时成功并带回服务商单号，否则 Message 为原因
        /// </summary>
        public static PrintEntity InOneHourPush(InOneHourModel model)
        {
            try
            {
                // The trailing null means no extra data goes with this order, unlike the Itdida
                // helper, which passes the login company.
                string trackNo = WayBillDALHelper.CarrierCreateOrder(Carrier, BaseAddressKey, model.Id, model.CreaterId, null);
                return new PrintEntity { Error = "0", TrackNO = trackNo, Message = "推送成功" };
            }
            catch (Exception ex)
            {
                return new PrintEntity { Error = "1", Message = ex.Message };
            }
        }

        /// <summary>
        /// 运单（Id 或 ids）的1小时达面单 PDF；Error 为 "0" 时 Url 为文件地址
        /// </summary>
        public static PrintEntity Print(InOneHourModel model)
        {
            try
            {
                return new PrintEntity { Error = "0", Url = WayBillDALHelper.CarrierLabelPdf(Carrier, BaseAddressKey, model) };
            }
            catch (Exception ex)
            {
                return new PrintEntity { Error = "1", Message = ex.Message };
            }
        }
    }
}
