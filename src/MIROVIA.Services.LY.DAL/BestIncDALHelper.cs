/*
 * Lists, books and prints labels for waybills on the channel supplier numbered BestInc. Every
 * query starts from the shared Select text, whose fixed where clause limits rows to that supplier,
 * so further filters are appended with and. Booking posts a waybill to the carrier and stores the
 * returned tracking number in FTRACKNO. Label printing needs that number on every selected
 * waybill, so booking must come first. All carrier calls go through Post, which throws when the
 * response code is not 0.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 百世快递
    /// </summary>
    public static class BestIncDALHelper
    {
        /// <summary>
        /// Columns are aliased to the model's property names for DataTableToList. coalesce turns
        /// missing weight, quantity and saler into 0, and the create date is returned as text. The
        /// inner join drops waybills of other channels, while the left join keeps waybills without
        /// a customer.
        /// </summary>
        private const string Select = @"select w.FID Id,w.FNUMBER Number,w.FSTATUS Status,c.FNAME CustomerName,w.FConsignees Consignees,w.FTEL Tel,w.FAddress Address,w.FPostcode Postcode,
coalesce(w.FWEIGHT,0) Weight,coalesce(w.FQTY,0) Qty,w.FTRACKNO TrackNo,to_char(w.FCREATEDATE,'YYYY-MM-DD HH24:MI:SS') CreateDate,coalesce(w.FSALERID,0) SalerId
from T_SAL_WAYBILL w join T_BD_CHANNEL_SUPPLIER s on s.FID=w.FCHANNELSUPPLIERID left join T_BD_CUSTOMER c on c.FID=w.FCUSTOMERID
where s.FNUMBER='BestInc'";

        /// <summary>
        /// 查询走百世渠道（渠道供应商编码 BestInc）的运单
        /// </summary>
        public static List<BestIncWayBillModel> QueryWayBillFromBestInc(BestIncWayBillModel model, UserSession user)
        {
            StringBuilder sql = new StringBuilder(Select);
            // Each filter is optional: a saler id of zero or less, or a blank text field, adds
            // nothing.
            if (model.SalerId > 0)
            {
                sql.AppendFormat(" and w.FSALERID={0}", model.SalerId);
            }
            if (!string.IsNullOrWhiteSpace(model.Number))
            {
                // The number is a substring match, and single quotes are doubled before the value
                // is embedded in the literal.
                sql.AppendFormat(" and w.FNUMBER like '%{0}%'", model.Number.Trim().Replace("'", "''"));
            }
            if (!string.IsNullOrWhiteSpace(model.StartDate))
            {
                sql.AppendFormat(" and w.FCREATEDATE>='{0}'", model.StartDate.Replace("'", "''"));
            }
            if (!string.IsNullOrWhiteSpace(model.EndDate))
            {
                // The end date is inclusive: for an end date of day D, +1 and < admit every row
                // created before the start of D+1.
                sql.AppendFormat(" and w.FCREATEDATE<'{0}'::date+1", model.EndDate.Replace("'", "''"));
            }
            sql.Append(" order by w.FID desc");
            return Transformation.DataTableToList<BestIncWayBillModel>(SqlHelper.Query(sql.ToString()).Tables[0]);
        }

        /// <summary>
        /// 百世下单：成功后记下运单号；已下单、不是百世渠道或百世拒单时报错
        /// </summary>
        public static bool BatchCreateOrder(BestIncWayBillModel model, UserSession user)
        {
            // Reading through Select confirms the waybill is on the BestInc channel. No row means
            // the id is absent or belongs to another channel.
            BestIncWayBillModel wayBill = Transformation.DataTableToList<BestIncWayBillModel>(SqlHelper.Query(Select + " and w.FID=" + model.Id).Tables[0]).FirstOrDefault();
            if (wayBill == null)
            {
                throw new Exception("不是百世渠道的运单");
            }
            // A stored tracking number marks a booked waybill, which blocks a second booking.
            if (!string.IsNullOrWhiteSpace(wayBill.TrackNo))
            {
                throw new Exception(wayBill.Number + "已下单");
            }
            // The waybill number is sent as the reference and the login company as the sender.
            // Post throws on a non-zero code, so the update below runs only after an accepted
            // answer.
            JObject answer = Post("order", new
            {
                reference = wayBill.Number,
                receiver = new { name = wayBill.Consignees, phone = wayBill.Tel, address = wayBill.Address, postcode = wayBill.Postcode },
                weight = wayBill.Weight,
                qty = wayBill.Qty,
                sender = user.LoginCompany
            });
            // If data.trackingNumber is absent, SelectToken returns null and ToString throws
            // before any update runs.
            SqlHelper.ExecuteSQL(string.Format("update T_SAL_WAYBILL set FTRACKNO='{0}',FMODIFIERID={1},FMODIFYDATE=now() where FID={2}",
                answer.SelectToken("data.trackingNumber").ToString().Replace("'", "''"), user.UserId, wayBill.Id));
            return true;
        }

        /// <summary>
        /// 百世面单：按运单（Ids 或 Id）取百世面单，写成 PDF，返回文件路径
        /// </summary>
        public static string BatchGetOrderLabel(BestIncWayBillModel model, UserSession user)
        {
            // Ids is used when given, otherwise the single Id; IdList turns either into the list
            // placed in the in clause.
            string ids = CommonDALHelper.IdList(new[] { string.IsNullOrWhiteSpace(model.Ids) ? model.Id.ToString() : model.Ids });
            List<BestIncWayBillModel> wayBills = Transformation.DataTableToList<BestIncWayBillModel>(SqlHelper.Query(Select + " and w.FID in (" + ids + ") order by w.FID").Tables[0]);
            // The whole batch is refused when nothing matched or any waybill lacks a tracking
            // number, so no partial PDF is written.
            if (wayBills.Count == 0 || wayBills.Any(x => string.IsNullOrWhiteSpace(x.TrackNo)))
            {
                throw new Exception("运单未在百世下单");
            }
            // One label call per waybill, in FID order. Each answer's data.lines array becomes one
            // string array, and the list of these goes to the shared PDF writer.
            List<string[]> labels = wayBills.Select(x => Post("label", new { trackingNumber = x.TrackNo })["data"]["lines"].Select(l => (string)l).ToArray()).ToList();
            return WayBillDALHelper.WriteCarrierLabelPdf("BestInc", labels);
        }

        /// <summary>
        /// 调用百世接口，拒绝时报错
        /// </summary>
        private static JObject Post(string action, object body)
        {
            // A trailing slash on the configured address is trimmed, so joining gives exactly one
            // slash. A missing key yields just "/" plus the action.
            string url = (ConfigHelper.GetConfigValue("BestInc:BaseAddress") ?? "").TrimEnd('/') + "/" + action;
            JObject answer = JObject.Parse(CommonFun.HttpPostData(url, JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
            // Any code other than 0 counts as a refusal, and the carrier's msg is put into the
            // exception.
            if (answer.Value<int>("code") != 0)
            {
                throw new Exception("百世接口：" + answer.Value<string>("msg"));
            }
            return answer;
        }
    }
}
