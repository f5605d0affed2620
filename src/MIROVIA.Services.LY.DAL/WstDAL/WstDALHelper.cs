/*
 * Sends waybills and customers to the Wst HTTP API (base address in Wst:BaseAddress) one row at a
 * time. Each send is collected into WstRequstResult as a success number or a keyed failure
 * message. FWSTTRACKNO is the shared marker of a pushed waybill: the query filter, the skip in
 * PushWayBillToWst and the email selection all read it. FWSTEMAILDATE keeps PushDongMaEmail from
 * mailing a waybill twice. Post and SendMail are the shared transport helpers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Mail;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model.SupplierModel;
using MIROVIA.Services.LY.Model.Wst;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MIROVIA.Services.LY.DAL.WstDAL
{
    /// <summary>
    /// 东马（Wst）对接：运单、客户推送，推送结果邮件
    /// </summary>
    public static class WstDALHelper
    {
        /// <summary>
        /// 查询运单及其推送东马的状态
        /// </summary>
        public static List<WstWayBillModel> QueryWstWayBill(WstWayBillModel model)
        {
            // "where 1=1" lets every optional filter below be appended uniformly with " and".
            StringBuilder sql = new StringBuilder(@"select w.FID Id,w.FNUMBER Number,c.FNAME CustomerName,w.FConsignees Consignees,w.FTEL Tel,w.FAddress Address,
coalesce(w.FWEIGHT,0) Weight,coalesce(w.FQTY,0) Qty,w.FWSTTRACKNO WstTrackNo,to_char(w.FWSTPUSHDATE,'YYYY-MM-DD HH24:MI:SS') WstPushDate,w.FSALERID SalerId
from T_SAL_WAYBILL w left join T_BD_CUSTOMER c on c.FID=w.FCUSTOMERID where 1=1");
            // A SalerId of zero or less means no salesperson filter.
            if (model.SalerId > 0)
            {
                sql.AppendFormat(" and w.FSALERID={0}", model.SalerId);
            }
            if (!string.IsNullOrWhiteSpace(model.Number))
            {
                // Substring match on the waybill number; single quotes are doubled because the
                // value is written into the SQL text.
                sql.AppendFormat(" and w.FNUMBER like '%{0}%'", model.Number.Trim().Replace("'", "''"));
            }
            // IsPush "1" keeps only pushed waybills, "0" only unpushed ones, and any other value
            // keeps both.
            if (model.IsPush == "0" || model.IsPush == "1")
            {
                sql.Append(model.IsPush == "1" ? " and w.FWSTTRACKNO is not null" : " and w.FWSTTRACKNO is null");
            }
            sql.Append(" order by w.FID desc");
            return Transformation.DataTableToList<WstWayBillModel>(SqlHelper.Query(sql.ToString()).Tables[0]);
        }

        /// <summary>
        /// 推送运单到东马；成功的记下东马单号
        /// </summary>
        public static WstRequstResult PushWayBillToWst(WstWayBillPushModel model, string type)
        {
            WstRequstResult result = new WstRequstResult();
            // A null id list is treated as empty.
            string ids = CommonDALHelper.IdList((model.WayBillIds ?? new List<long>()).Select(x => x.ToString()));
            DataTable dt = SqlHelper.Query(string.Format(@"select FID,FNUMBER,FConsignees,FTEL,FAddress,FWEIGHT,FQTY,FGOODSNAME,FWSTTRACKNO from T_SAL_WAYBILL where FID in ({0}) order by FID", ids)).Tables[0];
            foreach (DataRow dr in dt.Rows)
            {
                string number = dr["FNUMBER"].ToString();
                // A waybill that already has a Wst tracking number is reported as a failure
                // ("已推送") and no request is sent.
                if (!string.IsNullOrEmpty(dr["FWSTTRACKNO"].ToString()))
                {
                    result.FailNumberInfo[number] = number + "已推送";
                    continue;
                }
                JObject answer = Post("order", new
                {
                    reference = number,
                    receiver = new { name = dr["FConsignees"].ToString(), phone = dr["FTEL"].ToString(), address = dr["FAddress"].ToString() },
                    weight = dr["FWEIGHT"].ToDecimal(),
                    qty = dr["FQTY"].ToInt(),
                    goodsName = dr["FGOODSNAME"].ToString()
                });
                // A non-zero code counts as a failure, and the API's msg is stored under the
                // waybill number.
                if (answer.Value<int>("code") != 0)
                {
                    result.FailNumberInfo[number] = answer.Value<string>("msg");
                    continue;
                }
                // Storing data.trackingNumber and the push time marks the waybill as pushed, so a
                // later push skips it and PushDongMaEmail picks it up.
                SqlHelper.ExecuteSQL(string.Format("update T_SAL_WAYBILL set FWSTTRACKNO='{0}',FWSTPUSHDATE=now() where FID={1}",
                    answer.SelectToken("data.trackingNumber").ToString().Replace("'", "''"), dr["FID"].ToInt()));
                result.SuccessNumber.Add(number);
            }
            return result;
        }

        /// <summary>
        /// 推送客户到东马；type 为 "Asax"（定时任务）时推送全部未推送的客户
        /// </summary>
        public static WstRequstResult PushCustomerToWst(WstCustomerPushModel model, string type)
        {
            WstRequstResult result = new WstRequstResult();
            // "Asax" ignores the model and takes every customer with no push date. Any other type
            // pushes exactly the listed ids, including customers that were pushed before.
            string where = type == "Asax" ? "FWSTPUSHDATE is null"
                : string.Format("FID in ({0})", CommonDALHelper.IdList((model.CustomerIds ?? new List<long>()).Select(x => x.ToString())));
            DataTable dt = SqlHelper.Query("select FID,FNUMBER,FNAME,FTEL from T_BD_CUSTOMER where " + where + " order by FID").Tables[0];
            foreach (DataRow dr in dt.Rows)
            {
                string number = dr["FNUMBER"].ToString();
                JObject answer = Post("customer", new { code = number, name = dr["FNAME"].ToString(), phone = dr["FTEL"].ToString() });
                if (answer.Value<int>("code") != 0)
                {
                    result.FailNumberInfo[number] = answer.Value<string>("msg");
                    continue;
                }
                // The push date written here is what excludes the customer from the next "Asax"
                // run.
                SqlHelper.ExecuteSQL(string.Format("update T_BD_CUSTOMER set FWSTPUSHDATE=now() where FID={0}", dr["FID"].ToInt()));
                result.SuccessNumber.Add(number);
            }
            return result;
        }

        /// <summary>
        /// 把推送东马成功、尚未通知的运单用邮件发给东马（收件人见配置 DongMa:EmailTo），并记下通知时间
        /// </summary>
        public static void PushDongMaEmail()
        {
            DataTable dt = SqlHelper.Query("select FID,FNUMBER,FWSTTRACKNO from T_SAL_WAYBILL where FWSTTRACKNO is not null and FWSTEMAILDATE is null order by FID").Tables[0];
            // With nothing new, no mail is sent and nothing is stamped.
            if (dt.Rows.Count == 0)
            {
                return;
            }
            StringBuilder body = new StringBuilder("以下运单已推送东马：\r\n");
            foreach (DataRow dr in dt.Rows)
            {
                body.AppendFormat("{0} {1}\r\n", dr["FNUMBER"], dr["FWSTTRACKNO"]);
            }
            // The subject carries the row count: 4 waybills give "东马运单推送 4". The mail is sent
            // before stamping, so a send failure leaves the rows to be mailed on the next run.
            SendMail(ConfigHelper.GetConfigValue("DongMa:EmailTo"), "东马运单推送 " + dt.Rows.Count, body.ToString());
            // Only the FIDs listed in this mail are stamped; waybills pushed in the meantime wait
            // for the next run.
            SqlHelper.ExecuteSQL(string.Format("update T_SAL_WAYBILL set FWSTEMAILDATE=now() where FID in ({0})",
                CommonDALHelper.IdList(dt.Rows.Cast<DataRow>().Select(x => x["FID"].ToString()))));
        }

        /// <summary>
        /// 发送邮件：SMTP 服务器为配置 Mail:SmtpServer（主机:端口），发件人为 Mail:From
        /// </summary>
        internal static void SendMail(string to, string subject, string body)
        {
            // "host:587" gives port 587; a value without a colon uses port 25.
            string[] server = (ConfigHelper.GetConfigValue("Mail:SmtpServer") ?? "").Split(':');
            using (SmtpClient client = new SmtpClient(server[0], server.Length > 1 ? int.Parse(server[1]) : 25))
            using (MailMessage mail = new MailMessage(ConfigHelper.GetConfigValue("Mail:From"), to, subject, body))
            {
                // UTF-8 is set for both subject and body, which carry Chinese text.
                mail.SubjectEncoding = Encoding.UTF8;
                mail.BodyEncoding = Encoding.UTF8;
                client.Send(mail);
            }
        }

        private static JObject Post(string action, object body)
        {
            // A trailing slash is trimmed so exactly one separates base and action: "base/" plus
            // "order" gives "base/order". The JSON response is parsed as an object.
            string url = (ConfigHelper.GetConfigValue("Wst:BaseAddress") ?? "").TrimEnd('/') + "/" + action;
            return JObject.Parse(CommonFun.HttpPostData(url, JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
        }
    }
}
