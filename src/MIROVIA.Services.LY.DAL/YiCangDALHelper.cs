/*
 * Serves the carrier keyed "YiCang" through WayBillDALHelper. Listing, labels and tracking are
 * passed through unchanged. The push result is reshaped into an ask/Result object with one error
 * message.
 */
using System.Collections.Generic;
using System.Data;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json.Linq;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 易仓：运单列表、下单、面单、轨迹
    /// </summary>
    public static class YiCangDALHelper
    {
        /// <summary>
        /// 易仓的运单
        /// </summary>
        public static DataTable QueryWayBillInfo(YiCangModel model, ref int count)
        {
            // Passes the page and limit through; count receives the total number of matching rows
            // for paging.
            return WayBillDALHelper.QueryCarrierWayBills("YiCang", model.Number, model.page, model.limit, ref count);
        }

        /// <summary>
        /// 推送易仓下单：全部成功 ask 为 Success，否则 Failure 并在 Result 中给出第一条错误
        /// </summary>
        public static JObject YiCangPush(YiCangModel model, UserSession userSession)
        {
            // The login company is sent as the platform value with every order in Ids.
            JObject result = WayBillDALHelper.PushCarrierOrders("YiCang", model.Ids, new { platform = userSession.LoginCompany });
            bool ok = (int)result["FailureCount"] == 0;
            // Result always holds exactly one entry whose errMessage is the ErrorMessages text,
            // even on success; a missing value gives null.
            return JObject.FromObject(new { ask = ok ? "Success" : "Failure", Result = new[] { new { Error = new { errMessage = (string)result["ErrorMessages"] } } } });
        }

        /// <summary>
        /// 易仓面单 PDF
        /// </summary>
        public static string Print(YiCangModel model)
        {
            // Returns the PDF location built for the waybills in Ids.
            return WayBillDALHelper.PrintCarrierLabels("YiCang", model.Ids);
        }

        /// <summary>
        /// 易仓轨迹
        /// </summary>
        public static List<V_SupportTrackModel> YiCangTrack(string trackNo)
        {
            // Returns the carrier's track events mapped to the shared track model.
            return WayBillDALHelper.CarrierTrack("YiCang", trackNo);
        }
    }
}
