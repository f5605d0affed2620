/*
 * Lists waybills routed through the channel supplier numbered ZalreRo. Optional filters from the
 * model are appended to a fixed SQL query, and the first result table is mapped to V_WayBillModel
 * rows, highest id first.
 */
using System.Collections.Generic;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// ZalreRo 渠道
    /// </summary>
    public static class ZalreRoDALHelper
    {
        /// <summary>
        /// 查询走 ZalreRo 渠道（渠道供应商编码 ZalreRo）的运单
        /// </summary>
        public static List<V_WayBillModel> QueryWayBillFromZalreRo(V_WayBillModel model)
        {
            // The inner join drops waybills that have no matching channel supplier. The left join
            // keeps waybills whose customer is missing, and CustomerName is then null.
            StringBuilder sql = new StringBuilder(@"select w.FID Id,w.FNUMBER Number,w.FSTATUS Status,w.FGOODSNAME GoodsName,w.FQTY Qty,w.FWEIGHT Weight,w.FVOLUME Volume,
to_char(w.FCREATEDATE,'YYYY-MM-DD HH24:MI:SS') CreateDate,c.FNAME CustomerName,w.FConsignees Consignees,w.FTEL Tel,w.FAddress Address,w.FPostcode Postcode,
w.FSALERID SalerId,w.FCHANNELSUPPLIERID ChannelSupplierId,s.FNAME ChannelSupplierName,w.FTRACKNO TrackNo
from T_SAL_WAYBILL w join T_BD_CHANNEL_SUPPLIER s on s.FID=w.FCHANNELSUPPLIERID left join T_BD_CUSTOMER c on c.FID=w.FCUSTOMERID
where s.FNUMBER='ZalreRo'");
            if (model.SalerId > 0)
            {
                sql.AppendFormat(" and w.FSALERID={0}", model.SalerId);
            }
            if (!string.IsNullOrWhiteSpace(model.Number))
            {
                // Matches any substring of the waybill number after trimming; single quotes are
                // doubled so they stay inside the SQL literal.
                sql.AppendFormat(" and w.FNUMBER like '%{0}%'", model.Number.Trim().Replace("'", "''"));
            }
            if (!string.IsNullOrWhiteSpace(model.StartDate))
            {
                sql.AppendFormat(" and w.FCREATEDATE>='{0}'", model.StartDate.Replace("'", "''"));
            }
            if (!string.IsNullOrWhiteSpace(model.EndDate))
            {
                // The bound is the day after EndDate, exclusive, so an EndDate of day D keeps
                // everything created up to the end of D.
                sql.AppendFormat(" and w.FCREATEDATE<'{0}'::date+1", model.EndDate.Replace("'", "''"));
            }
            sql.Append(" order by w.FID desc");
            return Transformation.DataTableToList<V_WayBillModel>(SqlHelper.Query(sql.ToString()).Tables[0]);
        }
    }
}
