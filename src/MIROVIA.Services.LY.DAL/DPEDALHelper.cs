/*
 * Gives the DPE carrier a thin layer over WayBillDALHelper's generic carrier calls, each passing
 * the carrier code "DPE". GetToken posts the configured account to the carrier's token endpoint.
 * DPEPush calls GetToken on every push and sends the token along with the selected order ids.
 * Listing, label printing and tracking pass straight through.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.Model.Request;
using MIROVIA.Services.LY.Model.Response;
using Newtonsoft.Json.Linq;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// DPE：令牌、运单列表、下单、面单、轨迹
    /// </summary>
    public static class DPEDALHelper
    {
        /// <summary>
        /// 以 Web.config 的 DPE:Account 取 DPE 令牌
        /// </summary>
        public static string GetToken()
        {
            CarrierResponse answer = WayBillDALHelper.PostCarrier("DPE", "token", new { account = ConfigHelper.GetConfigValue("DPE:Account") }, false).ToObject<CarrierResponse>();
            // A non-zero code means the carrier refused, and its msg becomes the exception text.
            if (answer.code != 0)
            {
                throw new Exception(answer.msg);
            }
            return (string)answer.data["token"];
        }

        /// <summary>
        /// DPE 的运单
        /// </summary>
        public static DataTable QueryWayBillInfo(DPEModel model, ref int count)
        {
            return WayBillDALHelper.QueryCarrierWayBills("DPE", model.Number, model.page, model.limit, ref count);
        }

        /// <summary>
        /// 推送 DPE 下单（带令牌）：全部成功返回 true
        /// </summary>
        public static bool DPEPush(DPEModel model)
        {
            // A fresh token is fetched on every push. The method returns true only when the push
            // result reports a FailureCount of zero, so one failed order makes the whole call
            // false.
            return (int)WayBillDALHelper.PushCarrierOrders("DPE", model.Ids, new { token = GetToken() })["FailureCount"] == 0;
        }

        /// <summary>
        /// DPE 面单 PDF
        /// </summary>
        public static string Print(DPEModel model)
        {
            return WayBillDALHelper.PrintCarrierLabels("DPE", model.Ids);
        }

        /// <summary>
        /// DPE 轨迹
        /// </summary>
        public static List<V_SupportTrackModel> DPETrack(string trackNo)
        {
            return WayBillDALHelper.CarrierTrack("DPE", trackNo);
        }
    }
}
