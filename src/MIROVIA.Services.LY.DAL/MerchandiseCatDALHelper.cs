/*
 * Manages marketing push records in T_BD_MERCHANDISECATMSGPUSH and sends them as SMS. Push reloads
 * the record and reads its mass-distribution field as a comma list of customer numbers. It looks
 * up each customer, sends through LYPushDALHelper.TelPush_LY and collects the failures. It then
 * writes a send status, appends the failure summary to the stored result, and returns "true" or
 * the failure text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 营销推送
    /// </summary>
    public static class MerchandiseCatDALHelper
    {
        /// <summary>
        /// 查询推送记录（可按Id、标题、推送状态）
        /// </summary>
        public static List<MerchandiseCatModel> QueryList(MerchandiseCatModel model)
        {
            // Dates are formatted as text, and the aliases mirror the model's property names,
            // including the upper-case MASSDISTRIBUTIONOBJECT and DATEOFAPPLICATION.
            StringBuilder sql = new StringBuilder(@"select FID Id,FTITLE Title,FCONTENT Content,FPUSHTYPE PushType,FMASSDISTRIBUTIONOBJECT MASSDISTRIBUTIONOBJECT,
                to_char(FDATEOFAPPLICATION,'YYYY-MM-DD HH24:MI:SS') DATEOFAPPLICATION,FSENDSTATUS SendStatus,FRESULT Result,to_char(FCREATEDATE,'YYYY-MM-DD HH24:MI:SS') CreateDate
                from T_BD_MERCHANDISECATMSGPUSH where 1=1");
            if (model.Id > 0) sql.AppendFormat(" and FID={0}", model.Id);
            if (!string.IsNullOrWhiteSpace(model.Title)) sql.AppendFormat(" and FTITLE like '%{0}%'", model.Title.Replace("'", "''"));
            if (!string.IsNullOrWhiteSpace(model.SendStatus)) sql.AppendFormat(" and FSENDSTATUS='{0}'", model.SendStatus.Replace("'", "''"));
            sql.Append(" order by FID desc");
            return Transformation.DataTableToList<MerchandiseCatModel>(SqlHelper.Query(sql.ToString()).Tables[0]);
        }

        /// <summary>
        /// 可选的群发客户（按关键字匹配编码、名称、电话）
        /// </summary>
        public static List<V_CustomerModel> MerchandiseCatGetCustomerList(MerchandiseCatModel model)
        {
            // Only enabled customers are offered; the keyword is matched as a substring against
            // number, name or phone.
            StringBuilder sql = new StringBuilder("select FID Id,FNUMBER Number,FNAME Name,FTEL Tel from T_BD_CUSTOMER where FFORBIDSTATUS=0");
            if (!string.IsNullOrWhiteSpace(model.Keywords))
            {
                sql.AppendFormat(" and (FNUMBER like '%{0}%' or FNAME like '%{0}%' or FTEL like '%{0}%')", model.Keywords.Replace("'", "''"));
            }
            sql.Append(" order by FID");
            return Transformation.DataTableToList<V_CustomerModel>(SqlHelper.Query(sql.ToString()).Tables[0]);
        }

        /// <summary>
        /// 推送：向群发对象逐个发短信，记录结果；全部成功返回 "true"，否则返回失败信息
        /// </summary>
        public static string Push(MerchandiseCatModel model, UserSession userSession)
        {
            // A null Id adds no filter, so QueryList would return the newest record (FID desc);
            // the explicit Id check rejects that.
            MerchandiseCatModel push = QueryList(new MerchandiseCatModel { Id = model.Id }).FirstOrDefault();
            if (push == null || !(model.Id > 0))
            {
                return "推送记录不存在";
            }
            StringBuilder failed = new StringBuilder();
            // Blank entries from stray commas are dropped; e.g. "C01, C02,," yields C01 and C02.
            foreach (string number in (push.MASSDISTRIBUTIONOBJECT ?? "").Split(',').Select(n => n.Trim()).Where(n => n != ""))
            {
                V_CustomerModel customer = CustomerDALHelper.QueryCustomer(new CustomerModel { Number = number }).FirstOrDefault();
                // A missing customer counts as a failure without any message being sent.
                HttpResponseModel result = customer == null ? new HttpResponseModel { code = HttpResponseCode.Fail, msg = "客户不存在" } : LYPushDALHelper.TelPush_LY(push, customer.Tel);
                if (result.code != HttpResponseCode.Success)
                {
                    // Each failure adds "number message;", e.g. "C02 客户不存在;".
                    failed.AppendFormat("{0} {1};", number, result.msg);
                }
            }
            // The status is 已推送 only when nothing failed; the result text is appended with ||
            // rather than replaced, keeping earlier runs.
            SqlHelper.ExecuteSQL("update T_BD_MERCHANDISECATMSGPUSH set FSENDSTATUS=@SendStatus,FRESULT=FRESULT||@Result where FID=@Id",
                BaseDataDALHelper.P("@SendStatus", failed.Length == 0 ? "已推送" : "推送失败"), BaseDataDALHelper.P("@Result", "推送结果: " + failed + "\r\n"), BaseDataDALHelper.P("@Id", model.Id));
            // Callers compare against the string "true"; any other value is the failure list.
            return failed.Length == 0 ? "true" : failed.ToString();
        }

        /// <summary>
        /// 删除推送记录
        /// </summary>
        public static bool Delete(MerchandiseCatModel model)
        {
            return SqlHelper.ExecuteSQL("delete from T_BD_MERCHANDISECATMSGPUSH where FID=@Id", BaseDataDALHelper.P("@Id", model.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 新增推送记录
        /// </summary>
        public static bool Add(MerchandiseCatModel model)
        {
            // New records set only the content fields and the application date; send status and
            // result are not set here.
            return SqlHelper.ExecuteSQL(@"insert into T_BD_MERCHANDISECATMSGPUSH(FTITLE,FCONTENT,FPUSHTYPE,FMASSDISTRIBUTIONOBJECT,FDATEOFAPPLICATION)
                values(@Title,@Content,@PushType,@Object,@Date)", BaseDataDALHelper.P("@Title", model.Title), BaseDataDALHelper.P("@Content", model.Content),
                BaseDataDALHelper.P("@PushType", model.PushType), BaseDataDALHelper.P("@Object", model.MASSDISTRIBUTIONOBJECT),
                BaseDataDALHelper.P("@Date", ActivityDALHelper.Date(model.DATEOFAPPLICATION))) > 0;
        }
    }
}
