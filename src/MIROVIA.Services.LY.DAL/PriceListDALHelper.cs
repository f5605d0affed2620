/*
 * Maintains sales price lists for sea and air, which belong to a quotation scheme in
 * T_BD_SUPPORTINFO, and cost price lists, which are filtered by company. Inserts, updates and
 * enable or disable go through CommonDALHelper with fixed column lists, so only listed columns are
 * written. Imports resolve channel names and check prices before writing. List queries join
 * scheme, channel and currency names. Scheme copying counts the lines first, then clones the
 * scheme and its lines in one SQL statement.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 价目表（销售价目属于报价方案；成本价目属于出货渠道）
    /// </summary>
    public static class PriceListDALHelper
    {
        /// <summary>
        /// Columns written for a sea sales line; the air list adds the weight range, and the cost
        /// lists swap scheme and salesperson for supplier name and company.
        /// </summary>
        private static readonly string[] MarineColumns = { "SchemeId", "ChannelId", "GoodsType", "Price", "CurrencyId", "BegDate", "EndDate", "SalerId", "Remarks" };
        private static readonly string[] AirColumns = MarineColumns.Concat(new[] { "StartWeight", "EndWeight" }).ToArray();
        private static readonly string[] MarineCostColumns = { "ChannelId", "SupplierName", "GoodsType", "Price", "CurrencyId", "BegDate", "EndDate", "CompanyId", "Remarks" };
        private static readonly string[] AirCostColumns = MarineCostColumns.Concat(new[] { "StartWeight", "EndWeight" }).ToArray();
        /// <summary>
        /// Creater is appended to insert column lists and Modifier to update column lists, so the
        /// creator is set only on insert and the modifier fields only on update.
        /// </summary>
        private static readonly string[] Creater = { "CreaterId" };
        private static readonly string[] Modifier = { "ModifierId", "ModifyDate" };

        #region 海运价目
        /// <summary>
        /// 新增海运价目表，返回新Id
        /// </summary>
        public static int AddMarinePriceList(MarinePriceListModel model)
        {
            // The value returned by Insert is cast to int to give the new Id.
            return (int)CommonDALHelper.Insert("T_BD_MARINEPRICELIST", "Id", model, MarineColumns.Concat(Creater).ToArray());
        }

        /// <summary>
        /// 导入海运价目表：按渠道名称找渠道，全部有效才写入
        /// </summary>
        public static bool ImportMarinePriceList(UserSession userSession, ImportMarinePriceListModel importModel)
        {
            // PrepareImport throws on an empty list or on any invalid row before anything is
            // inserted, so one bad row stops the whole import.
            List<MarinePriceListModel> rows = PrepareImport(userSession, importModel.SchemeId, importModel.Data);
            rows.ForEach(r => CommonDALHelper.Insert("T_BD_MARINEPRICELIST", "Id", r, MarineColumns.Concat(Creater).ToArray()));
            // PrepareImport guarantees at least one row, so reaching this line always returns
            // true.
            return rows.Count > 0;
        }

        /// <summary>
        /// 修改海运价目表
        /// </summary>
        public static bool ModifyMarinePriceList(MarinePriceListModel model)
        {
            return CommonDALHelper.Update("T_BD_MARINEPRICELIST", "Id", model.Id, model, MarineColumns.Concat(Modifier).ToArray());
        }

        /// <summary>
        /// 查询海运价目表（SalerId 有值时只查该销售的）
        /// </summary>
        public static List<V_MarinePriceListModel> QueryMarinePriceList(V_MarinePriceListModel model)
        {
            return QueryPriceList<V_MarinePriceListModel>("T_BD_MARINEPRICELIST", model);
        }

        /// <summary>
        /// 查询海运价目表明细
        /// </summary>
        public static MarinePriceListModel QueryMarinePriceListDetail(string id)
        {
            return QueryById<MarinePriceListModel>("T_BD_MARINEPRICELIST", id);
        }

        /// <summary>
        /// 删除海运价目表
        /// </summary>
        public static bool DelMarinePriceList(UserSession userSession, MarinePriceListModel model)
        {
            // A null Id is sent as 0; false when no row was deleted.
            return SqlHelper.ExecuteSQL("delete from T_BD_MARINEPRICELIST where Id=@Id", new SqlParameter("@Id", model.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 禁用/反禁用海运价目表
        /// </summary>
        public static bool ForbiddenMarinePriceList(UserSession userSession, ForbiddenModel forbiddenModel)
        {
            return CommonDALHelper.Forbidden("T_BD_MARINEPRICELIST", "Id", userSession, forbiddenModel);
        }
        #endregion

        #region 空运价目
        /// <summary>
        /// 新增空运价目表，返回新Id
        /// </summary>
        public static int AddAirPriceList(AirPriceListModel model)
        {
            return (int)CommonDALHelper.Insert("T_BD_AIRPRICELIST", "Id", model, AirColumns.Concat(Creater).ToArray());
        }

        /// <summary>
        /// 导入空运价目表：按渠道名称找渠道，全部有效才写入
        /// </summary>
        public static bool ImportAirPriceList(UserSession userSession, ImportAirPriceListModel importModel)
        {
            // AirPriceListModel must derive from MarinePriceListModel to meet PrepareImport's
            // constraint, so the same checks apply.
            List<AirPriceListModel> rows = PrepareImport(userSession, importModel.SchemeId, importModel.Data);
            rows.ForEach(r => CommonDALHelper.Insert("T_BD_AIRPRICELIST", "Id", r, AirColumns.Concat(Creater).ToArray()));
            return rows.Count > 0;
        }

        /// <summary>
        /// 修改空运价目表
        /// </summary>
        public static bool ModifyAirPriceList(AirPriceListModel model)
        {
            return CommonDALHelper.Update("T_BD_AIRPRICELIST", "Id", model.Id, model, AirColumns.Concat(Modifier).ToArray());
        }

        /// <summary>
        /// 查询空运价目表（SalerId 有值时只查该销售的）
        /// </summary>
        public static List<V_AirPriceListModel> QueryAirPriceList(V_AirPriceListModel model)
        {
            return QueryPriceList<V_AirPriceListModel>("T_BD_AIRPRICELIST", model);
        }

        /// <summary>
        /// 查询空运价目表明细
        /// </summary>
        public static AirPriceListModel QueryAirPriceListDetail(string id)
        {
            return QueryById<AirPriceListModel>("T_BD_AIRPRICELIST", id);
        }

        /// <summary>
        /// 删除空运价目表
        /// </summary>
        public static bool DelAirPriceList(UserSession userSession, V_AirPriceListModel model)
        {
            return SqlHelper.ExecuteSQL("delete from T_BD_AIRPRICELIST where Id=@Id", new SqlParameter("@Id", model.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 禁用/反禁用空运价目表
        /// </summary>
        public static bool ForbiddenAirPriceList(UserSession userSession, ForbiddenModel forbiddenModel)
        {
            return CommonDALHelper.Forbidden("T_BD_AIRPRICELIST", "Id", userSession, forbiddenModel);
        }
        #endregion

        #region 销售价目通用
        /// <summary>
        /// 导入前检查：每行要有渠道（Id 或未禁用渠道的名称）和价格
        /// </summary>
        private static List<T> PrepareImport<T>(UserSession userSession, long? schemeId, List<T> rows) where T : MarinePriceListModel
        {
            // The shown checks apply to the whole list before any insert.
            if (rows == null || rows.Count == 0)
            {
                throw new Exception("没有要导入的数据");
            }
            for (int i = 0; i < rows.Count; i++)
            {
                T row = rows[i];
                // A row that already carries a ChannelId is not checked against the channel table;
                // only name lookups are verified.
                if (!row.ChannelId.HasValue)
                {
                    // Only enabled channels with exactly this name count, and when several share
                    // the name the lowest FID wins.
                    DataTable dt = SqlHelper.Query("select FID from T_BD_SHIPPINGCHANNELENTRY where FNAME=@Name and FFORBIDSTATUS=0 order by FID", new SqlParameter("@Name", row.ChannelName ?? "")).Tables[0];
                    if (dt.Rows.Count == 0)
                    {
                        // Row numbers in messages are 1-based, so the first data row is reported
                        // as row 1.
                        throw new Exception(string.Format("第{0}行渠道“{1}”不存在", i + 1, row.ChannelName));
                    }
                    row.ChannelId = Convert.ToInt64(dt.Rows[0][0]);
                }
                if (!row.Price.HasValue)
                {
                    throw new Exception(string.Format("第{0}行没有价格", i + 1));
                }
                // A SchemeId already set on the row wins over the one passed for the whole import.
                row.SchemeId = row.SchemeId ?? schemeId;
                // Each row's creator is overwritten with the session user, whatever the import
                // data held.
                row.CreaterId = userSession.UserId;
            }
            return rows;
        }

        private static List<T> QueryPriceList<T>(string tableName, MarinePriceListModel model) where T : new()
        {
            StringBuilder where = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter>();
            // Each filter is handed to AddFilter with the where builder and the shared parameter
            // list, and whatever it collects is placed after where 1=1, so the fragments can
            // simply be appended.
            CommonDALHelper.AddFilter(where, parameters, "p.Id", model.Id);
            CommonDALHelper.AddFilter(where, parameters, "p.SchemeId", model.SchemeId);
            CommonDALHelper.AddFilter(where, parameters, "p.ChannelId", model.ChannelId);
            CommonDALHelper.AddFilter(where, parameters, "p.SalerId", model.SalerId);
            CommonDALHelper.AddFilter(where, parameters, "p.GoodsType", model.GoodsType);
            CommonDALHelper.AddFilter(where, parameters, "p.ForbidStatus", model.ForbidStatus);
            // Left joins keep lines whose scheme, channel or currency cannot be found; those name
            // columns are then null. The table name is formatted into the text, so only fixed
            // table names are passed.
            string sql = string.Format(@"select p.*,s.FNAME SchemeName,c.FNAME ChannelName,cu.FNAME CurrencyName from {0} p
                left join T_BD_SUPPORTINFO s on s.FID=p.SchemeId left join T_BD_SHIPPINGCHANNELENTRY c on c.FID=p.ChannelId
                left join T_BD_CURRENCY cu on cu.FID=p.CurrencyId where 1=1{1} order by p.Id", tableName, where);
            return CommonDALHelper.QueryList<T>(sql, parameters);
        }

        private static T QueryById<T>(string tableName, string id) where T : new()
        {
            long key;
            // When id does not parse, key stays 0 and the query looks for Id 0; with no match the
            // result is the default of T.
            long.TryParse(id, out key);
            return CommonDALHelper.QueryList<T>(string.Format("select * from {0} where Id=@Id", tableName), new List<SqlParameter> { new SqlParameter("@Id", key) }).FirstOrDefault();
        }
        #endregion

        #region 报价方案
        /// <summary>
        /// 禁用/反禁用报价方案
        /// </summary>
        public static bool ForbiddenQuotationScheme(UserSession userSession, ForbiddenModel forbiddenModel)
        {
            // Quotation schemes live in T_BD_SUPPORTINFO with key FID rather than Id.
            return CommonDALHelper.Forbidden("T_BD_SUPPORTINFO", "FID", userSession, forbiddenModel);
        }

        /// <summary>
        /// 查询方案价目表：方案下未禁用的空运和海运价目
        /// </summary>
        public static List<V_AirPriceListModel> QuerySchemePriceList(V_AirPriceListModel model)
        {
            StringBuilder where = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter>();
            CommonDALHelper.AddFilter(where, parameters, "p.SchemeId", model.SchemeId);
            CommonDALHelper.AddFilter(where, parameters, "p.ChannelId", model.ChannelId);
            CommonDALHelper.AddFilter(where, parameters, "p.GoodsType", model.GoodsType);
            // Sea lines have no weight range, so nulls fill those two columns to line up the
            // union; each row is labelled 空运 for air or 海运 for sea, and results are sorted by that
            // label, then Id. Only enabled lines are returned, and end dates are not checked here.
            string sql = string.Format(@"select p.*,s.FNAME SchemeName,c.FNAME ChannelName,cu.FNAME CurrencyName from (
                    select Id,SchemeId,ChannelId,GoodsType,StartWeight,EndWeight,Price,CurrencyId,BegDate,EndDate,SalerId,Remarks,ForbidStatus,'空运' TransportType from T_BD_AIRPRICELIST
                    union all
                    select Id,SchemeId,ChannelId,GoodsType,null,null,Price,CurrencyId,BegDate,EndDate,SalerId,Remarks,ForbidStatus,'海运' from T_BD_MARINEPRICELIST) p
                left join T_BD_SUPPORTINFO s on s.FID=p.SchemeId left join T_BD_SHIPPINGCHANNELENTRY c on c.FID=p.ChannelId
                left join T_BD_CURRENCY cu on cu.FID=p.CurrencyId where p.ForbidStatus=0{0} order by p.TransportType,p.Id", where);
            return CommonDALHelper.QueryList<V_AirPriceListModel>(sql, parameters);
        }

        /// <summary>
        /// 复制报价方案及其全部价目
        /// </summary>
        public static bool CopyQuotationScheme(UserSession userSession, long? id)
        {
            // True only when a new scheme row was created, even if no price lines were copied.
            return CopyScheme(userSession, id, false).NewSchemeId > 0;
        }

        /// <summary>
        /// 按有效期复制报价方案：只复制未禁用且未过期的价目；方案有价目却都已失效时不复制，请用户确认
        /// </summary>
        public static CopyQuotationSchemeResult CopyQuotationSchemeWithValidity(UserSession userSession, SupportInfoModel supportInfo)
        {
            return CopyScheme(userSession, supportInfo.Id, true);
        }

        private static CopyQuotationSchemeResult CopyScheme(UserSession userSession, long? id, bool onlyValid)
        {
            SqlParameter[] parameters = { new SqlParameter("@Id", id ?? 0), new SqlParameter("@UserId", userSession.UserId) };
            // One query returns three counts: whether the scheme exists, how many sea and air
            // lines it has in total, and how many are enabled with no end date or an end date of
            // today or later.
            DataTable counts = SqlHelper.Query(@"select (select count(1) from T_BD_SUPPORTINFO where FID=@Id) Scheme,
                (select count(1) from T_BD_AIRPRICELIST where SchemeId=@Id)+(select count(1) from T_BD_MARINEPRICELIST where SchemeId=@Id) Lines,
                (select count(1) from T_BD_AIRPRICELIST where SchemeId=@Id and ForbidStatus=0 and (EndDate is null or EndDate>=current_date))
                +(select count(1) from T_BD_MARINEPRICELIST where SchemeId=@Id and ForbidStatus=0 and (EndDate is null or EndDate>=current_date)) ValidLines", parameters).Tables[0];
            if (Convert.ToInt64(counts.Rows[0]["Scheme"]) == 0)
            {
                throw new Exception("报价方案不存在");
            }
            // In validity mode, for example 3 lines that are all expired or disabled, nothing is
            // written and a confirmation result is returned. A scheme with 0 lines is still
            // copied, giving CopiedCount 0.
            if (onlyValid && Convert.ToInt64(counts.Rows[0]["Lines"]) > 0 && Convert.ToInt64(counts.Rows[0]["ValidLines"]) == 0)
            {
                return new CopyQuotationSchemeResult { RequiresConfirmation = true, ConfirmationMessage = "该报价方案的价目均已禁用或过期，未复制" };
            }
            // The same validity filter is inserted into both line copies through {0}, so outside
            // validity mode all lines are copied.
            string valid = onlyValid ? " and p.ForbidStatus=0 and (p.EndDate is null or p.EndDate>=current_date)" : "";
            // The scheme copy returns its new FID in s, and both line inserts cross join with s so
            // each copied line points at the new scheme. The name gets the suffix (复制), the copy
            // is never default, and copied lines keep their original ForbidStatus and dates. All
            // of this is one statement.
            string sql = string.Format(@"with s as (
                    insert into T_BD_SUPPORTINFO(FNUMBER,FNAME,FENAME,FCODE,FREMARKS,FSEQ,FSUPPORTINFOTYPEID,FCOMPANYID,FISDEFAULT,FCREATERID,FCREATEDATE)
                    select FNUMBER,FNAME||'(复制)',FENAME,FCODE,FREMARKS,FSEQ,FSUPPORTINFOTYPEID,FCOMPANYID,0,@UserId,now() from T_BD_SUPPORTINFO where FID=@Id returning FID),
                a as (insert into T_BD_AIRPRICELIST(SchemeId,ChannelId,GoodsType,StartWeight,EndWeight,Price,CurrencyId,BegDate,EndDate,SalerId,Remarks,ForbidStatus,CreaterId,CreateDate)
                    select s.FID,ChannelId,GoodsType,StartWeight,EndWeight,Price,CurrencyId,BegDate,EndDate,SalerId,Remarks,ForbidStatus,@UserId,now() from T_BD_AIRPRICELIST p,s where p.SchemeId=@Id{0} returning 1),
                m as (insert into T_BD_MARINEPRICELIST(SchemeId,ChannelId,GoodsType,Price,CurrencyId,BegDate,EndDate,SalerId,Remarks,ForbidStatus,CreaterId,CreateDate)
                    select s.FID,ChannelId,GoodsType,Price,CurrencyId,BegDate,EndDate,SalerId,Remarks,ForbidStatus,@UserId,now() from T_BD_MARINEPRICELIST p,s where p.SchemeId=@Id{0} returning 1)
                select (select FID from s) NewSchemeId,(select count(1) from a)+(select count(1) from m) CopiedCount", valid);
            // New parameter objects are built for this second query rather than reusing the array
            // from the count query.
            DataRow row = SqlHelper.Query(sql, new SqlParameter("@Id", id ?? 0), new SqlParameter("@UserId", userSession.UserId)).Tables[0].Rows[0];
            return new CopyQuotationSchemeResult { NewSchemeId = Convert.ToInt64(row["NewSchemeId"]), CopiedCount = Convert.ToInt32(row["CopiedCount"]) };
        }
        #endregion

        #region 成本价目
        /// <summary>
        /// 新增海运成本价目表
        /// </summary>
        public static bool AddMarineShippingPriceList(MarineCostPriceListModel model)
        {
            // Insert's result is turned into a bool by checking for a value greater than 0.
            return CommonDALHelper.Insert("T_BD_MARINECOSTPRICELIST", "Id", model, MarineCostColumns.Concat(Creater).ToArray()) > 0;
        }

        /// <summary>
        /// 修改海运成本价目表
        /// </summary>
        public static bool ModifyMarineShippingPriceList(MarineCostPriceListModel model)
        {
            return CommonDALHelper.Update("T_BD_MARINECOSTPRICELIST", "Id", model.Id, model, MarineCostColumns.Concat(Modifier).ToArray());
        }

        /// <summary>
        /// 查询海运成本价目表（登录用户的公司）
        /// </summary>
        public static List<V_MarineCostPriceListModel> QueryMarineShippingPriceList(V_MarineCostPriceListModel model, UserSession userSession)
        {
            return QueryCostPriceList<V_MarineCostPriceListModel>("T_BD_MARINECOSTPRICELIST", model, userSession);
        }

        /// <summary>
        /// 查询海运成本价目表明细
        /// </summary>
        public static MarineCostPriceListModel QueryMarineShippingPriceListDetail(string id)
        {
            return QueryById<MarineCostPriceListModel>("T_BD_MARINECOSTPRICELIST", id);
        }

        /// <summary>
        /// 禁用/反禁用海运成本价目表
        /// </summary>
        public static bool ForbiddenMarineShippingPriceList(UserSession userSession, ForbiddenModel forbiddenModel)
        {
            return CommonDALHelper.Forbidden("T_BD_MARINECOSTPRICELIST", "Id", userSession, forbiddenModel);
        }

        /// <summary>
        /// 新增空运成本价目表
        /// </summary>
        public static bool AddAirShippingPriceList(AirCostPriceListModel model)
        {
            return CommonDALHelper.Insert("T_BD_AIRCOSTPRICELIST", "Id", model, AirCostColumns.Concat(Creater).ToArray()) > 0;
        }

        /// <summary>
        /// 修改空运成本价目表
        /// </summary>
        public static bool ModifyAirShippingPriceList(AirCostPriceListModel model)
        {
            return CommonDALHelper.Update("T_BD_AIRCOSTPRICELIST", "Id", model.Id, model, AirCostColumns.Concat(Modifier).ToArray());
        }

        /// <summary>
        /// 查询空运成本价目表（登录用户的公司）
        /// </summary>
        public static List<V_AirCostPriceListModel> QueryAirShippingPriceList(V_AirCostPriceListModel model, UserSession userSession)
        {
            return QueryCostPriceList<V_AirCostPriceListModel>("T_BD_AIRCOSTPRICELIST", model, userSession);
        }

        /// <summary>
        /// 查询空运成本价目表明细
        /// </summary>
        public static AirCostPriceListModel QueryAirShippingPriceListDetail(string id)
        {
            return QueryById<AirCostPriceListModel>("T_BD_AIRCOSTPRICELIST", id);
        }

        /// <summary>
        /// 禁用/反禁用空运成本价目表
        /// </summary>
        public static bool ForbiddenAirShippingPriceList(UserSession userSession, ForbiddenModel forbiddenModel)
        {
            return CommonDALHelper.Forbidden("T_BD_AIRCOSTPRICELIST", "Id", userSession, forbiddenModel);
        }

        /// <summary>
        /// Cost lists have no scheme or salesperson, so those filters and the scheme join are left
        /// out.
        /// </summary>
        private static List<T> QueryCostPriceList<T>(string tableName, MarineCostPriceListModel model, UserSession userSession) where T : new()
        {
            StringBuilder where = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter>();
            CommonDALHelper.AddFilter(where, parameters, "p.Id", model.Id);
            CommonDALHelper.AddFilter(where, parameters, "p.ChannelId", model.ChannelId);
            CommonDALHelper.AddFilter(where, parameters, "p.GoodsType", model.GoodsType);
            CommonDALHelper.AddFilter(where, parameters, "p.ForbidStatus", model.ForbidStatus);
            // A blank AllCompany or the value -1 adds no company filter and returns every
            // company's lines; any other value limits CompanyId to the list built by IdList.
            if (!string.IsNullOrWhiteSpace(userSession.AllCompany) && userSession.AllCompany != "-1")
            {
                where.AppendFormat(" and p.CompanyId in ({0})", CommonDALHelper.IdList(new[] { userSession.AllCompany }));
            }
            string sql = string.Format(@"select p.*,c.FNAME ChannelName,cu.FNAME CurrencyName from {0} p
                left join T_BD_SHIPPINGCHANNELENTRY c on c.FID=p.ChannelId left join T_BD_CURRENCY cu on cu.FID=p.CurrencyId where 1=1{1} order by p.Id", tableName, where);
            return CommonDALHelper.QueryList<T>(sql, parameters);
        }
        #endregion
    }
}
