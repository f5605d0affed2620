/*
 * Sends waybills to the ShunCang service and fetches their labels, using the base address from
 * configuration. Order creation reads the waybill, posts it, checks the reply code and stores the
 * returned tracking number on the waybill. Label fetching requires that stored number, so creation
 * has to run first. Both calls go through one JSON POST helper on a shared HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using MIROVIA.Services.LY.DAL.JYWMS;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 对接服务商打单、推送（顺仓：ShunCang:BaseAddress）
    /// </summary>
    public static class DockingConfigurationPrintPushDALHelper
    {
        /// <summary>
        /// One client for the life of the process, reused by every Post call.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// 顺仓下单：运单的收件人、电话、地址、件数、重量推给顺仓，写回顺仓单号；顺仓拒绝时报其原因
        /// </summary>
        public static bool ShunCang_BatchCreateOrder(DockingConfigurationModel dockingConfiguration, JunChuanWayBillModel wayBill, UserSession userSession)
        {
            // Number is used only when the Id is null or 0; the column aliases become the JSON
            // field names of each serialized order row.
            DataTable dt = SqlHelper.Query(@"select FID Id,FNUMBER Number,FConsignees Consignees,FTEL Tel,FAddress Address,FPostcode Postcode,FQTY Qty,FWEIGHT Weight from T_SAL_WAYBILL
                where FID=@Id or (@Id=0 and FNUMBER=@Number)", BaseDataDALHelper.P("@Id", wayBill.Id ?? 0), BaseDataDALHelper.P("@Number", wayBill.Number ?? "")).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("运单不存在");
            }
            JObject answer = Post(dockingConfiguration, "/order/create", new { appKey = dockingConfiguration.AppKey, customerCode = dockingConfiguration.CustomerCode, orders = dt });
            // A missing code reads as null, which also differs from 0, so it throws with the
            // reply's msg.
            if ((int?)answer["code"] != 0)
            {
                throw new Exception((string)answer["msg"]);
            }
            // Only the first data entry is used, and its tracking number is stored on the waybill
            // row read above.
            string trackNo = (string)answer["data"][0]["trackNo"];
            return SqlHelper.ExecuteSQL("update T_SAL_WAYBILL set FTRACKNO=@TrackNo,FMODIFYDATE=now(),FMODIFIERID=@UserId where FID=@Id",
                BaseDataDALHelper.P("@TrackNo", trackNo), BaseDataDALHelper.P("@UserId", userSession.UserId), BaseDataDALHelper.P("@Id", dt.Rows[0]["Id"])) > 0;
        }

        /// <summary>
        /// 顺仓面单：按运单的顺仓单号取面单内容，写成 PDF 到导出目录，返回其路径
        /// </summary>
        public static string ShunCang_BatchGetOrderLabel(DockingConfigurationModel dockingConfiguration, V_WayBillModel wayBillModel, UserSession userSession)
        {
            DataTable dt = SqlHelper.Query("select FNUMBER Number,FTRACKNO TrackNo from T_SAL_WAYBILL where FID=@Id", BaseDataDALHelper.P("@Id", wayBillModel.Id ?? 0)).Tables[0];
            // A waybill without a stored tracking number (null or blank) is treated as not yet
            // pushed.
            if (dt.Rows.Count == 0 || string.IsNullOrWhiteSpace(dt.Rows[0]["TrackNo"].ToString()))
            {
                throw new Exception("运单未推送顺仓");
            }
            JObject answer = Post(dockingConfiguration, "/order/label", new { appKey = dockingConfiguration.AppKey, trackNos = new[] { dt.Rows[0]["TrackNo"].ToString() } });
            if ((int?)answer["code"] != 0)
            {
                throw new Exception((string)answer["msg"]);
            }
            JToken label = answer["data"][0];
            // The file name carries the waybill number and a millisecond timestamp, so repeated
            // prints for one waybill get separate files; the configured path is returned while the
            // file is written at its local mapping.
            string url = ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath) + "/ShunCang_" + dt.Rows[0]["Number"] + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".pdf";
            string path = fileoperate.LocalPath(url);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            WayBillDALHelper.WriteTextPdf(path, new[] { "顺仓 " + label["trackNo"], "运单号：" + dt.Rows[0]["Number"], "分拣码：" + label["sortCode"], "收件人：" + label["consignee"], "地址：" + label["address"] });
            return url;
        }

        private static JObject Post(DockingConfigurationModel dockingConfiguration, string path, object body)
        {
            // A missing base address gives an empty prefix; trailing slashes are trimmed so the
            // path's leading slash is not doubled.
            string url = (ConfigHelper.GetConfigValue("ShunCang:BaseAddress") ?? "").TrimEnd('/') + path;
            using (HttpResponseMessage response = client.PostAsync(url, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")).Result)
            {
                // The body is parsed regardless of HTTP status; callers judge success only by its
                // code field.
                return JObject.Parse(response.Content.ReadAsStringAsync().Result);
            }
        }
    }
}
