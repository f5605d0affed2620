/*
 * Data access for reference data: warehouse addresses, channel numbers, cost channels, menus and
 * their post links, shelves, companies, warehouse-area capacity, a temporary cloud credential
 * request and postcode-to-state lookup. Most writes bind values with P, which maps null to DBNull.
 * List queries start from a fixed WHERE clause and append optional filters as text, doubling
 * quotes in strings and formatting numbers directly. IdList reduces comma lists to numeric ids for
 * IN clauses. CompanyCondition restricts rows to the session's companies, and Forbidden sets the
 * forbid status on any of several tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json.Linq;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 基础资料
    /// </summary>
    public static class BaseDataDALHelper
    {
        #region 仓库地址
        /// <summary>
        /// 新增仓库地址
        /// </summary>
        public static bool AddStock(StockModel stockModel)
        {
            // FCREATEDATE comes from the database clock, and any other field left null is stored
            // as NULL through P.
            string sql = "insert into T_BD_STOCK(FNAME,FADDRESS,FCONTACT,FPHONE,FCOMPANYID,FSALEERID,FCREATERID,FCREATEDATE) values(@Name,@Address,@Contact,@Phone,@CompanyId,@SaleerId,@CreaterId,now())";
            return SqlHelper.ExecuteSQL(sql, P("@Name", stockModel.Name), P("@Address", stockModel.Address), P("@Contact", stockModel.Contact),
                P("@Phone", stockModel.Phone), P("@CompanyId", stockModel.CompanyId), P("@SaleerId", stockModel.SaleerId), P("@CreaterId", stockModel.CreaterId)) > 0;
        }

        /// <summary>
        /// 修改仓库地址
        /// </summary>
        public static bool ModifyStock(StockModel stockModel)
        {
            // A null Id is sent as 0, and the method returns false when no row with that FID is
            // updated.
            string sql = "update T_BD_STOCK set FNAME=@Name,FADDRESS=@Address,FCONTACT=@Contact,FPHONE=@Phone,FCOMPANYID=@CompanyId,FSALEERID=@SaleerId,FMODIFIERID=@ModifierId,FMODIFYDATE=now() where FID=@Id";
            return SqlHelper.ExecuteSQL(sql, P("@Name", stockModel.Name), P("@Address", stockModel.Address), P("@Contact", stockModel.Contact), P("@Phone", stockModel.Phone),
                P("@CompanyId", stockModel.CompanyId), P("@SaleerId", stockModel.SaleerId), P("@ModifierId", stockModel.ModifierId), P("@Id", stockModel.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 禁用/反禁用仓库地址
        /// </summary>
        public static bool ForbiddenStock(UserSession userSession, ForbiddenModel forbiddenModel)
        {
            // The table and key column are passed to Forbidden, which builds the remaining column
            // names from the key.
            return Forbidden("T_BD_STOCK", "FID", userSession, forbiddenModel);
        }

        /// <summary>
        /// 查询仓库地址
        /// </summary>
        public static List<StockModel> QueryStock(StockModel stockModel, UserSession userSession)
        {
            // Unlike the cost-channel queries, this one has no company restriction. An empty model
            // selects every row, ordered by FID.
            StringBuilder sql = new StringBuilder("select FID,FNAME,FADDRESS,FCONTACT,FPHONE,FCOMPANYID,FSALEERID,FFORBIDSTATUS,FCREATERID,FCREATEDATE,FMODIFIERID,FMODIFYDATE from T_BD_STOCK where 1=1");
            // A null Id fails the > 0 test and adds no filter.
            if (stockModel.Id > 0) sql.AppendFormat(" and FID={0}", stockModel.Id);
            if (stockModel.CompanyId > 0) sql.AppendFormat(" and FCOMPANYID={0}", stockModel.CompanyId);
            // SaleerId is an exact string match, not a LIKE.
            if (!string.IsNullOrWhiteSpace(stockModel.SaleerId)) sql.AppendFormat(" and FSALEERID='{0}'", stockModel.SaleerId.Replace("'", "''"));
            if (!string.IsNullOrWhiteSpace(stockModel.Name)) sql.AppendFormat(" and FNAME like '%{0}%'", stockModel.Name.Replace("'", "''"));
            // Because HasValue is tested, a ForbidStatus of 0 still adds a filter.
            if (stockModel.ForbidStatus.HasValue) sql.AppendFormat(" and FFORBIDSTATUS={0}", stockModel.ForbidStatus);
            sql.Append(" order by FID");
            return Transformation.DataTableToList<StockModel>(SqlHelper.Query(sql.ToString()).Tables[0]);
        }
        #endregion

        #region 渠道单号
        /// <summary>
        /// 新增渠道单号（单号不可重复）
        /// </summary>
        public static bool AddChannelNo(ChannelNo channelNo)
        {
            // Whitespace-only numbers are rejected before any trimming or database access.
            if (string.IsNullOrWhiteSpace(channelNo.Number))
            {
                throw new Exception("渠道单号不能为空");
            }
            // The check and the insert both use the trimmed value, so " A1 " and "A1" count as the
            // same number.
            if (SqlHelper.Query("select 1 from T_BD_CHANNELNO where Number=@Number", P("@Number", channelNo.Number.Trim())).Tables[0].Rows.Count > 0)
            {
                throw new Exception("渠道单号已存在：" + channelNo.Number.Trim());
            }
            return SqlHelper.ExecuteSQL("insert into T_BD_CHANNELNO(ChannelSupplierId,Number,CreaterId,CreateDate) values(@ChannelSupplierId,@Number,@CreaterId,now())",
                P("@ChannelSupplierId", channelNo.ChannelSupplierId), P("@Number", channelNo.Number.Trim()), P("@CreaterId", channelNo.CreaterId)) > 0;
        }

        /// <summary>
        /// 导入渠道单号：逗号或换行分隔，已存在的单号跳过
        /// </summary>
        public static bool ImportChannelNo(ChannelNo channelNo)
        {
            // Splits on ASCII comma, full-width comma, CR and LF, then trims each part, drops
            // blanks and removes exact duplicates. For example, "A1, A2\r\nA1，A3" becomes A1, A2,
            // A3.
            List<string> numbers = (channelNo.Numbers ?? "").Split(new[] { ',', '\n', '\r', '，' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(n => n.Trim()).Where(n => n.Length > 0).Distinct().ToList();
            // Input with no usable number throws before any SQL runs.
            if (numbers.Count == 0)
            {
                throw new Exception("没有可导入的渠道单号");
            }
            // One INSERT per number goes into a single batch. Each INSERT is guarded by NOT
            // EXISTS, so numbers already stored are skipped without stopping the others.
            StringBuilder sql = new StringBuilder();
            foreach (string number in numbers)
            {
                sql.AppendFormat("insert into T_BD_CHANNELNO(ChannelSupplierId,Number,CreaterId,CreateDate) select @ChannelSupplierId,'{0}',@CreaterId,now() where not exists(select 1 from T_BD_CHANNELNO where Number='{0}');", number.Replace("'", "''"));
            }
            // @ChannelSupplierId and @CreaterId are bound once and shared by every statement in
            // the batch.
            return SqlHelper.ExecuteSQL(sql.ToString(), P("@ChannelSupplierId", channelNo.ChannelSupplierId), P("@CreaterId", channelNo.CreaterId)) > 0;
        }

        /// <summary>
        /// 查询渠道单号
        /// </summary>
        public static List<V_ChannelNo> QueryChannelNo(V_ChannelNo channelNo)
        {
            // The left join keeps numbers whose supplier row is missing; their ChannelSupplierName
            // is then null.
            StringBuilder sql = new StringBuilder("select n.Id,n.ChannelSupplierId,s.FNAME ChannelSupplierName,n.Number,n.IsUsed,n.CreateDate from T_BD_CHANNELNO n left join T_BD_CHANNEL_SUPPLIER s on s.FID=n.ChannelSupplierId where 1=1");
            if (channelNo.ChannelSupplierId > 0) sql.AppendFormat(" and n.ChannelSupplierId={0}", channelNo.ChannelSupplierId);
            // Since HasValue is tested, IsUsed 0 and 1 can each be used as a filter.
            if (channelNo.IsUsed.HasValue) sql.AppendFormat(" and n.IsUsed={0}", channelNo.IsUsed);
            if (!string.IsNullOrWhiteSpace(channelNo.Number)) sql.AppendFormat(" and n.Number like '%{0}%'", channelNo.Number.Replace("'", "''"));
            sql.Append(" order by n.Id");
            return Transformation.DataTableToList<V_ChannelNo>(SqlHelper.Query(sql.ToString()).Tables[0]);
        }

        /// <summary>
        /// 删除渠道单号（Id 或 Ids），已使用的不删
        /// </summary>
        public static bool DeleteChannelNo(ChannelNo channelNo)
        {
            // Ids and the single Id are merged. For example, Ids "3,4" and Id 5 give "3,4,5". A
            // null Id leaves a trailing comma, which IdList ignores.
            string ids = IdList((channelNo.Ids ?? "") + "," + channelNo.Id);
            // When no id can be parsed, the method returns false without running any SQL.
            if (ids == "")
            {
                return false;
            }
            // Only rows with IsUsed=0 are deleted. Used numbers listed in ids stay in place, and
            // when none of the listed rows are deleted the method returns false.
            return SqlHelper.ExecuteSQL(string.Format("delete from T_BD_CHANNELNO where IsUsed=0 and Id in ({0})", ids)) > 0;
        }
        #endregion

        #region 成本渠道
        /// <summary>
        /// 查询成本渠道（限登录用户的公司）
        /// </summary>
        public static List<ChannelSupplier> QueryChannelSupplier(ChannelSupplier channelSupplier, UserSession userSession)
        {
            StringBuilder sql = new StringBuilder("select FID,FNUMBER,FNAME,FSUPPLIERNAME,FTRANSPORTTYPE,FCOMPANYID,FFORBIDSTATUS,FCREATERID,FCREATEDATE,FMODIFIERID,FMODIFYDATE from T_BD_CHANNEL_SUPPLIER where 1=1");
            // Adds the session company limit. Rows whose FCOMPANYID is null stay visible to every
            // company.
            sql.Append(CompanyCondition("FCOMPANYID", userSession));
            if (channelSupplier.Id > 0) sql.AppendFormat(" and FID={0}", channelSupplier.Id);
            if (!string.IsNullOrWhiteSpace(channelSupplier.Name)) sql.AppendFormat(" and FNAME like '%{0}%'", channelSupplier.Name.Replace("'", "''"));
            if (!string.IsNullOrWhiteSpace(channelSupplier.TransportType)) sql.AppendFormat(" and FTRANSPORTTYPE='{0}'", channelSupplier.TransportType.Replace("'", "''"));
            if (channelSupplier.ForbidStatus.HasValue) sql.AppendFormat(" and FFORBIDSTATUS={0}", channelSupplier.ForbidStatus);
            sql.Append(" order by FID");
            return Transformation.DataTableToList<ChannelSupplier>(SqlHelper.Query(sql.ToString()).Tables[0]);
        }

        /// <summary>
        /// 成本渠道下拉（未禁用）
        /// </summary>
        public static List<ChannelSupplierDropDown> QueryChannelSupplierNew(ChannelSupplier channelSupplier, UserSession userSession)
        {
            // Drop-down source: only rows with FFORBIDSTATUS 0, limited to the session's
            // companies, and optionally to one transport type.
            StringBuilder sql = new StringBuilder("select FID,FNUMBER,FNAME from T_BD_CHANNEL_SUPPLIER where FFORBIDSTATUS=0");
            sql.Append(CompanyCondition("FCOMPANYID", userSession));
            if (!string.IsNullOrWhiteSpace(channelSupplier.TransportType)) sql.AppendFormat(" and FTRANSPORTTYPE='{0}'", channelSupplier.TransportType.Replace("'", "''"));
            sql.Append(" order by FID");
            return Transformation.DataTableToList<ChannelSupplierDropDown>(SqlHelper.Query(sql.ToString()).Tables[0]);
        }

        /// <summary>
        /// 按关键字（编码、名称、供应商）查询未禁用的成本渠道
        /// </summary>
        public static List<ChannelSupplier> QueryChannelSupplier_Condition(ChannelSupplier channelSupplier, UserSession userSession)
        {
            StringBuilder sql = new StringBuilder("select FID,FNUMBER,FNAME,FSUPPLIERNAME,FTRANSPORTTYPE,FCOMPANYID,FFORBIDSTATUS,FCREATEDATE from T_BD_CHANNEL_SUPPLIER where FFORBIDSTATUS=0");
            sql.Append(CompanyCondition("FCOMPANYID", userSession));
            if (!string.IsNullOrWhiteSpace(channelSupplier.Keywords))
            {
                // One keyword is matched against code, name and supplier name with OR, so a hit in
                // any of the three columns includes the row.
                sql.AppendFormat(" and (FNUMBER like '%{0}%' or FNAME like '%{0}%' or FSUPPLIERNAME like '%{0}%')", channelSupplier.Keywords.Replace("'", "''"));
            }
            sql.Append(" order by FID");
            return Transformation.DataTableToList<ChannelSupplier>(SqlHelper.Query(sql.ToString()).Tables[0]);
        }

        /// <summary>
        /// 新增成本渠道
        /// </summary>
        public static bool AddChannelSupplier(ChannelSupplier channelSupplier)
        {
            return SqlHelper.ExecuteSQL("insert into T_BD_CHANNEL_SUPPLIER(FNUMBER,FNAME,FSUPPLIERNAME,FTRANSPORTTYPE,FCOMPANYID,FCREATERID,FCREATEDATE) values(@Number,@Name,@SupplierName,@TransportType,@CompanyId,@CreaterId,now())",
                P("@Number", channelSupplier.Number), P("@Name", channelSupplier.Name), P("@SupplierName", channelSupplier.SupplierName),
                P("@TransportType", channelSupplier.TransportType), P("@CompanyId", channelSupplier.CompanyId), P("@CreaterId", channelSupplier.CreaterId)) > 0;
        }

        /// <summary>
        /// 修改成本渠道
        /// </summary>
        public static bool ModifyChannelSupplier(ChannelSupplier channelSupplier)
        {
            // FCOMPANYID is overwritten with the model's value on every update, and a null Id is
            // sent as 0, which updates nothing.
            return SqlHelper.ExecuteSQL("update T_BD_CHANNEL_SUPPLIER set FNUMBER=@Number,FNAME=@Name,FSUPPLIERNAME=@SupplierName,FTRANSPORTTYPE=@TransportType,FCOMPANYID=@CompanyId,FMODIFIERID=@ModifierId,FMODIFYDATE=now() where FID=@Id",
                P("@Number", channelSupplier.Number), P("@Name", channelSupplier.Name), P("@SupplierName", channelSupplier.SupplierName), P("@TransportType", channelSupplier.TransportType),
                P("@CompanyId", channelSupplier.CompanyId), P("@ModifierId", channelSupplier.ModifierId), P("@Id", channelSupplier.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 禁用/反禁用成本渠道
        /// </summary>
        public static bool ForbiddenChannelSupplier(UserSession userSession, ForbiddenModel forbiddenModel)
        {
            return Forbidden("T_BD_CHANNEL_SUPPLIER", "FID", userSession, forbiddenModel);
        }
        #endregion

        #region 权限菜单
        /// <summary>
        /// Columns shared by every menu query. They use the alias m, so each query must name
        /// T_BD_MENU as m.
        /// </summary>
        private const string MenuFields = "m.Id,m.Name,m.Url,m.ParentId,m.Seq,m.CreaterId,m.CreateDate,m.ModifierId,m.ModifyDate";

        /// <summary>
        /// 查询菜单
        /// </summary>
        public static List<MenuModel> QueryMenu(MenuModel menuModel)
        {
            StringBuilder sql = new StringBuilder("select " + MenuFields + " from T_BD_MENU m where 1=1");
            if (menuModel.Id > 0) sql.AppendFormat(" and m.Id={0}", menuModel.Id);
            // Because HasValue is tested, ParentId 0 selects the rows AddMenu and ModifyMenu store
            // when no parent is given.
            if (menuModel.ParentId.HasValue) sql.AppendFormat(" and m.ParentId={0}", menuModel.ParentId);
            if (!string.IsNullOrWhiteSpace(menuModel.Name)) sql.AppendFormat(" and m.Name like '%{0}%'", menuModel.Name.Replace("'", "''"));
            sql.Append(" order by m.Seq,m.Id");
            return Transformation.DataTableToList<MenuModel>(SqlHelper.Query(sql.ToString()).Tables[0]);
        }

        /// <summary>
        /// 新增菜单
        /// </summary>
        public static bool AddMenu(MenuModel menuModel)
        {
            // A null ParentId or Seq is stored as 0 rather than NULL.
            return SqlHelper.ExecuteSQL("insert into T_BD_MENU(Name,Url,ParentId,Seq,CreaterId,CreateDate) values(@Name,@Url,@ParentId,@Seq,@CreaterId,now())",
                P("@Name", menuModel.Name), P("@Url", menuModel.Url), P("@ParentId", menuModel.ParentId ?? 0), P("@Seq", menuModel.Seq ?? 0), P("@CreaterId", menuModel.CreaterId)) > 0;
        }

        /// <summary>
        /// 修改菜单
        /// </summary>
        public static bool ModifyMenu(MenuModel menuModel)
        {
            return SqlHelper.ExecuteSQL("update T_BD_MENU set Name=@Name,Url=@Url,ParentId=@ParentId,Seq=@Seq,ModifierId=@ModifierId,ModifyDate=now() where Id=@Id",
                P("@Name", menuModel.Name), P("@Url", menuModel.Url), P("@ParentId", menuModel.ParentId ?? 0), P("@Seq", menuModel.Seq ?? 0),
                P("@ModifierId", menuModel.ModifierId), P("@Id", menuModel.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 删除菜单及其岗位、快捷菜单关联（有下级菜单的不删）
        /// </summary>
        public static bool DeleteMenu(MenuModel menuModel)
        {
            // A null Id becomes 0, which matches no menu.
            long id = menuModel.Id ?? 0;
            // Any child menu blocks the delete. The method returns false and nothing is removed.
            if (SqlHelper.Query("select 1 from T_BD_MENU where ParentId=@Id", P("@Id", id)).Tables[0].Rows.Count > 0)
            {
                return false;
            }
            // Link rows in T_BD_POSTMENU and T_BD_SHORTCUTMENU are deleted before the menu row.
            // All three statements run as one batch sharing @Id.
            return SqlHelper.ExecuteSQL("delete from T_BD_POSTMENU where MenuId=@Id;delete from T_BD_SHORTCUTMENU where MenuId=@Id;delete from T_BD_MENU where Id=@Id", P("@Id", id)) > 0;
        }

        /// <summary>
        /// 管理员菜单：全部菜单
        /// </summary>
        public static List<MenuModel> QueryAdminMenu(UserSession userSession)
        {
            // userSession is not used. The empty model adds no filter, so every menu is returned,
            // ordered by Seq and then Id.
            return QueryMenu(new MenuModel());
        }

        /// <summary>
        /// 用户菜单：用户各岗位（岗位名称以逗号分隔）所分配的菜单，每个菜单一次
        /// </summary>
        public static List<MenuModel> QueryUserMenu(UserSession userSession)
        {
            // PostName is split on commas into an array, and posts are matched by name among
            // support-info rows of type 'GW'. DISTINCT collapses a menu reached through more than
            // one of the user's posts.
            string sql = "select distinct " + MenuFields + " from T_BD_MENU m join T_BD_POSTMENU pm on pm.MenuId=m.Id join V_BD_SupportInfo p on p.Id=pm.PostId"
                + " where p.SupporInfoTypeNumber='GW' and p.Name=any(string_to_array(@PostName, ',')) order by m.Seq,m.Id";
            return Transformation.DataTableToList<MenuModel>(SqlHelper.Query(sql, P("@PostName", userSession.PostName)).Tables[0]);
        }

        /// <summary>
        /// 岗位菜单
        /// </summary>
        public static List<MenuModel> QueryPostMenu(SupportInfoModel post, UserSession userSession)
        {
            string sql = "select " + MenuFields + " from T_BD_MENU m join T_BD_POSTMENU pm on pm.MenuId=m.Id where pm.PostId=@PostId order by m.Seq,m.Id";
            // A null post Id becomes 0, which gives an empty list unless links exist for post 0.
            return Transformation.DataTableToList<MenuModel>(SqlHelper.Query(sql, P("@PostId", post.Id ?? 0)).Tables[0]);
        }

        /// <summary>
        /// 保存岗位菜单（替换岗位原有菜单）
        /// </summary>
        public static bool SavePostMenu(PostMenu postMenu)
        {
            // Posts and shortcuts share one replace routine and differ only in the link table.
            return SaveMenuLinks("T_BD_POSTMENU", postMenu);
        }

        /// <summary>
        /// 岗位快捷菜单
        /// </summary>
        public static List<MenuModel> QueryShortcutMenu(SupportInfoModel post)
        {
            string sql = "select " + MenuFields + " from T_BD_MENU m join T_BD_SHORTCUTMENU sm on sm.MenuId=m.Id where sm.PostId=@PostId order by m.Seq,m.Id";
            return Transformation.DataTableToList<MenuModel>(SqlHelper.Query(sql, P("@PostId", post.Id ?? 0)).Tables[0]);
        }

        /// <summary>
        /// 保存岗位快捷菜单（替换原有快捷菜单）
        /// </summary>
        public static bool SaveShortcutMenu(PostMenu postMenu)
        {
            return SaveMenuLinks("T_BD_SHORTCUTMENU", postMenu);
        }

        /// <summary>
        /// Replaces every link row of one post. The table name is formatted into the SQL text, so
        /// it must come from the two fixed callers. A missing or non-positive PostId throws before
        /// any SQL runs.
        /// </summary>
        private static bool SaveMenuLinks(string table, PostMenu postMenu)
        {
            if (!(postMenu.PostId > 0))
            {
                throw new Exception("请选择岗位");
            }
            StringBuilder sql = new StringBuilder();
            // The delete always runs, so a blank MenuIds clears every link of the post.
            sql.AppendFormat("delete from {0} where PostId=@PostId;", table);
            // For example, MenuIds "1, 2,x" becomes "1,2".
            string menuIds = IdList(postMenu.MenuIds);
            if (menuIds != "")
            {
                // Rows are inserted by selecting from T_BD_MENU, so ids with no menu row are
                // dropped, and each existing menu is linked once even when its id is listed twice.
                sql.AppendFormat("insert into {0}(PostId,MenuId,CreaterId,CreateDate) select @PostId,Id,@CreaterId,now() from T_BD_MENU where Id in ({1});", table, menuIds);
            }
            // The delete and the insert run as one batch. The count returned by ExecuteSQL is
            // ignored, and true is returned whenever no exception is thrown.
            SqlHelper.ExecuteSQL(sql.ToString(), P("@PostId", postMenu.PostId), P("@CreaterId", postMenu.CreaterId));
            return true;
        }
        #endregion

        #region 货架
        /// <summary>
        /// 批量添加货架：库区代码-序号（三位），序号从 StartNo 到 EndNo
        /// </summary>
        public static bool BatchAddShelf(BatchShelfModel batchShelfModel)
        {
            // Requires an area code, StartNo of at least 1 and EndNo not below StartNo. Otherwise
            // the method throws before any SQL runs.
            if (string.IsNullOrWhiteSpace(batchShelfModel.AreaCode) || batchShelfModel.StartNo <= 0 || batchShelfModel.EndNo < batchShelfModel.StartNo)
            {
                throw new Exception("请填写库区代码及起止序号");
            }
            List<string> locations = new List<string>();
            for (int no = batchShelfModel.StartNo; no <= batchShelfModel.EndNo; no++)
            {
                // For example, AreaCode " A ", StartNo 8 and EndNo 10 give A-008, A-009 and A-010.
                // The "000" format pads only to three digits, so 1000 gives A-1000.
                locations.Add(batchShelfModel.AreaCode.Trim() + "-" + no.ToString("000"));
            }
            return InsertShelves(batchShelfModel, locations);
        }

        /// <summary>
        /// 单个添加货架
        /// </summary>
        public static bool AddShelf(BatchShelfModel batchShelfModel)
        {
            if (string.IsNullOrWhiteSpace(batchShelfModel.Location))
            {
                throw new Exception("请填写位置号");
            }
            // A single location is trimmed and stored as given. AreaCode may be blank, in which
            // case InsertShelves stores NULL.
            return InsertShelves(batchShelfModel, new List<string> { batchShelfModel.Location.Trim() });
        }

        /// <summary>
        /// Inserts the locations as one batch, but only when none of them already exist. A single
        /// duplicate aborts the whole batch.
        /// </summary>
        private static bool InsertShelves(BatchShelfModel batchShelfModel, List<string> locations)
        {
            string inList = string.Join(",", locations.Select(l => "'" + l.Replace("'", "''") + "'"));
            // One query checks every location by quoting each one and joining them into an IN
            // list.
            DataTable exists = SqlHelper.Query("select Location from T_BD_SHELF where Location in (" + inList + ")").Tables[0];
            if (exists.Rows.Count > 0)
            {
                // The message lists every location that already exists, and no row is inserted.
                throw new Exception("位置号重复：" + string.Join(",", exists.Rows.Cast<DataRow>().Select(r => r["Location"])));
            }
            StringBuilder sql = new StringBuilder();
            foreach (string location in locations)
            {
                // One INSERT per location shares the @AreaCode, @Remarks and @CreaterId parameters
                // across the batch.
                sql.AppendFormat("insert into T_BD_SHELF(AreaCode,Location,Remarks,CreaterId,CreateDate) values(@AreaCode,'{0}',@Remarks,@CreaterId,now());", location.Replace("'", "''"));
            }
            // A blank AreaCode is stored as NULL. Other values are trimmed, matching the prefix
            // BatchAddShelf built from the same field.
            string areaCode = string.IsNullOrWhiteSpace(batchShelfModel.AreaCode) ? null : batchShelfModel.AreaCode.Trim();
            return SqlHelper.ExecuteSQL(sql.ToString(), P("@AreaCode", areaCode), P("@Remarks", batchShelfModel.Remarks), P("@CreaterId", batchShelfModel.CreaterId)) > 0;
        }

        /// <summary>
        /// 查询货架
        /// </summary>
        public static List<V_ShelfModel> QueryShelf(V_ShelfModel v_ShelfModel)
        {
            // The left join keeps shelves whose creator has no staff row; CreaterName is then
            // null.
            StringBuilder sql = new StringBuilder("select s.Id,s.AreaCode,s.Location,s.Remarks,c.FNAME CreaterName,s.CreateDate from T_BD_SHELF s left join T_BD_STAFF c on c.FID=s.CreaterId where 1=1");
            if (!string.IsNullOrWhiteSpace(v_ShelfModel.AreaCode)) sql.AppendFormat(" and s.AreaCode='{0}'", v_ShelfModel.AreaCode.Replace("'", "''"));
            if (!string.IsNullOrWhiteSpace(v_ShelfModel.Location)) sql.AppendFormat(" and s.Location like '%{0}%'", v_ShelfModel.Location.Replace("'", "''"));
            sql.Append(" order by s.AreaCode,s.Location");
            return Transformation.DataTableToList<V_ShelfModel>(SqlHelper.Query(sql.ToString()).Tables[0]);
        }

        /// <summary>
        /// 批量删除货架
        /// </summary>
        public static bool DeleteShelf(BatchShelfDelete batchShelfDelete)
        {
            // Ids go through IdList. When none can be parsed, the method throws instead of
            // returning false.
            string ids = IdList(batchShelfDelete.Ids);
            if (ids == "")
            {
                throw new Exception("请选择要删除的货架");
            }
            return SqlHelper.ExecuteSQL(string.Format("delete from T_BD_SHELF where Id in ({0})", ids)) > 0;
        }

        /// <summary>
        /// 修改货架
        /// </summary>
        public static bool ModifyShelf(ShelfModel shelfModel)
        {
            // The duplicate check skips the row being modified. A null Id is sent as 0, so the
            // check then looks at every row with this Location.
            if (SqlHelper.Query("select 1 from T_BD_SHELF where Location=@Location and Id<>@Id", P("@Location", shelfModel.Location), P("@Id", shelfModel.Id ?? 0)).Tables[0].Rows.Count > 0)
            {
                throw new Exception("位置号重复：" + shelfModel.Location);
            }
            return SqlHelper.ExecuteSQL("update T_BD_SHELF set AreaCode=@AreaCode,Location=@Location,Remarks=@Remarks,ModifierId=@ModifierId,ModifyDate=now() where Id=@Id",
                P("@AreaCode", shelfModel.AreaCode), P("@Location", shelfModel.Location), P("@Remarks", shelfModel.Remarks), P("@ModifierId", shelfModel.ModifierId), P("@Id", shelfModel.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 货架中的库区代码（去重）
        /// </summary>
        public static List<string> QueryAreaCodeInShelf(BaseModel baseModel)
        {
            // Null area codes are excluded, and each code appears once.
            StringBuilder sql = new StringBuilder("select distinct AreaCode from T_BD_SHELF where AreaCode is not null");
            if (!string.IsNullOrWhiteSpace(baseModel.Keywords)) sql.AppendFormat(" and AreaCode like '%{0}%'", baseModel.Keywords.Replace("'", "''"));
            sql.Append(" order by AreaCode");
            // Returns bare strings rather than models, in AreaCode order.
            return SqlHelper.Query(sql.ToString()).Tables[0].Rows.Cast<DataRow>().Select(r => r["AreaCode"].ToString()).ToList();
        }
        #endregion

        #region 公司信息
        /// <summary>
        /// 新增公司信息（公司名称不可重复）
        /// </summary>
        public static bool AddCompany(UserSession userSession, CompanyInfoModel companyInfoModel)
        {
            // Only names are compared, and only on insert; ModifyCompany can set a name another
            // company already uses.
            if (SqlHelper.Query("select 1 from T_BD_COMPANY where FNAME=@Name", P("@Name", companyInfoModel.Name)).Tables[0].Rows.Count > 0)
            {
                throw new Exception("公司名称已存在");
            }
            return SqlHelper.ExecuteSQL("insert into T_BD_COMPANY(FNAME,FSHORTNAME,FCOMPANYENNAME,FCOMPANYTYPE,FADDRESS,FPHONE,FCREATERID,FCREATEDATE) values(@Name,@ShortName,@CompanyEnName,@CompanyType,@Address,@Phone,@CreaterId,now())",
                P("@Name", companyInfoModel.Name), P("@ShortName", companyInfoModel.ShortName), P("@CompanyEnName", companyInfoModel.CompanyEnName), P("@CompanyType", companyInfoModel.CompanyType),
                P("@Address", companyInfoModel.Address), P("@Phone", companyInfoModel.Phone), P("@CreaterId", companyInfoModel.CreaterId)) > 0;
        }

        /// <summary>
        /// 修改公司信息
        /// </summary>
        public static bool ModifyCompany(UserSession userSession, CompanyInfoModel companyInfoModel)
        {
            return SqlHelper.ExecuteSQL("update T_BD_COMPANY set FNAME=@Name,FSHORTNAME=@ShortName,FCOMPANYENNAME=@CompanyEnName,FCOMPANYTYPE=@CompanyType,FADDRESS=@Address,FPHONE=@Phone,FMODIFIERID=@ModifierId,FMODIFYDATE=now() where FID=@Id",
                P("@Name", companyInfoModel.Name), P("@ShortName", companyInfoModel.ShortName), P("@CompanyEnName", companyInfoModel.CompanyEnName), P("@CompanyType", companyInfoModel.CompanyType),
                P("@Address", companyInfoModel.Address), P("@Phone", companyInfoModel.Phone), P("@ModifierId", companyInfoModel.ModifierId), P("@Id", companyInfoModel.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 新增或修改公司资料
        /// </summary>
        public static bool CreateOrUpdateCompanyExtend(CompanyExtendModel data)
        {
            if (!(data.CompanyId > 0))
            {
                throw new Exception("请选择公司");
            }
            // Upsert keyed on CompanyId. ON CONFLICT(CompanyId) needs a unique constraint or index
            // on that column, and an existing row has Logo, Introduction, Website and ModifyDate
            // overwritten.
            return SqlHelper.ExecuteSQL("insert into T_BD_COMPANYEXTEND(CompanyId,Logo,Introduction,Website,ModifyDate) values(@CompanyId,@Logo,@Introduction,@Website,now())"
                + " on conflict(CompanyId) do update set Logo=excluded.Logo,Introduction=excluded.Introduction,Website=excluded.Website,ModifyDate=now()",
                P("@CompanyId", data.CompanyId), P("@Logo", data.Logo), P("@Introduction", data.Introduction), P("@Website", data.Website)) > 0;
        }

        /// <summary>
        /// 查询公司资料
        /// </summary>
        public static V_CompanyExtendModel QueryCompanyExtend(V_CompanyExtendModel data)
        {
            string sql = "select e.CompanyId,c.FNAME CompanyName,e.Logo,e.Introduction,e.Website,e.ModifyDate from T_BD_COMPANYEXTEND e join T_BD_COMPANY c on c.FID=e.CompanyId where e.CompanyId=@CompanyId";
            // The inner join needs a matching company row. Returns null when there is no extend
            // row or no company row.
            return Transformation.DataTableToList<V_CompanyExtendModel>(SqlHelper.Query(sql, P("@CompanyId", data.CompanyId ?? 0)).Tables[0]).FirstOrDefault();
        }

        /// <summary>
        /// 查询公司信息；传登录信息时只查其所属公司
        /// </summary>
        public static List<V_CompanyInfoModel> QueryCompany(V_CompanyInfoModel v_CompanyInfoModel, UserSession userSession = null)
        {
            StringBuilder sql = new StringBuilder("select FID,FNAME,FSHORTNAME,FCOMPANYENNAME,FCOMPANYTYPE,FADDRESS,FPHONE,FFORBIDSTATUS,FCREATEDATE from T_BD_COMPANY where 1=1");
            // Without a session there is no company limit. With one, rows are limited by their own
            // FID.
            if (userSession != null) sql.Append(CompanyCondition("FID", userSession));
            if (v_CompanyInfoModel.Id > 0) sql.AppendFormat(" and FID={0}", v_CompanyInfoModel.Id);
            if (!string.IsNullOrWhiteSpace(v_CompanyInfoModel.CompanyType)) sql.AppendFormat(" and FCOMPANYTYPE='{0}'", v_CompanyInfoModel.CompanyType.Replace("'", "''"));
            if (!string.IsNullOrWhiteSpace(v_CompanyInfoModel.Name)) sql.AppendFormat(" and FNAME like '%{0}%'", v_CompanyInfoModel.Name.Replace("'", "''"));
            // Because HasValue is tested, ForbidStatus 0 still filters.
            if (v_CompanyInfoModel.ForbidStatus.HasValue) sql.AppendFormat(" and FFORBIDSTATUS={0}", v_CompanyInfoModel.ForbidStatus);
            sql.Append(" order by FID");
            return Transformation.DataTableToList<V_CompanyInfoModel>(SqlHelper.Query(sql.ToString()).Tables[0]);
        }

        /// <summary>
        /// 禁用/反禁用公司
        /// </summary>
        public static bool ForbiddenCompany(UserSession userSession, ForbiddenModel forbiddenModel)
        {
            return Forbidden("T_BD_COMPANY", "FID", userSession, forbiddenModel);
        }

        /// <summary>
        /// 登录用户所属的公司（未禁用）
        /// </summary>
        public static List<V_CompanyDropDownInfoModel> QueryCompanyByLoginUser(UserSession userSession)
        {
            // CompanyCondition also admits rows with a null FID.
            string sql = "select FID,FNAME,FSHORTNAME from T_BD_COMPANY where FFORBIDSTATUS=0" + CompanyCondition("FID", userSession) + " order by FID";
            return Transformation.DataTableToList<V_CompanyDropDownInfoModel>(SqlHelper.Query(sql).Tables[0]);
        }

        /// <summary>
        /// 登录用户可用的目的港/国家（未禁用）
        /// </summary>
        public static List<SupportInfoDropDownModel> QueryCountryByLoginUser(UserSession userSession)
        {
            StringBuilder sql = new StringBuilder("select Id,Number,Name,EName from V_BD_SupportInfo where SupporInfoTypeNumber='ZCGJ' and ForbidStatus=0");
            // The session's country ids are reduced to numbers. No restriction applies when none
            // parse or when the raw list contains "-1".
            string countries = IdList(userSession.AllCountry);
            if (countries != "" && !(userSession.AllCountry ?? "").Split(',').Contains("-1"))
            {
                sql.AppendFormat(" and Id in ({0})", countries);
            }
            // Rows are ordered by the support-info Seq, then by Id.
            sql.Append(" order by Seq,Id");
            return Transformation.DataTableToList<SupportInfoDropDownModel>(SqlHelper.Query(sql.ToString()).Tables[0]);
        }
        #endregion

        #region 库区容量分配
        /// <summary>
        /// RemainCapacity is computed in SQL as Capacity minus UsedCapacity, so it is never stored.
        /// </summary>
        private const string CapacityFields = "Id,AreaCode,CustomerId,Capacity,UsedCapacity,Capacity-UsedCapacity RemainCapacity,ModifyDate";

        /// <summary>
        /// 查询库区容量分配
        /// </summary>
        public static List<V_WarehouseCapacityModel> QueryWarehouseCapacity(WarehouseCapacityModel warehouseCapacityModel, UserSession userSession)
        {
            // userSession is not used, and all allocations are readable here without a company
            // limit.
            StringBuilder sql = new StringBuilder("select " + CapacityFields + " from T_BD_WAREHOUSECAPACITY where 1=1");
            if (warehouseCapacityModel.Id > 0) sql.AppendFormat(" and Id={0}", warehouseCapacityModel.Id);
            if (!string.IsNullOrWhiteSpace(warehouseCapacityModel.AreaCode)) sql.AppendFormat(" and AreaCode='{0}'", warehouseCapacityModel.AreaCode.Replace("'", "''"));
            // CustomerId is compared as a string, exactly.
            if (!string.IsNullOrWhiteSpace(warehouseCapacityModel.CustomerId)) sql.AppendFormat(" and CustomerId='{0}'", warehouseCapacityModel.CustomerId.Replace("'", "''"));
            sql.Append(" order by AreaCode,Id");
            return Transformation.DataTableToList<V_WarehouseCapacityModel>(SqlHelper.Query(sql.ToString()).Tables[0]);
        }

        /// <summary>
        /// 新增库区容量（已用量按库区现有唛头数计）
        /// </summary>
        public static bool AddWarehouseCapacity(UserSession userSession, WarehouseCapacityModel warehouseCapacityModel)
        {
            // UsedCapacity starts as the number of T_BD_MARKAREA rows in the same area at insert
            // time. @AreaCode is used twice, and a null Capacity is stored as 0.
            return SqlHelper.ExecuteSQL("insert into T_BD_WAREHOUSECAPACITY(AreaCode,CustomerId,Capacity,UsedCapacity,CreaterId,CreateDate) values(@AreaCode,@CustomerId,@Capacity,(select count(1) from T_BD_MARKAREA where AreaCode=@AreaCode),@CreaterId,now())",
                P("@AreaCode", warehouseCapacityModel.AreaCode), P("@CustomerId", warehouseCapacityModel.CustomerId), P("@Capacity", warehouseCapacityModel.Capacity ?? 0), P("@CreaterId", warehouseCapacityModel.CreaterId)) > 0;
        }

        /// <summary>
        /// 修改库区容量
        /// </summary>
        public static bool ModifyWarehouseCapacity(UserSession userSession, WarehouseCapacityModel warehouseCapacityModel)
        {
            // UsedCapacity is not recalculated here. After an AreaCode change it keeps the old
            // area's count until RefreshWarehouseCapacity runs.
            return SqlHelper.ExecuteSQL("update T_BD_WAREHOUSECAPACITY set AreaCode=@AreaCode,CustomerId=@CustomerId,Capacity=@Capacity,ModifierID=@ModifierID,ModifyDate=now() where Id=@Id",
                P("@AreaCode", warehouseCapacityModel.AreaCode), P("@CustomerId", warehouseCapacityModel.CustomerId), P("@Capacity", warehouseCapacityModel.Capacity ?? 0),
                P("@ModifierID", warehouseCapacityModel.ModifierID), P("@Id", warehouseCapacityModel.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 删除库区容量
        /// </summary>
        public static bool DeleteWarehouseCapacity(WarehouseCapacityModel warehouseCapacityModel)
        {
            return SqlHelper.ExecuteSQL("delete from T_BD_WAREHOUSECAPACITY where Id=@Id", P("@Id", warehouseCapacityModel.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 按库区现有唛头数刷新已用容量，返回刷新后的容量
        /// </summary>
        public static List<V_WarehouseCapacityModel> RefreshWarehouseCapacity(WarehouseCapacityModel warehouseCapacityModel, UserSession userSession)
        {
            // A correlated subquery recounts the mark rows for each allocation row. A blank
            // AreaCode refreshes every row.
            StringBuilder sql = new StringBuilder("update T_BD_WAREHOUSECAPACITY c set UsedCapacity=(select count(1) from T_BD_MARKAREA m where m.AreaCode=c.AreaCode) where 1=1");
            if (!string.IsNullOrWhiteSpace(warehouseCapacityModel.AreaCode)) sql.AppendFormat(" and c.AreaCode='{0}'", warehouseCapacityModel.AreaCode.Replace("'", "''"));
            SqlHelper.ExecuteSQL(sql.ToString());
            // The result is filtered by the model's Id, AreaCode and CustomerId. It can therefore
            // be narrower than the set of rows just refreshed.
            return QueryWarehouseCapacity(warehouseCapacityModel, userSession);
        }

        /// <summary>
        /// 推荐库区：有剩余容量的，该客户的库区在前，其次未分配客户的，剩余多的在前
        /// </summary>
        public static List<V_WarehouseCapacityModel> QueryRecommendWarehouseCapacity(string customerId)
        {
            // Full rows are excluded. For customer C1, rows "C1 with 5 left", "unassigned with 20
            // left" and "C1 with 10 left" come back as C1(10), C1(5), unassigned(20). A null
            // customerId becomes '', so only unassigned rows match.
            string sql = "select " + CapacityFields + " from T_BD_WAREHOUSECAPACITY where Capacity>UsedCapacity and (CustomerId=@CustomerId or coalesce(CustomerId,'')='')"
                + " order by case when CustomerId=@CustomerId then 0 else 1 end,Capacity-UsedCapacity desc,Id";
            return Transformation.DataTableToList<V_WarehouseCapacityModel>(SqlHelper.Query(sql, P("@CustomerId", customerId ?? "")).Tables[0]);
        }

        /// <summary>
        /// 查询唛头的分派状态：所在库区及库区容量
        /// </summary>
        public static DataTable QueryAllocation(string keywords)
        {
            string sql = "select m.Id,m.ShippingMark,m.AreaCode,c.Capacity,c.UsedCapacity,m.CreateDate from T_BD_MARKAREA m left join T_BD_WAREHOUSECAPACITY c on c.AreaCode=m.AreaCode"
                + " where m.ShippingMark like @Keywords order by m.ShippingMark,m.Id";
            // Keywords are wrapped in %, and % or _ typed by the user still act as wildcards. A
            // null keyword gives '%%', which matches every non-null ShippingMark.
            return SqlHelper.Query(sql, P("@Keywords", "%" + (keywords ?? "") + "%")).Tables[0];
        }
        #endregion

        #region 阿里云
        /// <summary>
        /// 向 STS 服务申请 OSS 临时凭证（appSettings AliyunSts:BaseAddress、AliyunSts:RoleArn）
        /// </summary>
        public static JToken GetAliyunToken()
        {
            // A trailing slash is removed from the base address and RoleArn is URI-escaped. The
            // session name is fixed, and the credential lasts 3600 seconds.
            string url = string.Format("{0}/sts/AssumeRole?RoleArn={1}&RoleSessionName={2}&DurationSeconds=3600",
                (ConfigHelper.GetConfigValue("AliyunSts:BaseAddress") ?? "").TrimEnd('/'),
                Uri.EscapeDataString(ConfigHelper.GetConfigValue("AliyunSts:RoleArn") ?? ""), "MIROVIA");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // Timeout is in milliseconds: 30 seconds.
            request.Timeout = 30000;
            // GetResponse throws a WebException for a non-success HTTP status, so only success
            // bodies reach the parsing below.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                JObject result = JObject.Parse(reader.ReadToEnd());
                // When the reply has no Credentials, the exception carries the reply's Message, or
                // fixed text when Message is absent.
                if (result["Credentials"] == null)
                {
                    throw new Exception(result.Value<string>("Message") ?? "STS 未返回凭证");
                }
                return result["Credentials"];
            }
        }
        #endregion

        #region 公共
        /// <summary>
        /// 禁用/反禁用：ForbidStatus 写入 Ids 所列的行
        /// </summary>
        internal static bool Forbidden(string table, string key, UserSession userSession, ForbiddenModel forbiddenModel)
        {
            // When no id can be parsed, the method returns false without running SQL.
            string ids = IdList(forbiddenModel.Ids);
            if (ids == "")
            {
                return false;
            }
            // The key name and the parsed ids fill the WHERE clause. The three written column
            // names come from CommonDALHelper.Column for that key. ModifierId is taken from the
            // session, not from forbiddenModel.
            return SqlHelper.ExecuteSQL(string.Format("update {0} set {3}=@ForbidStatus,{4}=@ModifierId,{5}=now() where {1} in ({2})", table, key, ids,
                CommonDALHelper.Column(key, "ForbidStatus"), CommonDALHelper.Column(key, "ModifierId"), CommonDALHelper.Column(key, "ModifyDate")),
                P("@ForbidStatus", forbiddenModel.ForbidStatus), P("@ModifierId", userSession.UserId)) > 0;
        }

        /// <summary>
        /// 逗号分隔的 Id 中的数字部分，逗号连接
        /// </summary>
        internal static string IdList(string ids)
        {
            // Each comma-separated part is trimmed of spaces and single quotes, then parsed as a
            // long. Unparsable parts are dropped, while order and duplicates are kept. For
            // example, "'12', 7,abc,,3" gives "12,7,3". Null input gives an empty string.
            List<long> list = new List<long>();
            foreach (string id in (ids ?? "").Split(','))
            {
                long value;
                if (long.TryParse(id.Trim().Trim('\''), out value))
                {
                    list.Add(value);
                }
            }
            return string.Join(",", list);
        }

        /// <summary>
        /// 限登录用户所属公司的条件（AllCompany 为 -1 或空时不限）
        /// </summary>
        private static string CompanyCondition(string column, UserSession userSession)
        {
            // A null session gives no ids and therefore no restriction.
            string companies = IdList(userSession == null ? "" : userSession.AllCompany);
            // An empty list or one containing -1 adds no condition, so every company is visible.
            if (companies == "" || companies.Split(',').Contains("-1"))
            {
                return "";
            }
            // For example, AllCompany "2,5" with FCOMPANYID gives " and (FCOMPANYID is null or
            // FCOMPANYID in (2,5))".
            return string.Format(" and ({0} is null or {0} in ({1}))", column, companies);
        }

        /// <summary>
        /// Wraps a value in a SqlParameter. Null is replaced with DBNull.Value, so the column
        /// receives SQL NULL.
        /// </summary>
        internal static SqlParameter P(string name, object value)
        {
            return new SqlParameter(name, value ?? DBNull.Value);
        }
        #endregion

        /// <summary>
        /// 上架的货架号所在库区（货架号不存在时为空）
        /// </summary>
        public static List<string> QueryAreaCodeIBatchExpress(OnShelfModel onShelfModel)
        {
            // Location is matched exactly, and a null ShelfNO is sent as ''. The result is empty
            // when no shelf matches and can hold several codes when a location is stored under
            // more than one area.
            DataTable dt = SqlHelper.Query("select distinct AreaCode from T_BD_SHELF where Location=@Location", new SqlParameter("@Location", onShelfModel.ShelfNO ?? "")).Tables[0];
            return dt.Rows.Cast<DataRow>().Select(r => r["AreaCode"].ToString()).ToList();
        }

        /// <summary>
        /// 邮编所属的州：已有州名时原样返回，否则取邮编落在其邮编段内的州，找不到为空
        /// </summary>
        public static string PostCodeArea(string postcode, string state, List<MIROVIA.Services.LY.Model.API.PostcodeStateModel> postcodeStates)
        {
            // A given state is returned unchanged and is not checked against the postcode.
            if (!string.IsNullOrWhiteSpace(state))
            {
                return state;
            }
            long code;
            // A postcode that is not a whole number, such as "AB12", gives an empty string.
            if (!long.TryParse((postcode ?? "").Trim(), out code))
            {
                return "";
            }
            // Takes the first range in list order whose inclusive start and end bounds contain the
            // code, so earlier entries win when ranges overlap. For example, code 2000 with ranges
            // 1000–1999 and 2000–2599 matches the second.
            MIROVIA.Services.LY.Model.API.PostcodeStateModel found = postcodeStates.FirstOrDefault(p => code >= p.PostcodeStart.ToLong() && code <= p.PostcodeEnd.ToLong());
            return found == null ? "" : found.StateName;
        }
    }
}
