/*
 * Provides data access for base data: error and operation logs, support info types and entries,
 * currencies and rates, shipping channels with their supplier rows, peer addresses, and bill
 * locks. Most methods rest on a few internal helpers. Insert and Update build column lists from
 * model property names by reflection, and Column maps a property to an F-prefixed upper-case
 * column on FID-keyed tables. AddFilter appends a parameterized condition only when a value was
 * supplied, IdList turns comma-separated Ids into a numeric in-list, and QueryList maps result
 * rows to models. The statements use PostgreSQL features such as returning, on conflict and
 * lateral joins. The class also holds an object-storage PUT uploader.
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
    /// 公共数据
    /// </summary>
    public class CommonDALHelper
    {
        /// <summary>
        /// 写入系统错误日志
        /// </summary>
        public void WriteErroLog(UserSession userSession, string sourceType, string sourceNO, bool isSuccess, string errorMessage)
        {
            // A null session is logged as user 0, and isSuccess is stored as 1 or 0.
            SqlHelper.ExecuteSQL("insert into T_BD_ERRORLOG(FUSERID,FSOURCETYPE,FSOURCENO,FISSUCCESS,FERRORMESSAGE,FCREATEDATE) values(@UserId,@SourceType,@SourceNO,@IsSuccess,@ErrorMessage,now())",
                new SqlParameter("@UserId", userSession == null ? 0 : userSession.UserId),
                new SqlParameter("@SourceType", sourceType),
                new SqlParameter("@SourceNO", sourceNO),
                new SqlParameter("@IsSuccess", isSuccess ? 1 : 0),
                new SqlParameter("@ErrorMessage", errorMessage));
        }

        #region 通用
        /// <summary>
        /// 按模型属性新增一行（空值的列取默认值），返回新主键
        /// </summary>
        internal static long Insert(string tableName, string key, object model, params string[] columns)
        {
            // Null properties are left out of the insert, so those columns take their table
            // defaults.
            List<SqlParameter> parameters = ColumnValues(model, columns).Where(p => p.Value != DBNull.Value).ToList();
            // Substring(1) strips the "@" to recover the property name. Example: key FID, columns
            // Number and Name, Name null gives "insert into T(FNUMBER) values(@Number) returning
            // FID".
            string sql = string.Format("insert into {0}({1}) values({2}) returning {3}", tableName,
                string.Join(",", parameters.Select(p => Column(key, p.ParameterName.Substring(1)))), string.Join(",", parameters.Select(p => p.ParameterName)), key);
            // The returning clause yields the new key, and callers treat a positive key as
            // success.
            return Convert.ToInt64(SqlHelper.Query(sql, parameters.ToArray()).Tables[0].Rows[0][0]);
        }

        /// <summary>
        /// 按模型属性修改主键为 id 的行，返回是否修改到
        /// </summary>
        internal static bool Update(string tableName, string key, long? id, object model, params string[] columns)
        {
            // Unlike Insert, nulls are kept and written as NULL, so every listed column is
            // overwritten.
            List<SqlParameter> parameters = ColumnValues(model, columns);
            // Example: key FID with columns Name and ModifyDate gives "update T set
            // FNAME=@Name,FMODIFYDATE=@ModifyDate where FID=@KeyId".
            string sql = string.Format("update {0} set {1} where {2}=@KeyId", tableName, string.Join(",", columns.Select(c => Column(key, c) + "=@" + c)), key);
            // A null id is sent as 0.
            parameters.Add(new SqlParameter("@KeyId", id ?? 0));
            // True when at least one row changed.
            return SqlHelper.ExecuteSQL(sql, parameters.ToArray()) > 0;
        }

        /// <summary>
        /// 属性对应的列：主键为 FID 的表列名为 F 加大写属性名
        /// </summary>
        internal static string Column(string key, string property)
        {
            // Example: "CreaterId" becomes "FCREATERID" when the key is FID. Tables keyed by
            // anything else use the property name unchanged.
            return key == "FID" ? "F" + property.ToUpper() : property;
        }

        /// <summary>
        /// 模型属性值转参数：以 Date 结尾的字符串转时间，空串为空值
        /// </summary>
        private static List<SqlParameter> ColumnValues(object model, string[] columns)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            foreach (string column in columns)
            {
                // Each column name must be a property of the model's runtime type.
                object value = model.GetType().GetProperty(column).GetValue(model, null);
                if (value is string && column.EndsWith("Date", StringComparison.OrdinalIgnoreCase))
                {
                    // A blank string becomes NULL. Any other text goes through DateTime.Parse and
                    // throws when it cannot be parsed.
                    value = string.IsNullOrWhiteSpace((string)value) ? null : (object)DateTime.Parse((string)value);
                }
                // Nulls become DBNull, which lets Insert recognise and drop them.
                parameters.Add(new SqlParameter("@" + column, value ?? DBNull.Value));
            }
            return parameters;
        }

        /// <summary>
        /// 有值时加一个等于条件
        /// </summary>
        internal static void AddFilter(StringBuilder where, List<SqlParameter> parameters, string column, object value, string op = "=")
        {
            // Only null and blank strings are skipped, so 0 or false still add a condition; a
            // ForbidStatus of 0 filters for enabled rows.
            if (value == null || (value is string && string.IsNullOrWhiteSpace((string)value)))
            {
                return;
            }
            // The name is based on the current parameter count, so successive filters become @P0,
            // @P1 and so on.
            string name = "@P" + parameters.Count;
            where.AppendFormat(" and {0} {1} {2}", column, op, name);
            // A like filter wraps the value for a contains match; for example "abc" becomes
            // "%abc%".
            parameters.Add(new SqlParameter(name, op == "like" ? "%" + value + "%" : value));
        }

        /// <summary>
        /// 逗号分隔的Id转 in 列表（只取数字），没有时为 null
        /// </summary>
        internal static string IdList(IEnumerable<string> ids)
        {
            long id;
            // Example: ["3, x,5", null] gives 3 and 5; pieces that do not parse as numbers are
            // dropped.
            List<long> list = (ids ?? new string[0]).SelectMany(s => (s ?? "").Split(',')).Where(s => long.TryParse(s.Trim(), out id)).Select(s => long.Parse(s.Trim())).ToList();
            // Returns the text "null" when nothing parses, so "in (null)" stays valid SQL and
            // matches no row.
            return list.Count == 0 ? "null" : string.Join(",", list);
        }

        /// <summary>
        /// 查询并转模型列表
        /// </summary>
        internal static List<T> QueryList<T>(string sql, List<SqlParameter> parameters) where T : new()
        {
            return Transformation.DataTableToList<T>(SqlHelper.Query(sql, parameters.ToArray()).Tables[0]);
        }

        /// <summary>
        /// 禁用/反禁用：按 Ids 设置 ForbidStatus，记录禁用人和时间
        /// </summary>
        internal static bool Forbidden(string tableName, string key, UserSession userSession, ForbiddenModel forbiddenModel)
        {
            // Example: key FID with Ids "1,2" gives "update T set
            // FFORBIDSTATUS=@ForbidStatus,FFORBIDDERID=@UserId,FFORBIDDATE=now() where FID in
            // (1,2)".
            string sql = string.Format("update {0} set {3}=@ForbidStatus,{4}=@UserId,{5}=now() where {1} in ({2})",
                tableName, key, IdList(new[] { forbiddenModel.Ids }), Column(key, "ForbidStatus"), Column(key, "ForbidderId"), Column(key, "Forbiddate"));
            // With no valid Ids nothing is updated and the result is false.
            return SqlHelper.ExecuteSQL(sql, new SqlParameter("@ForbidStatus", forbiddenModel.ForbidStatus), new SqlParameter("@UserId", userSession.UserId)) > 0;
        }
        #endregion

        #region 辅助资料类型
        /// <summary>
        /// 新增辅助资料类型
        /// </summary>
        public static bool AddSupportInfoType(SupportInfoTypeModel model)
        {
            // Only creator fields are written here; modifier fields are written by the matching
            // modify method.
            return Insert("T_BD_SUPPORTINFOTYPE", "FID", model, "Number", "Name", "Remarks", "CreaterId") > 0;
        }

        /// <summary>
        /// 修改辅助资料类型
        /// </summary>
        public static bool ModifySupportInfoType(SupportInfoTypeModel model)
        {
            // All listed columns are overwritten, including with NULL where the model has no
            // value.
            return Update("T_BD_SUPPORTINFOTYPE", "FID", model.Id, model, "Number", "Name", "Remarks", "ModifierId", "ModifyDate");
        }

        /// <summary>
        /// 查询辅助资料类型
        /// </summary>
        public static List<SupportInfoTypeModel> QuerySupportInfoType(SupportInfoTypeModel model)
        {
            StringBuilder where = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter>();
            AddFilter(where, parameters, "FID", model.Id);
            AddFilter(where, parameters, "FNUMBER", model.Number);
            AddFilter(where, parameters, "FNAME", model.Name, "like");
            AddFilter(where, parameters, "FFORBIDSTATUS", model.ForbidStatus);
            // Applies filters only for supplied values; the name is a contains match.
            return QueryList<SupportInfoTypeModel>("select * from T_BD_SUPPORTINFOTYPE where 1=1" + where + " order by FID", parameters);
        }

        /// <summary>
        /// 禁用/反禁用辅助资料类型
        /// </summary>
        public static bool ForbiddenSupportType(UserSession userSession, ForbiddenModel forbiddenModel)
        {
            return Forbidden("T_BD_SUPPORTINFOTYPE", "FID", userSession, forbiddenModel);
        }
        #endregion

        #region 辅助资料
        /// <summary>
        /// 新增辅助资料
        /// </summary>
        public static bool AddSupportInfo(SupportInfoModel model)
        {
            // The type Id is set only on insert; ModifySupportInfo does not list
            // SupportInfoTypeId, so an update never moves an entry to another type.
            return Insert("T_BD_SUPPORTINFO", "FID", model, "Number", "Name", "EName", "Code", "Remarks", "Seq", "SupportInfoTypeId", "CompanyId", "IsDefault", "CreaterId") > 0;
        }

        /// <summary>
        /// 修改辅助资料
        /// </summary>
        public static bool ModifySupportInfo(SupportInfoModel model)
        {
            return Update("T_BD_SUPPORTINFO", "FID", model.Id, model, "Number", "Name", "EName", "Code", "Remarks", "Seq", "CompanyId", "IsDefault", "ModifierId", "ModifyDate");
        }

        /// <summary>
        /// 查询辅助资料（MethodTypeName 为 UnForbid 时只查未禁用的；有登录公司时只查公共的和所属公司的）
        /// </summary>
        public static List<SupportInfoModel> QuerySupportInfo(SupportInfoModel model, UserSession userSession = null)
        {
            StringBuilder where = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter>();
            // Filters by the view's own column names, without the F prefix.
            AddFilter(where, parameters, "Id", model.Id);
            AddFilter(where, parameters, "Number", model.Number);
            AddFilter(where, parameters, "Name", model.Name, "like");
            AddFilter(where, parameters, "SupportInfoTypeId", model.SupportInfoTypeId);
            AddFilter(where, parameters, "SupporInfoTypeNumber", model.SupporInfoTypeNumber);
            // UnForbid forces ForbidStatus 0 whatever the model holds.
            AddFilter(where, parameters, "ForbidStatus", model.MethodTypeName == "UnForbid" ? 0 : model.ForbidStatus);
            AddFilter(where, parameters, "CreaterId", model.CreaterId);
            AddFilter(where, parameters, "CompanyId", model.CompanyId);
            // A blank or "-1" AllCompany means no restriction. Otherwise rows with a null
            // CompanyId are returned along with rows of the listed companies.
            if (userSession != null && !string.IsNullOrWhiteSpace(userSession.AllCompany) && userSession.AllCompany != "-1")
            {
                where.AppendFormat(" and (CompanyId is null or CompanyId in ({0}))", IdList(new[] { userSession.AllCompany }));
            }
            return QueryList<SupportInfoModel>("select * from V_BD_SupportInfo where 1=1" + where + " order by Seq,Id", parameters);
        }

        /// <summary>
        /// 根据编号批量查询辅助资料
        /// </summary>
        public static List<SupportInfoModel> BatchQuerySupportInfo(BatchOperateByNO batchOperateByNO)
        {
            // Each number is quoted with its single quotes doubled and then inlined; a null entry
            // becomes an empty string.
            List<string> nos = (batchOperateByNO.NOCollection ?? new List<string>()).Select(n => "'" + (n ?? "").Replace("'", "''") + "'").ToList();
            // An empty list becomes "in (null)" and returns no rows.
            string sql = string.Format("select * from V_BD_SupportInfo where Number in ({0}) order by Seq,Id", nos.Count == 0 ? "null" : string.Join(",", nos));
            return QueryList<SupportInfoModel>(sql, new List<SqlParameter>());
        }

        /// <summary>
        /// 禁用/反禁用辅助资料
        /// </summary>
        public static bool ForbiddenSupportInfo(UserSession userSession, ForbiddenModel forbiddenModel)
        {
            return Forbidden("T_BD_SUPPORTINFO", "FID", userSession, forbiddenModel);
        }

        /// <summary>
        /// 删除报价方案及其海运、空运价目
        /// </summary>
        public static bool DelQuotationScheme(UserSession userSession, SupportInfoModel model)
        {
            // A single batch removes the scheme's air and marine price rows before the scheme row
            // itself. A null Id is sent as 0.
            return SqlHelper.ExecuteSQL("delete from T_BD_AIRPRICELIST where SchemeId=@Id;delete from T_BD_MARINEPRICELIST where SchemeId=@Id;delete from T_BD_SUPPORTINFO where FID=@Id",
                new SqlParameter("@Id", model.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 删除返利方案
        /// </summary>
        public static bool DelReturnScheme(UserSession userSession, SupportInfoModel model)
        {
            // Removes only the support info row; a null Id is sent as 0.
            return SqlHelper.ExecuteSQL("delete from T_BD_SUPPORTINFO where FID=@Id", new SqlParameter("@Id", model.Id ?? 0)) > 0;
        }
        #endregion

        #region 币别、汇率
        /// <summary>
        /// 新增币别
        /// </summary>
        public static bool AddCurrency(CurrencyModel model)
        {
            return Insert("T_BD_CURRENCY", "FID", model, "Number", "Name", "Symbol", "Remarks", "CreaterId") > 0;
        }

        /// <summary>
        /// 修改币别
        /// </summary>
        public static bool ModifyCurrency(CurrencyModel model)
        {
            return Update("T_BD_CURRENCY", "FID", model.Id, model, "Number", "Name", "Symbol", "Remarks", "ModifierId", "ModifyDate");
        }

        /// <summary>
        /// 查询币别
        /// </summary>
        public static List<CurrencyModel> QueryCurrency(CurrencyModel model)
        {
            StringBuilder where = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter>();
            AddFilter(where, parameters, "FID", model.Id);
            AddFilter(where, parameters, "FNUMBER", model.Number);
            AddFilter(where, parameters, "FNAME", model.Name, "like");
            AddFilter(where, parameters, "FFORBIDSTATUS", model.ForbidStatus);
            // Uses F-prefixed columns because the currency table is keyed by FID.
            return QueryList<CurrencyModel>("select * from T_BD_CURRENCY where 1=1" + where + " order by FID", parameters);
        }

        /// <summary>
        /// 根据币别查询当前汇率（未禁用、在有效期内的最新一条）
        /// </summary>
        public static List<CurrencyModel> QueryCurrencyExchangeRate(CurrencyModel model)
        {
            StringBuilder where = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter>();
            AddFilter(where, parameters, "c.FID", model.Id);
            AddFilter(where, parameters, "c.FNUMBER", model.Number);
            AddFilter(where, parameters, "c.FNAME", model.Name);
            // Filters use the c. alias that QueryCurrentRate gives the currency table; the name
            // here is an exact match, not a contains match.
            return QueryCurrentRate(where.ToString(), parameters);
        }

        /// <summary>
        /// 查询所有未禁用币别的当前汇率
        /// </summary>
        public static List<CurrencyModel> QueryALLCurrencyExchangeRate(CurrencyModel model)
        {
            // The model is not read; every enabled currency is returned.
            return QueryCurrentRate("", new List<SqlParameter>());
        }

        /// <summary>
        /// Takes an extra condition fragment on alias c, with its parameters.
        /// </summary>
        private static List<CurrencyModel> QueryCurrentRate(string where, List<SqlParameter> parameters)
        {
            // For each enabled currency the lateral subquery picks one rate that is enabled,
            // already begun or without a start date, and not yet ended or without an end date. It
            // prefers the latest BegDate, with nulls last, then the highest Id. The left join
            // keeps currencies that have no valid rate, with Rate null.
            string sql = @"select c.FID,c.FNUMBER,c.FNAME,c.FSYMBOL,c.FREMARKS,c.FFORBIDSTATUS,r.Rate from T_BD_CURRENCY c
                left join lateral (select Rate from T_BD_RATE where CurrencyId=c.FID and ForbidStatus=0 and (BegDate is null or BegDate<=now())
                    and (EndDate is null or EndDate>=current_date) order by BegDate desc nulls last,Id desc limit 1) r on true
                where c.FFORBIDSTATUS=0" + where + " order by c.FID";
            return QueryList<CurrencyModel>(sql, parameters);
        }

        /// <summary>
        /// 禁用/反禁用币别
        /// </summary>
        public static bool ForbiddenCurrency(UserSession userSession, ForbiddenModel forbiddenModel)
        {
            return Forbidden("T_BD_CURRENCY", "FID", userSession, forbiddenModel);
        }

        /// <summary>
        /// 新增汇率
        /// </summary>
        public static bool AddRate(RateModel model)
        {
            // The rate table is keyed by Id, so its columns carry the property names as they are.
            return Insert("T_BD_RATE", "Id", model, "CurrencyId", "Rate", "BegDate", "EndDate", "Remarks", "CreaterId") > 0;
        }

        /// <summary>
        /// 修改汇率
        /// </summary>
        public static bool ModifyRate(RateModel model)
        {
            return Update("T_BD_RATE", "Id", model.Id, model, "CurrencyId", "Rate", "BegDate", "EndDate", "Remarks", "ModifierId", "ModifyDate");
        }

        /// <summary>
        /// 查询汇率
        /// </summary>
        public static List<RateModel> QueryRate(RateModel model, UserSession userSession)
        {
            StringBuilder where = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter>();
            AddFilter(where, parameters, "r.Id", model.Id);
            AddFilter(where, parameters, "r.CurrencyId", model.CurrencyId);
            AddFilter(where, parameters, "r.ForbidStatus", model.ForbidStatus);
            // Newest first by start date, then by Id; the currency name comes from the left join
            // and is null when the currency is missing.
            return QueryList<RateModel>("select r.*,c.FNAME CurrencyName from T_BD_RATE r left join T_BD_CURRENCY c on c.FID=r.CurrencyId where 1=1" + where + " order by r.BegDate desc,r.Id desc", parameters);
        }

        /// <summary>
        /// 禁用/反禁用汇率
        /// </summary>
        public static bool ForbiddenRate(UserSession userSession, ForbiddenModel forbiddenModel)
        {
            return Forbidden("T_BD_RATE", "Id", userSession, forbiddenModel);
        }
        #endregion

        #region 出货渠道
        /// <summary>
        /// 新增出货渠道及其供应商明细
        /// </summary>
        public static bool AddShippingChannel(ShippingChannelModel model)
        {
            // The channel row is inserted first so its new key can be set on each supplier entry.
            model.Id = Insert("T_BD_SHIPPINGCHANNELENTRY", "FID", model, "Number", "Name", "TransportType", "Seq", "CompanyId", "Remarks", "CreaterId");
            SaveChannelEntry(model);
            return model.Id > 0;
        }

        /// <summary>
        /// 修改出货渠道；带明细时明细整体替换
        /// </summary>
        public static bool ModifyShippingChannel(ShippingChannelModel model)
        {
            bool result = Update("T_BD_SHIPPINGCHANNELENTRY", "FID", model.Id, model, "Number", "Name", "TransportType", "Seq", "CompanyId", "Remarks", "ModifierId", "ModifyDate");
            // Entries are replaced only when the update hit a row and Entry was sent. A null Entry
            // keeps the existing suppliers, and an empty list deletes all of them.
            if (result && model.Entry != null)
            {
                // Old supplier rows are deleted and then inserted again, so entry Ids change on
                // every modify.
                SqlHelper.ExecuteSQL("delete from T_BD_SHIPPINGCHANNELSUPPLIER where ChannelId=@Id", new SqlParameter("@Id", model.Id));
                SaveChannelEntry(model);
            }
            return result;
        }

        private static void SaveChannelEntry(ShippingChannelModel model)
        {
            // A null Entry inserts nothing.
            foreach (ShippingChannelEntityModel entry in model.Entry ?? new List<ShippingChannelEntityModel>())
            {
                entry.ChannelId = model.Id;
                // Each entry gets the channel key and has its own new Id written back.
                entry.Id = Insert("T_BD_SHIPPINGCHANNELSUPPLIER", "Id", entry, "ChannelId", "SupplierId", "SupplierName", "IsDefault", "Remarks");
            }
        }

        /// <summary>
        /// 查询出货渠道（CompanyIds 内的公司）
        /// </summary>
        public static List<V_ShippingChannelModel> QueryShippingChannel(V_ShippingChannelModel model)
        {
            StringBuilder where = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter>();
            AddFilter(where, parameters, "c.FID", model.Id);
            AddFilter(where, parameters, "c.FNUMBER", model.Number);
            AddFilter(where, parameters, "c.FNAME", model.Name, "like");
            AddFilter(where, parameters, "c.FTRANSPORTTYPE", model.TransportType);
            AddFilter(where, parameters, "c.FFORBIDSTATUS", model.ForbidStatus);
            // A blank or "-1" CompanyIds means every company.
            if (!string.IsNullOrWhiteSpace(model.CompanyIds) && model.CompanyIds != "-1")
            {
                where.AppendFormat(" and c.FCOMPANYID in ({0})", IdList(new[] { model.CompanyIds }));
            }
            // The creator name comes from the staff table and is null when no staff row matches.
            return QueryList<V_ShippingChannelModel>("select c.*,s.FNAME CreaterName from T_BD_SHIPPINGCHANNELENTRY c left join T_BD_STAFF s on s.FID=c.FCREATERID where 1=1" + where + " order by c.FID", parameters);
        }

        /// <summary>
        /// 查询所有未禁用的出货渠道及其供应商
        /// </summary>
        public static List<V_AllShippingChannelModel> QueryAllShippingChannel(V_AllShippingChannelModel model)
        {
            // Lists all supplier rows per channel.
            return QueryChannelSupplier(model, false);
        }

        /// <summary>
        /// 查询出货渠道的默认供应商
        /// </summary>
        public static List<V_AllShippingChannelModel> QueryDeFaultChannelSupplier(V_AllShippingChannelModel model)
        {
            // Lists only supplier rows marked as the default.
            return QueryChannelSupplier(model, true);
        }

        private static List<V_AllShippingChannelModel> QueryChannelSupplier(V_AllShippingChannelModel model, bool onlyDefault)
        {
            // onlyDefault starts the condition with IsDefault=1.
            StringBuilder where = new StringBuilder(onlyDefault ? " and e.IsDefault=1" : "");
            List<SqlParameter> parameters = new List<SqlParameter>();
            AddFilter(where, parameters, "c.FID", model.ChannelId);
            AddFilter(where, parameters, "c.FTRANSPORTTYPE", model.TransportType);
            if (!string.IsNullOrWhiteSpace(model.CompanyIds) && model.CompanyIds != "-1")
            {
                where.AppendFormat(" and c.FCOMPANYID in ({0})", IdList(new[] { model.CompanyIds }));
            }
            // Without onlyDefault, a channel with no supplier rows still appears once with null
            // supplier fields; with onlyDefault the IsDefault condition drops such channels. Rows
            // are ordered by channel Seq, then channel, then entry.
            string sql = @"select c.FID ChannelId,c.FNUMBER ChannelNumber,c.FNAME ChannelName,c.FTRANSPORTTYPE TransportType,c.FCOMPANYID CompanyId,e.SupplierId,e.SupplierName,e.IsDefault
                from T_BD_SHIPPINGCHANNELENTRY c left join T_BD_SHIPPINGCHANNELSUPPLIER e on e.ChannelId=c.FID where c.FFORBIDSTATUS=0" + where + " order by c.FSEQ,c.FID,e.Id";
            return QueryList<V_AllShippingChannelModel>(sql, parameters);
        }

        /// <summary>
        /// 查询出货渠道及其明细
        /// </summary>
        public static ShippingChannelModel QueryShippingChannelDetail(string id)
        {
            long channelId;
            // An id that cannot be parsed becomes 0.
            long.TryParse(id, out channelId);
            ShippingChannelModel channel = QueryList<ShippingChannelModel>("select * from T_BD_SHIPPINGCHANNELENTRY where FID=@Id",
                new List<SqlParameter> { new SqlParameter("@Id", channelId) }).FirstOrDefault();
            if (channel != null)
            {
                // Entries are loaded only when the channel exists; otherwise null is returned.
                channel.Entry = QueryAllShippingChannelDetail(channel);
            }
            return channel;
        }

        /// <summary>
        /// 查询出货渠道明细（不传渠道Id查所有未禁用渠道的）
        /// </summary>
        public static List<ShippingChannelEntityModel> QueryAllShippingChannelDetail(ShippingChannelModel model)
        {
            // Without an Id, only entries of enabled channels are returned; with an Id, that
            // channel's entries are returned whatever its status.
            StringBuilder where = new StringBuilder(model.Id.HasValue ? "" : " and c.FFORBIDSTATUS=0");
            List<SqlParameter> parameters = new List<SqlParameter>();
            AddFilter(where, parameters, "e.ChannelId", model.Id);
            return QueryList<ShippingChannelEntityModel>("select e.* from T_BD_SHIPPINGCHANNELSUPPLIER e join T_BD_SHIPPINGCHANNELENTRY c on c.FID=e.ChannelId where 1=1" + where + " order by e.ChannelId,e.Id", parameters);
        }

        /// <summary>
        /// 禁用/反禁用出货渠道
        /// </summary>
        public static bool ForbiddenShippingChannel(UserSession userSession, ForbiddenModel forbiddenModel)
        {
            return Forbidden("T_BD_SHIPPINGCHANNELENTRY", "FID", userSession, forbiddenModel);
        }
        #endregion

        #region 同行地址
        /// <summary>
        /// 新增同行地址
        /// </summary>
        public static bool AddPeersInfo(PeersInfoModel model)
        {
            // The peers table is keyed by Id, so columns carry the property names as they are.
            return Insert("T_BD_PEERSINFO", "Id", model, "Name", "Contacts", "Phone", "Address", "Remarks", "CreaterId") > 0;
        }

        /// <summary>
        /// 修改同行地址
        /// </summary>
        public static bool ModifyPeersInfo(PeersInfoModel model)
        {
            return Update("T_BD_PEERSINFO", "Id", model.Id, model, "Name", "Contacts", "Phone", "Address", "Remarks", "ModifierId", "ModifyDate");
        }

        /// <summary>
        /// 删除同行地址
        /// </summary>
        public static bool DeletePeersInfo(BatchOperateById batchOperateById)
        {
            // Builds the in-list from IdCollection; with no valid Ids nothing is deleted and the
            // result is false.
            return SqlHelper.ExecuteSQL(string.Format("delete from T_BD_PEERSINFO where Id in ({0})", IdList(batchOperateById.IdCollection))) > 0;
        }

        /// <summary>
        /// 查询同行地址
        /// </summary>
        public static List<PeersInfoModel> QueryPeersInfo(PeersInfoModel model)
        {
            StringBuilder where = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter>();
            AddFilter(where, parameters, "Id", model.Id);
            AddFilter(where, parameters, "Name", model.Name, "like");
            AddFilter(where, parameters, "Phone", model.Phone);
            // Newest first; the name is a contains match and the phone an exact match.
            return QueryList<PeersInfoModel>("select * from T_BD_PEERSINFO where 1=1" + where + " order by Id desc", parameters);
        }
        #endregion

        #region 操作日志
        /// <summary>
        /// 写入操作日志
        /// </summary>
        public static bool WriteOperateLog(OperationLogModel model)
        {
            // OperateDate passes through ColumnValues, so text is parsed as a date and a blank
            // value is left out to take the column default.
            return Insert("T_BD_OPERATIONLOG", "Id", model, "UserId", "BillId", "TableName", "OperateDate", "OperateType", "Contents", "JsonData") > 0;
        }

        /// <summary>
        /// 查询操作日志（含操作人）
        /// </summary>
        public static List<V_OperationLogModel> QueryOperateLog(V_OperationLogModel model)
        {
            // Adds the operator name from the staff table, which is null when no staff row
            // matches.
            return QueryOperateLog(model, "l.*,s.FNAME UserName", "T_BD_OPERATIONLOG l left join T_BD_STAFF s on s.FID=l.UserId");
        }

        /// <summary>
        /// 查询操作日志（只查日志表）
        /// </summary>
        public static List<V_OperationLogModel> QueryOperateLog_D(V_OperationLogModel model)
        {
            return QueryOperateLog(model, "l.*", "T_BD_OPERATIONLOG l");
        }

        /// <summary>
        /// 查询操作日志的 JsonData
        /// </summary>
        public static List<V_OperationLogModel> QueryOperateLogJsonData(V_OperationLogModel model)
        {
            // Selects only the fields needed to read the JSON data back.
            return QueryOperateLog(model, "l.Id,l.BillId,l.TableName,l.JsonData", "T_BD_OPERATIONLOG l");
        }

        /// <summary>
        /// The fields and tables are inlined, and tables must alias the log table as l because the
        /// filters and the ordering use l.
        /// </summary>
        private static List<V_OperationLogModel> QueryOperateLog(V_OperationLogModel model, string fields, string tables)
        {
            StringBuilder where = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter>();
            AddFilter(where, parameters, "l.Id", model.Id);
            AddFilter(where, parameters, "l.BillId", model.BillId);
            AddFilter(where, parameters, "l.TableName", model.TableName);
            AddFilter(where, parameters, "l.OperateType", model.OperateType);
            AddFilter(where, parameters, "l.UserId", model.UserId);
            return QueryList<V_OperationLogModel>(string.Format("select {0} from {1} where 1=1{2} order by l.OperateDate desc,l.Id desc", fields, tables, where), parameters);
        }
        #endregion

        #region 单据锁定
        /// <summary>
        /// 锁定单据：未锁定或本人锁定时成功，他人锁定中时报错
        /// </summary>
        public static bool WriteTableLock(TableLockModel model)
        {
            // Upsert on (TableName, BillId), which needs a unique constraint on those columns. A
            // new lock is inserted; an existing lock held by the same user only has CreateDate
            // refreshed. Returning yields a row only in those two cases.
            DataTable dt = SqlHelper.Query(@"insert into T_BD_TABLELOCK(TableName,BillId,UserId,CreaterId,CreateDate) values(@TableName,@BillId,@UserId,@CreaterId,now())
                on conflict (TableName,BillId) do update set CreateDate=excluded.CreateDate where T_BD_TABLELOCK.UserId=excluded.UserId returning Id",
                new SqlParameter("@TableName", model.TableName ?? ""), new SqlParameter("@BillId", model.BillId ?? 0),
                new SqlParameter("@UserId", model.UserId ?? 0), new SqlParameter("@CreaterId", model.CreaterId ?? 0)).Tables[0];
            // No row means another user holds the lock.
            if (dt.Rows.Count == 0)
            {
                DataTable holder = SqlHelper.Query("select l.UserId,s.FNAME Name,l.CreateDate from T_BD_TABLELOCK l left join T_BD_STAFF s on s.FID=l.UserId where l.TableName=@TableName and l.BillId=@BillId",
                    new SqlParameter("@TableName", model.TableName ?? ""), new SqlParameter("@BillId", model.BillId ?? 0)).Tables[0];
                // Reads the current holder to name it in the error.
                DataRow row = holder.Rows[0];
                // Uses "用户" plus the UserId when no staff name is found, and formats the lock time
                // to the second.
                throw new Exception(string.Format("该单据已被{0}于{1:yyyy-MM-dd HH:mm:ss}锁定", row["Name"] is DBNull ? "用户" + row["UserId"] : row["Name"], row["CreateDate"]));
            }
            return true;
        }

        /// <summary>
        /// 解锁本人锁定的单据
        /// </summary>
        public static bool DeleteTableLock(TableLockModel model)
        {
            // Deletes only when the UserId matches, so one user cannot release another user's
            // lock. Returns false when nothing was deleted.
            return SqlHelper.ExecuteSQL("delete from T_BD_TABLELOCK where TableName=@TableName and BillId=@BillId and UserId=@UserId",
                new SqlParameter("@TableName", model.TableName ?? ""), new SqlParameter("@BillId", model.BillId ?? 0), new SqlParameter("@UserId", model.UserId ?? 0)) > 0;
        }
        #endregion

        /// <summary>
        /// 执行单据的修改语句，改到数据时写入操作日志；没有语句时只写日志
        /// </summary>
        public static bool WriteOperateLog(OperationLogModel model, string sql, SqlParameter[] parameters)
        {
            // A non-blank statement that changes no rows returns false without writing a log; a
            // blank statement writes only the log.
            if (!string.IsNullOrWhiteSpace(sql) && SqlHelper.ExecuteSQL(sql, parameters ?? new SqlParameter[0]) == 0)
            {
                return false;
            }
            return WriteOperateLog(model);
        }

        /// <summary>
        /// 执行语句（可为空）并写入操作日志
        /// </summary>
        public static bool WriteOperateLog(OperationLogModel model, string sql)
        {
            // Passes null parameters, which become an empty array.
            return WriteOperateLog(model, sql, null);
        }

        /// <summary>
        /// 上传文件到指定的对象存储（endpoint 下的 bucket）
        /// </summary>
        public static bool PutObject(string key, string localFile, string endpoint, string accessKeyId, string accessKeySecret, string bucketName)
        {
            try
            {
                // Reads the whole file into memory before the request is opened.
                byte[] data = System.IO.File.ReadAllBytes(JYWMS.fileoperate.LocalPath(localFile));
                // The key is escaped for the URL but signed as raw text in the string-to-sign.
                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create((endpoint ?? "").TrimEnd('/') + "/" + bucketName + "/" + Uri.EscapeDataString(key));
                request.Method = "PUT";
                request.ContentType = "application/octet-stream";
                request.Date = DateTime.UtcNow;
                // The string-to-sign is the verb, an empty Content-MD5, the content type, the Date
                // header exactly as it will be sent, and /bucket/key, one per line. The header is
                // read back after assignment so the signed text matches what is sent.
                string stringToSign = "PUT\n\n" + request.ContentType + "\n" + request.Headers[System.Net.HttpRequestHeader.Date] + "\n/" + bucketName + "/" + key;
                using (System.Security.Cryptography.HMACSHA1 hmac = new System.Security.Cryptography.HMACSHA1(Encoding.UTF8.GetBytes(accessKeySecret ?? "")))
                {
                    // The HMAC-SHA1 of that string, keyed with the secret and base64-encoded, goes
                    // in the header as "OSS id:signature".
                    request.Headers["Authorization"] = "OSS " + accessKeyId + ":" + Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));
                }
                request.ContentLength = data.Length;
                using (System.IO.Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                // The response is disposed at once; reaching this point means the upload was
                // accepted.
                using (request.GetResponse())
                {
                }
                return true;
            }
            catch (System.Net.WebException)
            {
                // Only WebException becomes false. Other errors, such as a missing local file, are
                // thrown to the caller.
                return false;
            }
        }

        /// <summary>
        /// 在给定连接上写入操作日志
        /// </summary>
        public static bool WriteOperateLog_D(List<OperationLogModel> logs, Npgsql.NpgsqlConnection conn)
        {
            // Opens the connection only when it is not open already. The caller keeps the
            // connection, and it is not closed here.
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }
            foreach (OperationLogModel log in logs)
            {
                using (Npgsql.NpgsqlCommand cmd = new Npgsql.NpgsqlCommand("insert into T_BD_OPERATIONLOG(UserId,BillId,TableName,OperateDate,OperateType,Contents,JsonData) values(@UserId,@BillId,@TableName,@OperateDate,@OperateType,@Contents,@JsonData)", conn))
                {
                    // Null values are sent as DBNull.
                    cmd.Parameters.AddWithValue("UserId", (object)log.UserId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("BillId", (object)log.BillId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("TableName", (object)log.TableName ?? DBNull.Value);
                    // A blank OperateDate is replaced with the current local time.
                    cmd.Parameters.AddWithValue("OperateDate", string.IsNullOrWhiteSpace(log.OperateDate) ? DateTime.Now : Convert.ToDateTime(log.OperateDate));
                    cmd.Parameters.AddWithValue("OperateType", (object)log.OperateType ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("Contents", (object)log.Contents ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("JsonData", (object)log.JsonData ?? DBNull.Value);
                    // One insert per log. An exception stops the loop, and rows already inserted
                    // stay unless a caller's transaction rolls them back.
                    cmd.ExecuteNonQuery();
                }
            }
            return true;
        }
    }
}
