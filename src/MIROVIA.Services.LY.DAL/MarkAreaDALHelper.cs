/*
 * Maintains T_BD_MARKAREA, which links shipping marks to area codes; the code checks that a mark
 * is linked to only one area. Single and batch adds both go through InsertMarkAreas, which
 * validates the input, rejects marks already stored and inserts every row in one statement batch.
 * Modify first checks the mark against the other rows. Queries build SQL text with quotes doubled,
 * while updates and deletes bind parameters, apart from the batch Id lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 唛头库区关联
    /// </summary>
    public static class MarkAreaDALHelper
    {
        /// <summary>
        /// 新增唛头库区关联（一个唛头只关联一个库区）
        /// </summary>
        public static bool AddMarkArea(MarkAreaModel markAreaModel)
        {
            // The mark is trimmed first, so a blank mark becomes "" and is rejected by
            // InsertMarkAreas.
            return InsertMarkAreas(new List<string> { (markAreaModel.ShippingMark ?? "").Trim() }, markAreaModel.AreaCode);
        }

        /// <summary>
        /// 修改唛头库区关联
        /// </summary>
        public static bool ModifyMarkArea(MarkAreaModel markAreaModel)
        {
            // The duplicate check leaves out the row being edited (Id<>@Id), so saving a row that
            // keeps its own mark passes.
            if (SqlHelper.Query("select 1 from T_BD_MARKAREA where ShippingMark=@ShippingMark and Id<>@Id",
                BaseDataDALHelper.P("@ShippingMark", markAreaModel.ShippingMark), BaseDataDALHelper.P("@Id", markAreaModel.Id ?? 0)).Tables[0].Rows.Count > 0)
            {
                throw new Exception("唛头已关联库区：" + markAreaModel.ShippingMark);
            }
            // A null Id is sent as 0, which matches no row, so the result is false.
            return SqlHelper.ExecuteSQL("update T_BD_MARKAREA set ShippingMark=@ShippingMark,AreaCode=@AreaCode where Id=@Id",
                BaseDataDALHelper.P("@ShippingMark", markAreaModel.ShippingMark), BaseDataDALHelper.P("@AreaCode", markAreaModel.AreaCode), BaseDataDALHelper.P("@Id", markAreaModel.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 删除唛头库区关联
        /// </summary>
        public static bool DeleteMarkArea(MarkAreaModel markAreaModel)
        {
            return SqlHelper.ExecuteSQL("delete from T_BD_MARKAREA where Id=@Id", BaseDataDALHelper.P("@Id", markAreaModel.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 查询唛头库区关联
        /// </summary>
        public static List<MarkAreaModel> QueryMarkArea(MarkAreaModel markAreaModel)
        {
            StringBuilder sql = new StringBuilder("select Id,ShippingMark,AreaCode,CreateDate from T_BD_MARKAREA where 1=1");
            // A null Id compares false with > 0, so no Id filter is added.
            if (markAreaModel.Id > 0) sql.AppendFormat(" and Id={0}", markAreaModel.Id);
            // The mark filter is a substring match and the area code is exact; single quotes are
            // doubled to stay inside the SQL literal.
            if (!string.IsNullOrWhiteSpace(markAreaModel.ShippingMark)) sql.AppendFormat(" and ShippingMark like '%{0}%'", markAreaModel.ShippingMark.Replace("'", "''"));
            if (!string.IsNullOrWhiteSpace(markAreaModel.AreaCode)) sql.AppendFormat(" and AreaCode='{0}'", markAreaModel.AreaCode.Replace("'", "''"));
            sql.Append(" order by Id");
            return Transformation.DataTableToList<MarkAreaModel>(SqlHelper.Query(sql.ToString()).Tables[0]);
        }

        /// <summary>
        /// 批量添加：唛头以逗号或换行分隔，关联同一库区
        /// </summary>
        public static bool BatchAddMarkArea(MarkAreaModel markAreaModel)
        {
            // Splits on ASCII comma, full-width comma, CR and LF, then trims and drops blanks and
            // duplicates; e.g. "A1，A2\r\nA1" gives [A1, A2].
            List<string> marks = (markAreaModel.ShippingMark ?? "").Split(new[] { ',', '，', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(m => m.Trim()).Where(m => m.Length > 0).Distinct().ToList();
            return InsertMarkAreas(marks, markAreaModel.AreaCode);
        }

        /// <summary>
        /// 批量修改所选关联的库区
        /// </summary>
        public static bool BatchModifyMarkArea(MarkAreaQueryCondition markAreaQueryCondition)
        {
            // Both a selection and an area code are required; the area code is trimmed before it
            // is saved.
            if (markAreaQueryCondition.Ids == null || markAreaQueryCondition.Ids.Count == 0 || string.IsNullOrWhiteSpace(markAreaQueryCondition.AreaCode))
            {
                throw new Exception("请选择记录并填写库区代码");
            }
            // The selected Ids form the IN list; true when at least one row changed.
            return SqlHelper.ExecuteSQL(string.Format("update T_BD_MARKAREA set AreaCode=@AreaCode where Id in ({0})", string.Join(",", markAreaQueryCondition.Ids)),
                BaseDataDALHelper.P("@AreaCode", markAreaQueryCondition.AreaCode.Trim())) > 0;
        }

        /// <summary>
        /// 批量删除所选关联
        /// </summary>
        public static bool BatchDeleteMarkArea(MarkAreaQueryCondition markAreaQueryCondition)
        {
            // True when any selected row was deleted.
            return SqlHelper.ExecuteSQL(string.Format("delete from T_BD_MARKAREA where Id in ({0})", string.Join(",", markAreaQueryCondition.Ids))) > 0;
        }

        /// <summary>
        /// Shared insert path for single and batch adds: validation, then one duplicate check
        /// against stored marks, then a single multi-statement insert.
        /// </summary>
        private static bool InsertMarkAreas(List<string> marks, string areaCode)
        {
            // An empty string in the list fails validation, which is how a blank single mark is
            // turned away.
            if (marks.Count == 0 || marks.Any(m => m == "") || string.IsNullOrWhiteSpace(areaCode))
            {
                throw new Exception("请填写唛头和库区代码");
            }
            string inList = string.Join(",", marks.Select(m => "'" + m.Replace("'", "''") + "'"));
            // One query finds every mark already stored; any hit aborts the whole batch, so
            // nothing is partly inserted.
            List<string> exists = SqlHelper.Query("select ShippingMark from T_BD_MARKAREA where ShippingMark in (" + inList + ")").Tables[0]
                .Rows.Cast<System.Data.DataRow>().Select(r => r["ShippingMark"].ToString()).ToList();
            if (exists.Count > 0)
            {
                throw new Exception("唛头已关联库区：" + string.Join(",", exists));
            }
            StringBuilder sql = new StringBuilder();
            foreach (string mark in marks)
            {
                // Each mark is inlined as a quoted literal, while the area code is one parameter
                // shared by every insert in the batch.
                sql.AppendFormat("insert into T_BD_MARKAREA(ShippingMark,AreaCode,CreateDate) values('{0}',@AreaCode,now());", mark.Replace("'", "''"));
            }
            return SqlHelper.ExecuteSQL(sql.ToString(), BaseDataDALHelper.P("@AreaCode", areaCode.Trim())) > 0;
        }
    }
}
