/*
 * Reads and edits receivables in T_AR_RECEIVABLE. QueryReceivable builds one filtered select
 * joined to waybill and customer, and the detail lookup reuses it with only Id set.
 * ModifyReceivable first reads the current row through that lookup to enforce the write-off rule.
 * It then runs a partial update limited to the non-null fields of the model.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 应收单
    /// </summary>
    public static class ReceivableDALHelper
    {
        /// <summary>
        /// 查询应收单（含运单号、客户名、未核销金额）
        /// </summary>
        public static List<V_ReceivableModel> QueryReceivable(V_ReceivableModel model)
        {
            // UnWriteOffAmount is amount minus write-off, with a missing write-off counted as 0;
            // for example, 100 with a null write-off gives 100. The "where 1=1" lets every filter
            // be appended as an " and ..." clause.
            StringBuilder sql = new StringBuilder(@"select a.*,a.FAMOUNT-isnull(a.FWRITEOFFAMOUNT,0) UnWriteOffAmount,w.FNUMBER WayBillNumber,c.FNAME CustomerName
                from T_AR_RECEIVABLE a left join T_SAL_WAYBILL w on w.FID=a.FWAYBILLID left join T_BD_CUSTOMER c on c.FID=a.FCUSTOMERID where 1=1");
            List<SqlParameter> parameters = new List<SqlParameter>();
            // Each filter is appended to the same SQL text and parameter list in turn. Keywords is
            // matched with like against the waybill number, not against customer fields.
            CommonDALHelper.AddFilter(sql, parameters, "a.FID", model.Id);
            CommonDALHelper.AddFilter(sql, parameters, "a.FCUSTOMERID", model.CustomerId);
            CommonDALHelper.AddFilter(sql, parameters, "a.FWAYBILLID", model.WayBillId);
            CommonDALHelper.AddFilter(sql, parameters, "a.FCONTAINERID", model.ContainerId);
            CommonDALHelper.AddFilter(sql, parameters, "a.FAUDITSTATUS", model.AuditStatus);
            CommonDALHelper.AddFilter(sql, parameters, "w.FNUMBER", model.Keywords, "like");
            // Newest receivables come first, by descending Id.
            sql.Append(" order by a.FID desc");
            return CommonDALHelper.QueryList<V_ReceivableModel>(sql.ToString(), parameters);
        }

        /// <summary>
        /// 应收单明细
        /// </summary>
        public static ReceivableModel QueryReceivableDetail(string id)
        {
            // FirstOrDefault gives null when no row matches, which ModifyReceivable turns into its
            // "does not exist" error.
            return QueryReceivable(new V_ReceivableModel { Id = id.ToLong() }).FirstOrDefault();
        }

        /// <summary>
        /// 修改应收单（已有核销的不能修改金额）
        /// </summary>
        public static bool ModifyReceivable(ReceivableModel model)
        {
            ReceivableModel old = QueryReceivableDetail(model.Id.ToString());
            if (old == null)
            {
                throw new Exception("应收单不存在");
            }
            // Only a supplied Amount is blocked once anything is written off; currency, type,
            // remarks and status can still change.
            if (model.Amount != null && old.WriteOffAmount > 0)
            {
                throw new Exception("应收单已核销，不能修改金额");
            }
            // Only these whitelisted properties with non-null values go into the update, so a null
            // field leaves its stored column unchanged. Properties are looked up by name, so
            // renaming one on ReceivableModel makes GetProperty return null and this line throw.
            string[] columns = new[] { "CurrencyId", "ExpenseTypeId", "Amount", "Remarks", "AuditStatus", "ModifierId", "ModifyDate" }.Where(c => typeof(ReceivableModel).GetProperty(c).GetValue(model, null) != null).ToArray();
            return CommonDALHelper.Update("T_AR_RECEIVABLE", "FID", model.Id, model, columns);
        }
    }
}
