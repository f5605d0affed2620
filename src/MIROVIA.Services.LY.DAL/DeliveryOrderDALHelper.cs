/*
 * Reads and changes delivery orders, delivery lines, waybill tracks and problem waybills, and
 * writes Excel exports of delivery orders. Most order state changes go through UpdateOrders. It
 * runs one statement that updates the matching T_SAL_DELIVERYORDER rows, writes one operation-log
 * row for each changed order, and returns the changed numbers. Callers put their required starting
 * status into the where fragment, so orders in any other state are skipped. An empty result is
 * treated as failure. SplitNumbers and NumberList turn comma- or newline-separated numbers into
 * SQL "in" lists, and Ids does the same for Id lists. In the code shown, orders move from '待入仓' to
 * '已入仓', then '已排线', then '派送中', then '已签收'; self-pickup orders move from '已入仓' to '已取货'.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using MIROVIA.Services.LY.DAL.JYWMS;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 派送订单、路线、问题件
    /// </summary>
    public static class DeliveryOrderDALHelper
    {
        /// <summary>
        /// Every join is a left join, so an order with no line, driver, customer or waybill still
        /// appears, with those names null. The text ends without a where clause because callers
        /// append the " where 1=1 ..." string that OrderWhere builds.
        /// </summary>
        private const string OrderSelect = @"select d.*,l.Number LineNumber,s.FNAME DriverName,c.FNAME CustomerName,w.FNUMBER WayBillNumber,w.FSTATUS WayBillStatus
 from T_SAL_DELIVERYORDER d left join T_SAL_DELIVERYLINE l on l.Id=d.LineId left join T_BD_STAFF s on s.FID=l.DriverId
 left join T_BD_CUSTOMER c on c.FID=d.CustomerId left join T_SAL_WAYBILL w on w.FID=d.WayBillId";

        /// <summary>
        /// Split on ',' to get column names, so the list must contain no spaces. CopyDeliveryOrder
        /// removes the text "Number," from it, so Number must stay in the list followed by a comma.
        /// </summary>
        private const string OrderColumns = "Number,InsideNO,WayBillId,CustomerId,SalerId,Consignee,Tel,Address,Marks,Qty,Weight,Volume,Remarks,PickUpSite";

        #region 通用
        /// <summary>
        /// 逗号（或换行）分隔的单号转 in 列表，没有时为 ''
        /// </summary>
        private static string NumberList(string numbers)
        {
            // Example: "A1, A2\nA1" becomes 'A1','A2'. Single quotes inside a number are doubled,
            // so O'K becomes 'O''K'. Empty input gives '', so "in ('')" matches nothing and never
            // becomes the invalid "in ()".
            List<string> list = SplitNumbers(numbers);
            return list.Count == 0 ? "''" : string.Join(",", list.Select(n => "'" + n.Replace("'", "''") + "'"));
        }

        /// <summary>
        /// Splits on the ASCII comma, the full-width comma and both line-break characters, trims
        /// each piece, drops blanks and removes duplicates while keeping first-seen order. Null
        /// input gives an empty list. Example: "A1，A2\r\n A1" gives ["A1","A2"].
        /// </summary>
        private static List<string> SplitNumbers(string numbers)
        {
            return (numbers ?? "").Split(new[] { ',', '，', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()).Where(n => n != "").Distinct().ToList();
        }

        /// <summary>
        /// Wraps the single comma-separated string in an array for CommonDALHelper.IdList. The
        /// result is placed straight inside "in (...)".
        /// </summary>
        private static string Ids(string ids)
        {
            return CommonDALHelper.IdList(new[] { ids });
        }

        /// <summary>
        /// 修改满足条件的派送订单并逐单写操作日志，返回改到的派送单号
        /// </summary>
        private static List<string> UpdateOrders(UserSession userSession, string where, string set, string operateType, params SqlParameter[] parameters)
        {
            // The caller's parameters are copied into a new list, so adding @LogUserId and
            // @OperateType does not touch the array that was passed in.
            List<SqlParameter> list = parameters.ToList();
            list.Add(new SqlParameter("@LogUserId", userSession.UserId));
            list.Add(new SqlParameter("@OperateType", operateType ?? ""));
            // CTE u updates the rows and returns the Id and Number of each changed row. CTE g
            // inserts one log row per returned row, with contents "operateType：Number". The outer
            // select returns the numbers sorted. The where fragment must use the alias d and may
            // refer to the caller's parameters. ModifierId and ModifyDate are appended after the
            // caller's set text, so that text must not end with a comma.
            string sql = string.Format(@"with u as (update T_SAL_DELIVERYORDER d set {0},ModifierId=@LogUserId,ModifyDate=now() where {1} returning d.Id,d.Number),
 g as (insert into T_BD_OPERATIONLOG(UserId,BillId,TableName,OperateDate,OperateType,Contents) select @LogUserId,Id,'{2}',now(),@OperateType,@OperateType||'：'||Number from u)
 select Number from u order by Number", set, where, DBTableName.Deliver);
            // Each returned row carries one changed order number. A row that the where matched but
            // the update did not change is absent, so Count is the number of orders that actually
            // changed.
            return SqlHelper.Query(sql, list.ToArray()).Tables[0].Rows.Cast<DataRow>().Select(r => r[0].ToString()).ToList();
        }

        /// <summary>
        /// A null session is logged as UserId 0. OperateDate is the local server time, stored as
        /// "yyyy-MM-dd HH:mm:ss" text.
        /// </summary>
        private static void WriteLog(UserSession userSession, long? billId, string tableName, string operateType, string contents)
        {
            CommonDALHelper.WriteOperateLog(new OperationLogModel
            {
                UserId = userSession == null ? 0 : userSession.UserId,
                BillId = billId,
                TableName = tableName,
                OperateDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                OperateType = operateType,
                Contents = contents
            });
        }

        /// <summary>
        /// 保存派送订单图片（地址逗号分隔）
        /// </summary>
        private static void AddPhotos(string where, string photoType, string urls, params SqlParameter[] parameters)
        {
            // URLs are split with the same rules as numbers, so blanks and duplicates are dropped
            // and no URLs means no inserts. Each URL runs an insert-select over the orders matched
            // by where, so a where that matches 3 orders with 2 URLs adds 6 photo rows.
            foreach (string url in SplitNumbers(urls))
            {
                // A fresh list is built on each pass, so @PhotoType and @Url appear once per
                // statement, with this pass's URL.
                List<SqlParameter> list = parameters.ToList();
                list.Add(new SqlParameter("@PhotoType", photoType));
                list.Add(new SqlParameter("@Url", url));
                SqlHelper.ExecuteSQL("insert into T_SAL_DELIVERYORDER_P(DeliveryOrderId,PhotoType,Url) select Id,@PhotoType,@Url from T_SAL_DELIVERYORDER where " + where, list.ToArray());
            }
        }

        private static List<DeliveryOrderPhotoModel> QueryPhotos(string where, params SqlParameter[] parameters)
        {
            // The join exposes the order Number on each photo. The where may refer to p or d, and
            // ordering by p.Id returns photos in the order they were inserted.
            return CommonDALHelper.QueryList<DeliveryOrderPhotoModel>("select p.*,d.Number from T_SAL_DELIVERYORDER_P p join T_SAL_DELIVERYORDER d on d.Id=p.DeliveryOrderId where " + where + " order by p.Id", parameters.ToList());
        }

        /// <summary>
        /// 查询条件：Id、单号、柜号、状态、业务员、路线、客户、自提点、关键字、创建日期
        /// </summary>
        private static string OrderWhere(DeliveryOrderModel model, List<SqlParameter> parameters)
        {
            // Starting with " where 1=1" lets every filter append " and ..." the same way. The
            // leading space is needed because the text is appended directly after a table name or
            // alias.
            StringBuilder where = new StringBuilder(" where 1=1");
            CommonDALHelper.AddFilter(where, parameters, "d.Id", model.Id);
            CommonDALHelper.AddFilter(where, parameters, "d.Number", model.Number, "like");
            CommonDALHelper.AddFilter(where, parameters, "d.InsideNO", model.InsideNO);
            CommonDALHelper.AddFilter(where, parameters, "d.Status", model.Status);
            CommonDALHelper.AddFilter(where, parameters, "d.SalerId", model.SalerId);
            CommonDALHelper.AddFilter(where, parameters, "d.LineId", model.LineId);
            CommonDALHelper.AddFilter(where, parameters, "d.CustomerId", model.CustomerId);
            CommonDALHelper.AddFilter(where, parameters, "d.PickUpSite", model.PickUpSite);
            // The keyword is matched against the number, consignee and marks joined with spaces.
            // isnull keeps a null consignee or null marks from making the whole string null, which
            // would drop the row.
            CommonDALHelper.AddFilter(where, parameters, "d.Number||' '||isnull(d.Consignee,'')||' '||isnull(d.Marks,'')", model.Keywords, "like");
            if (!string.IsNullOrWhiteSpace(model.BegDate))
            {
                // Convert.ToDateTime throws on text it cannot parse, so a malformed BegDate or
                // EndDate fails the whole query.
                CommonDALHelper.AddFilter(where, parameters, "d.CreateDate", Convert.ToDateTime(model.BegDate), ">=");
            }
            if (!string.IsNullOrWhiteSpace(model.EndDate))
            {
                // Adding one day and using "<" makes the end date inclusive. An EndDate of day N
                // keeps every CreateDate before the start of day N+1, including times late on day
                // N.
                CommonDALHelper.AddFilter(where, parameters, "d.CreateDate", Convert.ToDateTime(model.EndDate).AddDays(1), "<");
            }
            // Only a V_DeliveryOrderModel carries DeliveryIds, so a plain DeliveryOrderModel never
            // gets the Id list filter.
            V_DeliveryOrderModel view = model as V_DeliveryOrderModel;
            if (view != null && !string.IsNullOrWhiteSpace(view.DeliveryIds))
            {
                where.AppendFormat(" and d.Id in ({0})", Ids(view.DeliveryIds));
            }
            return where.ToString();
        }

        /// <summary>
        /// 写入导出目录（ExportFilePath），返回文件地址；没有数据时报错
        /// </summary>
        private static string WriteExcel(string prefix, string title, string sql, params SqlParameter[] parameters)
        {
            // Throwing when the query returns no rows means no empty file is written.
            DataTable dt = SqlHelper.Query(sql, parameters).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("没有可导出的派送订单");
            }
            // The file name is the prefix, a timestamp to the millisecond and the first 6 hex
            // characters of a new Guid, so two exports in the same millisecond still get different
            // names. The returned value is this configured path, not the disk path.
            string url = ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath) + "/" + prefix + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".xlsx";
            string localPath = fileoperate.LocalPath(url);
            // The target folder is created before writing. Directory.CreateDirectory does nothing
            // when the folder already exists.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(localPath));
            ExcelHeper.ExportAccountStatement(localPath, title, dt, new List<string>());
            return url;
        }
        #endregion

        #region 派送订单
        /// <summary>
        /// 新增派送订单：单号必填且不能重复，运单图片一并保存
        /// </summary>
        public static bool AddDeliveryOrder(DeliveryOrderModel model, UserSession userSession)
        {
            // The trimmed number is written back to the model, so the duplicate check and the
            // insert both use the trimmed value.
            model.Number = (model.Number ?? "").Trim();
            if (model.Number == "")
            {
                throw new Exception("派送单号不能为空");
            }
            if (SqlHelper.Query("select 1 from T_SAL_DELIVERYORDER where Number=@Number", new SqlParameter("@Number", model.Number)).Tables[0].Rows.Count > 0)
            {
                throw new Exception("派送单号已存在：" + model.Number);
            }
            // Inserts the OrderColumns values plus CreaterId, taking CreaterId from the model as
            // given rather than from the session.
            long id = CommonDALHelper.Insert("T_SAL_DELIVERYORDER", "Id", model, (OrderColumns + ",CreaterId").Split(','));
            // Photos from ImgUrl are stored with type '运单' against the new Id.
            AddPhotos("Id=@Id", "运单", model.ImgUrl, new SqlParameter("@Id", id));
            WriteLog(userSession, id, DBTableName.Deliver, "新增", "新增派送订单：" + model.Number);
            return id > 0;
        }

        /// <summary>
        /// 修改派送订单
        /// </summary>
        public static bool ModifyDeliveryOrder(DeliveryOrderModel model, UserSession userSession)
        {
            // Modifier and modify time come from the session and the clock. Number is in
            // OrderColumns, so it is rewritten along with the other columns.
            model.ModifierId = userSession.UserId;
            model.ModifyDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            if (!CommonDALHelper.Update("T_SAL_DELIVERYORDER", "Id", model.Id, model, (OrderColumns + ",ModifierId,ModifyDate").Split(',')))
            {
                return false;
            }
            // Existing photos are kept, so each modify that carries ImgUrl adds more '运单' rows
            // rather than replacing them.
            AddPhotos("Id=@Id", "运单", model.ImgUrl, new SqlParameter("@Id", model.Id));
            WriteLog(userSession, model.Id, DBTableName.Deliver, "修改", "修改派送订单：" + model.Number);
            return true;
        }

        /// <summary>
        /// 删除派送订单（连同图片）
        /// </summary>
        public static bool DeleteDeliveryOrder(DeliveryOrderModel model, UserSession userSession)
        {
            // Both deletes run in one batch. Tables[0] holds the Number returned by the first
            // delete, so a missing or null Id (sent as 0) returns false. The photo delete runs
            // whatever the first delete found.
            DataTable dt = SqlHelper.Query("delete from T_SAL_DELIVERYORDER where Id=@Id returning Number; delete from T_SAL_DELIVERYORDER_P where DeliveryOrderId=@Id;", new SqlParameter("@Id", model.Id ?? 0)).Tables[0];
            if (dt.Rows.Count == 0)
            {
                return false;
            }
            // The number is taken from the delete's returned row because the order row no longer
            // exists.
            WriteLog(userSession, model.Id, DBTableName.Deliver, "删除", "删除派送订单：" + dt.Rows[0][0]);
            return true;
        }

        /// <summary>
        /// 复制派送订单：新单号为所给单号，未给时为原单号-序号
        /// </summary>
        public static bool CopyDeliveryOrder(DeliveryOrderModel model, UserSession userSession)
        {
            // Copies counts every order whose Number starts with the source number and a hyphen.
            // Example: source A100 with A100-1 and A100-2 existing gives the default new number
            // A100-3.
            DataTable source = SqlHelper.Query("select Number,(select count(1) from T_SAL_DELIVERYORDER c where c.Number like d.Number||'-%') Copies from T_SAL_DELIVERYORDER d where Id=@Id", new SqlParameter("@Id", model.Id ?? 0)).Tables[0];
            if (source.Rows.Count == 0)
            {
                throw new Exception("派送订单不存在");
            }
            string number = string.IsNullOrWhiteSpace(model.Number) ? source.Rows[0]["Number"] + "-" + (Convert.ToInt32(source.Rows[0]["Copies"]) + 1) : model.Number.Trim();
            // The default number can still be taken, for example when an earlier copy was deleted
            // and the count dropped. In that case this check throws rather than creating a
            // duplicate.
            if (SqlHelper.Query("select 1 from T_SAL_DELIVERYORDER where Number=@Number", new SqlParameter("@Number", number)).Tables[0].Rows.Count > 0)
            {
                throw new Exception("派送单号已存在：" + number);
            }
            // The copied columns exclude Number, which gets the new value. Status, LineId and
            // photos are not among the copied columns, and the creator is the session user.
            string columns = OrderColumns.Replace("Number,", "");
            DataTable dt = SqlHelper.Query(string.Format("insert into T_SAL_DELIVERYORDER(Number,{0},CreaterId) select @Number,{0},@UserId from T_SAL_DELIVERYORDER where Id=@Id returning Id", columns),
                new SqlParameter("@Number", number), new SqlParameter("@UserId", userSession.UserId), new SqlParameter("@Id", model.Id)).Tables[0];
            // The Id returned by the insert-select is read directly from the first row, which is
            // present only while the source order still exists.
            WriteLog(userSession, Convert.ToInt64(dt.Rows[0][0]), DBTableName.Deliver, "复制", string.Format("复制派送订单：{0}", number));
            return true;
        }

        /// <summary>
        /// 下一个总单号：ENT + 日期 + 当天序号（3 位）
        /// </summary>
        public static string GetENTTotalNumber()
        {
            // Counts lines whose Number starts with today's prefix and adds one, padded to at
            // least 3 digits. Example: 4 matching lines give the suffix "005". D3 sets a minimum
            // width only, so the 1000th line gets a 4-digit suffix.
            string prefix = "ENT" + DateTime.Now.ToString("yyyyMMdd");
            object count = SqlHelper.Query("select count(1) from T_SAL_DELIVERYLINE where Number like @Prefix", new SqlParameter("@Prefix", prefix + "%")).Tables[0].Rows[0][0];
            return prefix + (Convert.ToInt32(count) + 1).ToString("D3");
        }

        /// <summary>
        /// 查询派送订单（紧急程度高的在前）
        /// </summary>
        public static List<V_DeliveryOrderModel> QueryDeliveryOrder(DeliveryOrderModel model, UserSession userSession)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // Higher UrgentLevel comes first, then newer Ids.
            return CommonDALHelper.QueryList<V_DeliveryOrderModel>(OrderSelect + OrderWhere(model, parameters) + " order by d.UrgentLevel desc,d.Id desc", parameters);
        }

        /// <summary>
        /// 查询关联了运单的派送订单
        /// </summary>
        public static List<V_DeliveryOrderModel> QueryDeliveryWayBillOrder(DeliveryOrderModel model, UserSession userSession)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // Appending " and w.FID is not null" works because OrderWhere always returns a where
            // clause. The condition drops orders whose waybill join found nothing.
            return CommonDALHelper.QueryList<V_DeliveryOrderModel>(OrderSelect + OrderWhere(model, parameters) + " and w.FID is not null order by d.Id desc", parameters);
        }

        /// <summary>
        /// 派送订单详情（含图片），没有时为 null
        /// </summary>
        public static V_DeliveryOrderModel QueryDeliveryOrderDetailById(string id)
        {
            long key;
            // When id cannot be parsed, TryParse leaves key at 0, so the query looks for Id 0.
            // Photos of every type are attached, not only '运单'.
            long.TryParse(id, out key);
            V_DeliveryOrderModel order = CommonDALHelper.QueryList<V_DeliveryOrderModel>(OrderSelect + " where d.Id=@Id", new List<SqlParameter> { new SqlParameter("@Id", key) }).FirstOrDefault();
            if (order != null)
            {
                order.Photos = QueryPhotos("p.DeliveryOrderId=@Id", new SqlParameter("@Id", key));
            }
            return order;
        }

        /// <summary>
        /// 各状态的派送订单数
        /// </summary>
        public static object QueryDeliveryOrderStatus(DeliveryOrderModel model, UserSession userSession)
        {
            // Status is cleared on the caller's model so the counts cover every status. Otherwise
            // the status filter would leave a single group.
            model.Status = null;
            List<SqlParameter> parameters = new List<SqlParameter>();
            return SqlHelper.Query("select d.Status,count(1) Num from T_SAL_DELIVERYORDER d" + OrderWhere(model, parameters) + " group by d.Status order by d.Status", parameters.ToArray()).Tables[0];
        }

        /// <summary>
        /// 派送订单的运单图片
        /// </summary>
        public static object QueryDeliveryOrderImgById(DeliveryOrderModel model, UserSession userSession)
        {
            // A null Id is sent as 0 and matches no order.
            return QueryPhotos("p.DeliveryOrderId=@Id and p.PhotoType='运单'", new SqlParameter("@Id", model.Id ?? 0));
        }

        /// <summary>
        /// 按派送单号（逗号分隔）查签收图片
        /// </summary>
        public static List<DeliveryOrderPhotoModel> QuerySignForPhotoByDeliveryOrderNumber(DeliveryOrderModel model)
        {
            // Example: "D1,D2" returns the '签收' photos of both orders, each photo carrying its
            // order's Number from the join.
            return QueryPhotos(string.Format("d.Number in ({0}) and p.PhotoType='签收'", NumberList(model.Number)));
        }
        #endregion

        #region 状态
        /// <summary>
        /// 设置是否显示地址
        /// </summary>
        public static bool SaveDeliveryOrderIsShowAddress(UserSession userSession, BatchDeliveryOrder model)
        {
            // A null IsShowAddress is stored as 0, which blanks the address column in the exports
            // through ShownAddress. The result is true when at least one order changed.
            return UpdateOrders(userSession, string.Format("d.Id in ({0})", Ids(model.Ids)), "IsShowAddress=@Value", model.OperationType ?? "设置显示地址",
                new SqlParameter("@Value", model.IsShowAddress ?? 0)).Count > 0;
        }

        /// <summary>
        /// 开始派送：已入仓、已排线的订单转派送中
        /// </summary>
        public static bool DeliveryOrderDelivery(UserSession userSession, BatchDeliveryOrder model)
        {
            // Orders in other statuses in the Id list are skipped without error. The exception is
            // thrown only when none of the listed orders could move.
            if (UpdateOrders(userSession, string.Format("d.Id in ({0}) and d.Status in ('已入仓','已排线')", Ids(model.Ids)), "Status='派送中'", "开始派送").Count == 0)
            {
                throw new Exception("没有可派送的订单（须已入仓或已排线）");
            }
            return true;
        }

        /// <summary>
        /// 设置紧急程度
        /// </summary>
        public static bool DeliveryOrderUrgentLevel(UserSession userSession, BatchDeliveryOrder model)
        {
            // A null level is stored as 0. The order queries and exports sort by UrgentLevel
            // descending.
            return UpdateOrders(userSession, string.Format("d.Id in ({0})", Ids(model.Ids)), "UrgentLevel=@Value", "修改紧急程度", new SqlParameter("@Value", model.UrgentLevel ?? 0)).Count > 0;
        }

        private static bool SignFor(UserSession userSession, BatchDeliveryOrder model, string where)
        {
            // Orders already '已签收' are excluded, so signing twice fails the second time. The
            // signer name falls back to the session user's name and then to an empty string.
            List<string> numbers = UpdateOrders(userSession, where + " and d.Status<>'已签收'", "Status='已签收',SignForName=@Name,SignForDate=now()", "签收",
                new SqlParameter("@Name", (object)model.SignForName ?? userSession.UserName ?? ""));
            if (numbers.Count == 0)
            {
                throw new Exception("派送订单不存在或已签收");
            }
            // Photos are attached by the numbers that were just signed, not by the caller's where.
            // Every such order receives every '签收' URL.
            AddPhotos(string.Format("Number in ({0})", NumberList(string.Join(",", numbers))), "签收", model.ImgUrl);
            return true;
        }

        /// <summary>
        /// 按派送单号签收
        /// </summary>
        public static bool DeliveryOrderSignFor(UserSession userSession, BatchDeliveryOrder model)
        {
            // NumberList quotes the trimmed number. A blank number gives '', which matches no
            // order and leads to the "not found or already signed" exception.
            return SignFor(userSession, model, string.Format("d.Number={0}", NumberList(model.Number)));
        }

        /// <summary>
        /// 按多个派送单号（逗号分隔）签收
        /// </summary>
        public static bool DeliveryOrderSignForBatchNumber(UserSession userSession, BatchDeliveryOrder model)
        {
            return SignFor(userSession, model, string.Format("d.Number in ({0})", NumberList(model.Number)));
        }

        /// <summary>
        /// 按Id批量签收
        /// </summary>
        public static bool BatchDeliveryOrderSignFor(UserSession userSession, BatchDeliveryOrder model)
        {
            return SignFor(userSession, model, string.Format("d.Id in ({0})", Ids(model.Ids)));
        }
        #endregion

        #region 入仓、自提、取货
        /// <summary>
        /// 自提点扫码入库：待入仓的转已入仓，返回该单被扫的次数
        /// </summary>
        public static int ScanStorage(DeliveryOrderModel model, UserSession userSession)
        {
            string number = (model.Number ?? "").Trim();
            // One statement increments ScanCount (a null count counts as 0) and moves only '待入仓'
            // orders to '已入仓'. It keeps the first WarehousingDate and marks the order as
            // self-pickup. PickUpSite changes only when a site is given.
            DataTable dt = SqlHelper.Query(@"update T_SAL_DELIVERYORDER set ScanCount=isnull(ScanCount,0)+1,Status=case when Status='待入仓' then '已入仓' else Status end,
 WarehousingDate=isnull(WarehousingDate,now()),IsSelfPickup=1,PickUpSite=isnull(@Site,PickUpSite) where Number=@Number returning Id,ScanCount",
                new SqlParameter("@Site", (object)model.PickUpSite ?? DBNull.Value), new SqlParameter("@Number", number)).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("派送单号不存在：" + number);
            }
            WriteLog(userSession, Convert.ToInt64(dt.Rows[0]["Id"]), DBTableName.Deliver, "自提点扫码入库", "自提点扫码入库：" + number);
            // Returns the count after this scan. Example: the third scan of the same number
            // returns 3, and each scan writes its own log row.
            return Convert.ToInt32(dt.Rows[0]["ScanCount"]);
        }

        /// <summary>
        /// 按柜号入仓：柜内待入仓的订单转已入仓，返回入仓的单号
        /// </summary>
        public static string DeliveryOrderWarehousing(UserSession userSession, InsideNOCollectionModel model)
        {
            // A null collection gives the in list '', which matches nothing, so Warehousing
            // throws.
            return Warehousing(userSession, string.Format("d.InsideNO in ({0})", NumberList(string.Join(",", model.InsideNOCollection ?? new List<string>()))));
        }

        /// <summary>
        /// 东马入仓：按派送订单Id，未给Id时按柜号
        /// </summary>
        public static string DeliveryOrderWarehousing_DM(UserSession userSession, InsideNOCollectionModel model)
        {
            // Without Ids the call falls back to the container-number path above.
            if (model.IdCollection == null || model.IdCollection.Count == 0)
            {
                return DeliveryOrderWarehousing(userSession, model);
            }
            return Warehousing(userSession, string.Format("d.Id in ({0})", CommonDALHelper.IdList(model.IdCollection)));
        }

        private static string Warehousing(UserSession userSession, string where)
        {
            // Only '待入仓' orders move, so a container that was already warehoused throws. The
            // changed numbers come back sorted and joined with commas.
            List<string> numbers = UpdateOrders(userSession, where + " and d.Status='待入仓'", "Status='已入仓',WarehousingDate=now()", "入仓");
            if (numbers.Count == 0)
            {
                throw new Exception("没有待入仓的派送订单");
            }
            return string.Join(",", numbers);
        }

        /// <summary>
        /// 设置自提点
        /// </summary>
        public static bool SavePickUpSite(UserSession userSession, V_DeliveryOrderModel model)
        {
            // Setting a site also marks the orders as self-pickup, which the pickup methods
            // require.
            if (string.IsNullOrWhiteSpace(model.PickUpSite))
            {
                throw new Exception("请选择自提点");
            }
            return UpdateOrders(userSession, string.Format("d.Id in ({0})", Ids(model.DeliveryIds)), "PickUpSite=@Site,IsSelfPickup=1", model.OperationType ?? "设置自提点",
                new SqlParameter("@Site", model.PickUpSite)).Count > 0;
        }

        /// <summary>
        /// 设置（取消）自提
        /// </summary>
        public static bool SaveDeliveryOrderSelfPickup(UserSession userSession, BatchDeliveryOrder model)
        {
            // A null value is stored as 1, so leaving IsSelfPickup unset turns self-pickup on.
            return UpdateOrders(userSession, string.Format("d.Id in ({0})", Ids(model.Ids)), "IsSelfPickup=@Value", model.OperationType ?? "设置自提",
                new SqlParameter("@Value", model.IsSelfPickup ?? 1)).Count > 0;
        }

        private static List<string> PickUp(UserSession userSession, string where, string pickupName, string operateType)
        {
            // Only self-pickup orders in '已入仓' move to '已取货'. The picker name falls back to the
            // session user's name and then to an empty string.
            return UpdateOrders(userSession, where + " and d.IsSelfPickup=1 and d.Status='已入仓'", "Status='已取货',PickupName=@PickupName,PickupDate=now()", operateType,
                new SqlParameter("@PickupName", (object)pickupName ?? userSession.UserName ?? ""));
        }

        /// <summary>
        /// 客户取货：自提且已入仓的订单转已取货
        /// </summary>
        public static bool SaveDeliveryOrderCustomerPickup(UserSession userSession, CustomerPickUpModel model)
        {
            if (PickUp(userSession, string.Format("d.Id in ({0})", Ids(model.Ids)), model.PickupName, model.OperationType ?? "客户取货").Count == 0)
            {
                throw new Exception("没有可取货的订单（须自提且已入仓）");
            }
            return true;
        }

        /// <summary>
        /// 按单号批量客户取货：有单号不可取货时报错，一单也不取
        /// </summary>
        public static bool BatchSaveDeliveryOrderCustomerPickup(UserSession userSession, CustomerPickUpModel model)
        {
            // Every requested number must be ready before any order is changed.
            List<string> numbers = SplitNumbers(model.Number);
            if (numbers.Count == 0)
            {
                throw new Exception("请输入单号");
            }
            List<string> ready = SqlHelper.Query(string.Format("select Number from T_SAL_DELIVERYORDER where Number in ({0}) and IsSelfPickup=1 and Status='已入仓'", NumberList(model.Number)))
                .Tables[0].Rows.Cast<DataRow>().Select(r => r[0].ToString()).ToList();
            // Except compares the trimmed, distinct requested numbers with the ready ones.
            // Example: for A,B,C with C not ready, the exception lists C and neither A nor B is
            // picked up.
            List<string> missing = numbers.Except(ready).ToList();
            if (missing.Count > 0)
            {
                throw new Exception("以下单号不存在或不可取货：" + string.Join(",", missing));
            }
            // PickUp applies the same self-pickup and status conditions again when it makes the
            // update.
            return PickUp(userSession, string.Format("d.Number in ({0})", NumberList(model.Number)), model.PickupName, "批量客户取货").Count > 0;
        }

        /// <summary>
        /// PDA 客户取货：按派送单号或运单号，唛头须一致
        /// </summary>
        public static bool SaveDeliveryOrderCustomerPickupByPDA(UserSession userSession, CustomerPickUpModel model)
        {
            string number = (model.Number ?? "").Trim();
            // The exception messages here are fixed codes, not sentences, which lets the device
            // side tell the cases apart.
            if (number == "") throw new Exception("WAYBILL_REQUIRED");
            if (string.IsNullOrWhiteSpace(model.Marks)) throw new Exception("MARKS_REQUIRED");
            // The input may be either a delivery order number or a waybill number. When several
            // orders match, the one with the smallest Id is used.
            DataTable dt = SqlHelper.Query("select d.Id,d.Marks,d.Status from T_SAL_DELIVERYORDER d left join T_SAL_WAYBILL w on w.FID=d.WayBillId where d.Number=@Number or w.FNUMBER=@Number order by d.Id limit 1",
                new SqlParameter("@Number", number)).Tables[0];
            if (dt.Rows.Count == 0) throw new Exception("WAYBILL_NOT_FOUND");
            // Marks are compared trimmed and case-insensitively. A null Marks value in the
            // database reads as an empty string and so never matches the required marks.
            if (!string.Equals(dt.Rows[0]["Marks"].ToString().Trim(), model.Marks.Trim(), StringComparison.OrdinalIgnoreCase)) throw new Exception("MARKS_MISMATCH");
            // If the order is not self-pickup or not '已入仓', nothing changes. The message then
            // reports the status read before the update attempt.
            if (PickUp(userSession, "d.Id=" + Convert.ToInt64(dt.Rows[0]["Id"]), model.PickupName, "PDA客户取货").Count == 0)
            {
                throw new Exception(string.Format("该单状态为{0}，不能取货", dt.Rows[0]["Status"]));
            }
            return true;
        }
        #endregion

        #region 路线
        /// <summary>
        /// 新增（无Id时）或修改路线
        /// </summary>
        public static bool ModifyDeliveryLine(DeliveryLineModel model, UserSession userSession)
        {
            // A null or 0 Id means a new line. A blank number is generated by GetENTTotalNumber,
            // and the new Id is written back to the model so that DeliveryArrangeLine can arrange
            // orders onto it.
            if ((model.Id ?? 0) == 0)
            {
                model.Number = string.IsNullOrWhiteSpace(model.Number) ? GetENTTotalNumber() : model.Number.Trim();
                model.CreaterId = userSession.UserId;
                model.Id = CommonDALHelper.Insert("T_SAL_DELIVERYLINE", "Id", model, "Number", "Name", "OrderType", "Remarks", "CreaterId");
                WriteLog(userSession, model.Id, DBTableName.Line, "新增", "新增路线：" + model.Number);
                return true;
            }
            model.ModifierId = userSession.UserId;
            model.ModifyDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            if (!CommonDALHelper.Update("T_SAL_DELIVERYLINE", "Id", model.Id, model, "Number", "Name", "OrderType", "Remarks", "ModifierId", "ModifyDate"))
            {
                return false;
            }
            WriteLog(userSession, model.Id, DBTableName.Line, "修改", "修改路线：" + model.Number);
            return true;
        }

        /// <summary>
        /// 删除路线，路线内未签收的订单退回已入仓
        /// </summary>
        public static bool DeleteDeliveryLine(DeliveryLineModel model, UserSession userSession)
        {
            // Orders are detached before the line is deleted. Orders in '已排线' or '派送中' go back to
            // '已入仓', and other statuses such as '已签收' are kept. If no line has this Id, the method
            // returns false after this step.
            UpdateOrders(userSession, "d.LineId=@LineId", "LineId=null,Status=case when Status in ('已排线','派送中') then '已入仓' else Status end", "删除路线", new SqlParameter("@LineId", model.Id ?? 0));
            DataTable dt = SqlHelper.Query("delete from T_SAL_DELIVERYLINE where Id=@Id returning Number", new SqlParameter("@Id", model.Id ?? 0)).Tables[0];
            if (dt.Rows.Count == 0)
            {
                return false;
            }
            WriteLog(userSession, model.Id, DBTableName.Line, "删除", "删除路线：" + dt.Rows[0][0]);
            return true;
        }

        private static string LineWhere(V_DeliveryLineModel model, List<SqlParameter> parameters)
        {
            StringBuilder where = new StringBuilder(" where 1=1");
            CommonDALHelper.AddFilter(where, parameters, "l.Id", model.Id);
            CommonDALHelper.AddFilter(where, parameters, "l.Number", model.Number, "like");
            CommonDALHelper.AddFilter(where, parameters, "l.DriverId", model.DriverId);
            CommonDALHelper.AddFilter(where, parameters, "l.Status", model.Status);
            CommonDALHelper.AddFilter(where, parameters, "l.OrderType", model.OrderType);
            if (model.SalerId != null)
            {
                where.AppendFormat(" and exists(select 1 from T_SAL_DELIVERYORDER o where o.LineId=l.Id and o.SalerId={0})", model.SalerId);
            }
            return where.ToString();
        }

        /// <summary>
        /// OrderCount counts every order on the line, whatever its status. The driver join is a
        /// left join, so lines with no driver still appear.
        /// </summary>
        private const string LineSelect = "select l.*,s.FNAME DriverName,(select count(1) from T_SAL_DELIVERYORDER o where o.LineId=l.Id) OrderCount from T_SAL_DELIVERYLINE l left join T_BD_STAFF s on s.FID=l.DriverId";

        /// <summary>
        /// 查询路线（司机只看自己的）
        /// </summary>
        public static List<V_DeliveryLineModel> QueryDeliveryLine(V_DeliveryLineModel model, UserSession userSession)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            return CommonDALHelper.QueryList<V_DeliveryLineModel>(LineSelect + LineWhere(model, parameters) + " order by l.Id desc", parameters);
        }

        /// <summary>
        /// 路线详情及其订单，没有时为 null
        /// </summary>
        public static V_DeliveryLineModel QueryDeliveryLineDetailById(V_DeliveryLineModel model, string orderType)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // A new filter is built from only the Id, SalerId and the orderType argument, which
            // replaces the model's OrderType. A null Id becomes 0 and matches no line, so the
            // method returns null.
            V_DeliveryLineModel line = CommonDALHelper.QueryList<V_DeliveryLineModel>(LineSelect + LineWhere(new V_DeliveryLineModel { Id = model.Id ?? 0, SalerId = model.SalerId, OrderType = orderType }, parameters), parameters).FirstOrDefault();
            if (line != null)
            {
                // Orders are fetched with only LineId set, so all orders on the line are returned,
                // most urgent first.
                line.Orders = QueryDeliveryOrder(new DeliveryOrderModel { LineId = line.Id }, null);
            }
            return line;
        }

        /// <summary>
        /// 安排路线：无路线Id时按单号（或总单号）新建路线；已入仓且未排线的订单排入
        /// </summary>
        public static bool DeliveryArrangeLine(UserSession userSession, V_DeliveryLineModel model)
        {
            // ModifyDeliveryLine writes the new Id back to model.Id, which ArrangeOrders then
            // looks up.
            if ((model.Id ?? 0) == 0)
            {
                ModifyDeliveryLine(model, userSession);
            }
            return ArrangeOrders(userSession, model, "安排路线");
        }

        /// <summary>
        /// 补充路线：往已有路线补入订单，司机已取货的路线补入即为派送中
        /// </summary>
        public static bool DeliverySupplementLine(UserSession userSession, V_DeliveryLineModel model)
        {
            return ArrangeOrders(userSession, model, "补充路线");
        }

        private static bool ArrangeOrders(UserSession userSession, V_DeliveryLineModel model, string operateType)
        {
            DataTable line = SqlHelper.Query("select Status from T_SAL_DELIVERYLINE where Id=@Id", new SqlParameter("@Id", model.Id ?? 0)).Tables[0];
            if (line.Rows.Count == 0)
            {
                throw new Exception("路线不存在");
            }
            // If the driver has already collected the line's goods ('已取货'), added orders go
            // straight to '派送中'. Otherwise they become '已排线'.
            string status = line.Rows[0][0].ToString() == "已取货" ? "派送中" : "已排线";
            // Only '已入仓' orders with no line are taken, so orders already on any line are skipped.
            // The method throws only when none qualify.
            if (UpdateOrders(userSession, string.Format("d.Id in ({0}) and d.Status='已入仓' and d.LineId is null", Ids(model.DeliveryIds)), "LineId=@LineId,Status=@Status", operateType,
                new SqlParameter("@LineId", model.Id), new SqlParameter("@Status", status)).Count == 0)
            {
                throw new Exception("没有可安排的订单（须已入仓且未排线）");
            }
            return true;
        }

        /// <summary>
        /// 从路线移出订单，未签收的退回已入仓
        /// </summary>
        public static bool DeleteDeliveryLineOrder(UserSession userSession, V_DeliveryLineModel model)
        {
            // The LineId condition keeps orders that belong to other lines out of the change.
            // Signed orders are detached but keep their status.
            if (UpdateOrders(userSession, string.Format("d.LineId=@LineId and d.Id in ({0})", Ids(model.DeliveryIds)), "LineId=null,Status=case when Status in ('已排线','派送中') then '已入仓' else Status end", "路线删除运单",
                new SqlParameter("@LineId", model.Id ?? 0)).Count == 0)
            {
                throw new Exception("路线中没有这些订单");
            }
            return true;
        }

        private static bool UpdateLine(UserSession userSession, long? id, string set, string where, string operateType, string error, params SqlParameter[] parameters)
        {
            List<SqlParameter> list = parameters.ToList();
            list.Add(new SqlParameter("@Id", id ?? 0));
            list.Add(new SqlParameter("@UserId", userSession.UserId));
            // The caller's where adds a status condition on top of the Id. When no row matches,
            // the caller's error text is thrown and nothing is logged.
            DataTable dt = SqlHelper.Query(string.Format("update T_SAL_DELIVERYLINE set {0},ModifierId=@UserId,ModifyDate=now() where Id=@Id and {1} returning Number", set, where), list.ToArray()).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception(error);
            }
            WriteLog(userSession, id, DBTableName.Line, operateType, operateType + "：" + dt.Rows[0][0]);
            return true;
        }

        /// <summary>
        /// 路线安排司机（待安排、已安排的路线）
        /// </summary>
        public static bool LineArrangeDriver(UserSession userSession, V_DeliveryLineModel model)
        {
            if ((model.DriverId ?? 0) == 0)
            {
                throw new Exception("请选择司机");
            }
            // A driver can be assigned to a line in '待安排', or reassigned while it is '已安排', but
            // not once it is '已取货'.
            return UpdateLine(userSession, model.Id, "DriverId=@DriverId,Status='已安排'", "Status in ('待安排','已安排')", "路线安排司机", "路线不存在或司机已取货",
                new SqlParameter("@DriverId", model.DriverId));
        }

        /// <summary>
        /// 路线取消安排司机
        /// </summary>
        public static bool LineCancelArrangeDriver(UserSession userSession, V_DeliveryLineModel model)
        {
            // Only a '已安排' line can lose its driver, and it returns to '待安排'.
            return UpdateLine(userSession, model.Id, "DriverId=null,Status='待安排'", "Status='已安排'", "路线取消安排司机", "路线未安排司机或司机已取货");
        }

        /// <summary>
        /// 司机确认取货：路线转已取货，其订单转派送中；司机只能确认自己的路线
        /// </summary>
        public static bool DriverConfirmPickUp(UserSession userSession, V_DeliveryLineModel model)
        {
            // Users whose PostName is "司机" can confirm only lines assigned to their own UserId.
            // Other users can confirm any '已安排' line.
            string where = "Status='已安排'" + (userSession.PostName == "司机" ? " and DriverId=" + userSession.UserId : "");
            // UpdateLine throws when the line does not match, so orders move only after the line
            // itself has changed.
            UpdateLine(userSession, model.Id, "Status='已取货',PickUpDate=now()", where, "司机确认取货", "路线未安排给该司机或已取货");
            // '已排线' orders on the line move to '派送中'. Orders added later go straight to '派送中'
            // through ArrangeOrders.
            UpdateOrders(userSession, "d.LineId=@LineId and d.Status='已排线'", "Status='派送中'", "司机确认取货", new SqlParameter("@LineId", model.Id));
            return true;
        }
        #endregion

        #region 导入
        /// <summary>
        /// 导入派送订单：Data 每行一单（单号 Number、收货人 Consignees、电话 Tel、地址 Address、唛头 Marks、件数 QTY、重量 Weight、体积 Volume、备注 Remarks），柜号为 Number；
        /// linkWayBill 时按单号关联运单（客户、收货信息取自运单）；有单号为空或已存在时报错，一行也不导入
        /// </summary>
        private static bool ImportOrders(ChannelNo channelNo, bool linkWayBill)
        {
            List<WayBillModel> rows = channelNo.Data ?? new List<WayBillModel>();
            if (rows.Count == 0)
            {
                throw new Exception("没有可导入的数据");
            }
            StringBuilder sql = new StringBuilder();
            // The container number for every imported row comes from channelNo.Number and is
            // stored as InsideNO.
            List<SqlParameter> parameters = new List<SqlParameter> { new SqlParameter("@CreaterId", (object)channelNo.CreaterId ?? DBNull.Value), new SqlParameter("@InsideNO", (object)channelNo.Number ?? DBNull.Value) };
            List<string> numbers = rows.Select(r => (r.Number ?? "").Trim()).ToList();
            // Numbers are trimmed before the blank and duplicate checks. These checks and the
            // existence check all run before any SQL is built, so a bad row stops the whole
            // import.
            if (numbers.Any(n => n == "") || numbers.Distinct().Count() < numbers.Count)
            {
                throw new Exception("单号不能为空或重复");
            }
            DataTable exists = SqlHelper.Query(string.Format("select Number from T_SAL_DELIVERYORDER where Number in ({0})", NumberList(string.Join(",", numbers)))).Tables[0];
            if (exists.Rows.Count > 0)
            {
                throw new Exception("派送单号已存在：" + string.Join(",", exists.Rows.Cast<DataRow>().Select(r => r[0])));
            }
            for (int i = 0; i < rows.Count; i++)
            {
                WayBillModel r = rows[i];
                // Each row's parameters get their own prefix, such as @R0_ or @R1_, so all rows
                // fit in one batch without name clashes.
                string p = "@R" + i + "_";
                // With linkWayBill, selecting from "(select 1)" left-joined to the waybill inserts
                // the row even when no waybill has that number. WayBillId, CustomerId and SalerId
                // are then null. Imported values take precedence, and waybill values fill only the
                // nulls; Remarks always comes from the import.
                sql.AppendFormat(linkWayBill
                    ? @"insert into T_SAL_DELIVERYORDER(Number,InsideNO,WayBillId,CustomerId,SalerId,Consignee,Tel,Address,Marks,Qty,Weight,Volume,Remarks,CreaterId)
 select {0}Number,@InsideNO,w.FID,w.FCUSTOMERID,w.FSALERID,isnull({0}Consignee,w.FCONSIGNEES),isnull({0}Tel,w.FTEL),isnull({0}Address,w.FADDRESS),isnull({0}Marks,w.FMARKS),isnull({0}Qty,w.FQTY),isnull({0}Weight,w.FWEIGHT),isnull({0}Volume,w.FVOLUME),{0}Remarks,@CreaterId
 from (select 1) x left join T_SAL_WAYBILL w on w.FNUMBER={0}Number;"
                    : "insert into T_SAL_DELIVERYORDER(Number,InsideNO,Consignee,Tel,Address,Marks,Qty,Weight,Volume,Remarks,CreaterId) values({0}Number,@InsideNO,{0}Consignee,{0}Tel,{0}Address,{0}Marks,{0}Qty,{0}Weight,{0}Volume,{0}Remarks,@CreaterId);", p);
                parameters.Add(new SqlParameter(p + "Number", numbers[i]));
                parameters.Add(new SqlParameter(p + "Consignee", (object)r.Consignees ?? DBNull.Value));
                parameters.Add(new SqlParameter(p + "Tel", (object)r.Tel ?? DBNull.Value));
                parameters.Add(new SqlParameter(p + "Address", (object)r.Address ?? DBNull.Value));
                parameters.Add(new SqlParameter(p + "Marks", (object)r.Marks ?? DBNull.Value));
                parameters.Add(new SqlParameter(p + "Qty", (object)r.QTY ?? DBNull.Value));
                parameters.Add(new SqlParameter(p + "Weight", (object)r.Weight ?? DBNull.Value));
                parameters.Add(new SqlParameter(p + "Volume", (object)r.Volume ?? DBNull.Value));
                parameters.Add(new SqlParameter(p + "Remarks", (object)r.Remarks ?? DBNull.Value));
            }
            // Every row's insert runs in one ExecuteSQL call. The result is true when it reports
            // more than zero.
            return SqlHelper.ExecuteSQL(sql.ToString(), parameters.ToArray()) > 0;
        }

        /// <summary>
        /// 导入派送订单（LWYXHE 格式）
        /// </summary>
        public static bool ImportDeliveryOrder_LWYXHE(ChannelNo channelNo, UserSession userSession)
        {
            return ImportOrders(channelNo, false);
        }

        /// <summary>
        /// 导入派送订单（GT 格式：按单号关联运单）
        /// </summary>
        public static bool ImportDeliveryOrder_GT(ChannelNo channelNo, UserSession userSession)
        {
            return ImportOrders(channelNo, true);
        }

        /// <summary>
        /// 按 Data 的单号逐行修改，有单号不存在时报错，一行也不改
        /// </summary>
        private static bool UpdateByNumber(ChannelNo channelNo, UserSession userSession, string set, string operateType, Func<WayBillModel, object> value)
        {
            // Rows with a blank number are dropped before the existence check, not reported as
            // errors.
            List<WayBillModel> rows = (channelNo.Data ?? new List<WayBillModel>()).Where(r => !string.IsNullOrWhiteSpace(r.Number)).ToList();
            if (rows.Count == 0)
            {
                throw new Exception("没有可导入的数据");
            }
            List<string> found = SqlHelper.Query(string.Format("select Number from T_SAL_DELIVERYORDER where Number in ({0})", NumberList(string.Join(",", rows.Select(r => r.Number)))))
                .Tables[0].Rows.Cast<DataRow>().Select(r => r[0].ToString()).ToList();
            // Numbers are trimmed before comparison. Any number not found stops the call before
            // any order is changed.
            List<string> missing = rows.Select(r => r.Number.Trim()).Except(found).ToList();
            if (missing.Count > 0)
            {
                throw new Exception("派送单号不存在：" + string.Join(",", missing));
            }
            foreach (WayBillModel row in rows)
            {
                // One UpdateOrders per row, so each row is logged separately. A number repeated in
                // Data is updated once per occurrence, and the last value wins. A null value is
                // sent as DBNull.
                UpdateOrders(userSession, "d.Number=@Number", set, operateType, new SqlParameter("@Number", row.Number.Trim()), new SqlParameter("@Value", value(row) ?? DBNull.Value));
            }
            return true;
        }

        /// <summary>
        /// 导入来货：Data 的单号入仓，件数 QTY 为实收件数
        /// </summary>
        public static bool ImportDeliveryOrder_Incoming(ChannelNo channelNo, UserSession userSession)
        {
            // Qty is replaced only when QTY is given. Only '待入仓' orders change status, and an
            // existing WarehousingDate is kept.
            return UpdateByNumber(channelNo, userSession, "Qty=isnull(@Value,Qty),Status=case when Status='待入仓' then '已入仓' else Status end,WarehousingDate=isnull(WarehousingDate,now())", "导入来货", r => r.QTY);
        }

        /// <summary>
        /// 导入备注：Data 的单号及备注 Remarks
        /// </summary>
        public static bool ImportDeliveryOrder_Remarks(ChannelNo channelNo, UserSession userSession)
        {
            // A row with no Remarks writes null and clears the stored remark.
            return UpdateByNumber(channelNo, userSession, "Remarks=@Value", "导入备注", r => r.Remarks);
        }

        /// <summary>
        /// 接收外部系统推送的一柜派送订单：已有单号的更新，其余新增
        /// </summary>
        public static bool BatchReceiveDeliveryOrder(BatchReceiveDeliveryOrder model)
        {
            if (string.IsNullOrWhiteSpace(model.ContainerNo) || model.Orders == null || model.Orders.Count == 0)
            {
                throw new Exception("柜号和派送订单不能为空");
            }
            foreach (DeliveryOrderModel order in model.Orders)
            {
                // Every order gets the container number as InsideNO before it is saved.
                order.InsideNO = model.ContainerNo;
                order.Number = (order.Number ?? "").Trim();
                if (order.Number == "")
                {
                    throw new Exception("派送单号不能为空");
                }
                DataTable dt = SqlHelper.Query("select Id from T_SAL_DELIVERYORDER where Number=@Number", new SqlParameter("@Number", order.Number)).Tables[0];
                if (dt.Rows.Count > 0)
                {
                    order.ModifyDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    // Existing orders update only the receiving and cargo columns. CustomerId,
                    // SalerId, status and line are left as they are, and no operation log is
                    // written.
                    CommonDALHelper.Update("T_SAL_DELIVERYORDER", "Id", Convert.ToInt64(dt.Rows[0][0]), order, "InsideNO", "Consignee", "Tel", "Address", "Marks", "Qty", "Weight", "Volume", "Remarks", "ModifyDate");
                }
                else
                {
                    // New orders are inserted with the OrderColumns values as received, and no
                    // CreaterId is set.
                    CommonDALHelper.Insert("T_SAL_DELIVERYORDER", "Id", order, OrderColumns.Split(','));
                }
            }
            return true;
        }
        #endregion

        #region 轨迹
        /// <summary>
        /// 按运单号（逗号分隔）添加轨迹；有运单号不存在时报错
        /// </summary>
        public static bool BatchAddWaybillTrackByNumber(UserSession userSession, BatchDeliveryOrder model)
        {
            List<string> numbers = SplitNumbers(model.Number);
            // The track Id is looked up in T_BD_SUPPORTINFO to get its Chinese and English names,
            // which are copied onto each track row.
            DataTable track = SqlHelper.Query("select FNAME,FENAME from T_BD_SUPPORTINFO where FID=@Id", new SqlParameter("@Id", model.TrackId ?? 0)).Tables[0];
            if (numbers.Count == 0 || track.Rows.Count == 0)
            {
                throw new Exception("请输入运单号和轨迹");
            }
            List<string> found = SqlHelper.Query(string.Format("select FNUMBER from T_SAL_WAYBILL where FNUMBER in ({0})", NumberList(model.Number))).Tables[0].Rows.Cast<DataRow>().Select(r => r[0].ToString()).ToList();
            // Every waybill number must exist before any track is added.
            List<string> missing = numbers.Except(found).ToList();
            if (missing.Count > 0)
            {
                throw new Exception("运单不存在：" + string.Join(",", missing));
            }
            // One track row is added per matching waybill.
            return SqlHelper.ExecuteSQL(string.Format(@"insert into T_SAL_WAYBILL_T(FWAYBILLID,FTRACKID,FTRACKNAME,FTRACKENNAME,FREMARKS,FCREATERID,FCREATEDATE)
 select FID,@TrackId,@Name,@EName,@Remarks,@UserId,now() from T_SAL_WAYBILL where FNUMBER in ({0})", NumberList(model.Number)),
                new SqlParameter("@TrackId", model.TrackId), new SqlParameter("@Name", track.Rows[0]["FNAME"]), new SqlParameter("@EName", track.Rows[0]["FENAME"]),
                new SqlParameter("@Remarks", (object)model.Remarks ?? DBNull.Value), new SqlParameter("@UserId", userSession.UserId)) > 0;
        }

        /// <summary>
        /// 按运单号（逗号分隔）删除轨迹，给了轨迹节点时只删该节点
        /// </summary>
        public static bool BatchDelWaybillTrackByNumber(UserSession userSession, BatchDeliveryOrder model)
        {
            // A null or 0 TrackId deletes every track of the listed waybills. Any other value
            // deletes only that node.
            int count = SqlHelper.ExecuteSQL(string.Format("delete from T_SAL_WAYBILL_T where FWAYBILLID in (select FID from T_SAL_WAYBILL where FNUMBER in ({0})) and (@TrackId=0 or FTRACKID=@TrackId)", NumberList(model.Number)),
                new SqlParameter("@TrackId", model.TrackId ?? 0));
            if (count == 0)
            {
                throw new Exception("没有可删除的轨迹");
            }
            return true;
        }
        #endregion

        #region 问题件
        /// <summary>
        /// 新增问题件：按单号关联派送订单
        /// </summary>
        public static bool AddProblemWaybill(ProblemWaybillModel model)
        {
            model.Number = (model.Number ?? "").Trim();
            if (model.Number == "")
            {
                throw new Exception("单号不能为空");
            }
            if (model.DeliveryOrderId == null)
            {
                // When no Id is given, the order is looked up by number. If none matches, the
                // problem waybill is still saved with no order Id.
                DataTable dt = SqlHelper.Query("select Id from T_SAL_DELIVERYORDER where Number=@Number", new SqlParameter("@Number", model.Number)).Tables[0];
                model.DeliveryOrderId = dt.Rows.Count == 0 ? (long?)null : Convert.ToInt64(dt.Rows[0][0]);
            }
            long id = CommonDALHelper.Insert("T_SAL_PROBLEMWAYBILL", "Id", model, "Number", "DeliveryOrderId", "ProblemType", "Contents", "CreaterId");
            // The log uses a session built from CreaterId, with null treated as 0.
            WriteLog(new UserSession { UserId = (int)(model.CreaterId ?? 0) }, id, DBTableName.Problem, "新增", "标记问题件：" + model.Number);
            return id > 0;
        }

        /// <summary>
        /// 处理问题件：状态（默认已处理）和处理结果
        /// </summary>
        public static bool ModifyProblemWaybill(ProblemWaybillModel model)
        {
            // A blank status defaults to '已处理'. ModifierId and ModifyDate are written from the
            // model as given.
            model.Status = string.IsNullOrWhiteSpace(model.Status) ? "已处理" : model.Status;
            if (!CommonDALHelper.Update("T_SAL_PROBLEMWAYBILL", "Id", model.Id, model, "Status", "Result", "ModifierId", "ModifyDate"))
            {
                return false;
            }
            WriteLog(new UserSession { UserId = (int)(model.ModifierId ?? 0) }, model.Id, DBTableName.Problem, "处理", model.Status + "：" + model.Result);
            return true;
        }

        /// <summary>
        /// 查询问题件
        /// </summary>
        public static List<ProblemWaybillModel> QueryProblemWaybill(UserSession userSession, ProblemWaybillModel model)
        {
            // The where starts empty because the query text already supplies "where 1=1".
            StringBuilder where = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter>();
            CommonDALHelper.AddFilter(where, parameters, "Id", model.Id);
            CommonDALHelper.AddFilter(where, parameters, "Number", model.Number, "like");
            CommonDALHelper.AddFilter(where, parameters, "Status", model.Status);
            CommonDALHelper.AddFilter(where, parameters, "ProblemType", model.ProblemType);
            CommonDALHelper.AddFilter(where, parameters, "DeliveryOrderId", model.DeliveryOrderId);
            return CommonDALHelper.QueryList<ProblemWaybillModel>("select * from T_SAL_PROBLEMWAYBILL where 1=1" + where + " order by Id desc", parameters);
        }

        /// <summary>
        /// 问题件详情，没有时为 null
        /// </summary>
        public static ProblemWaybillModel QueryProblemWaybillById(UserSession userSession, string id)
        {
            long key;
            // Unparseable text leaves key at 0.
            long.TryParse(id, out key);
            return QueryProblemWaybill(userSession, new ProblemWaybillModel { Id = key }).FirstOrDefault();
        }

        /// <summary>
        /// 删除问题件
        /// </summary>
        public static bool DeleteProblemWaybill(ProblemWaybillModel model, UserSession userSession)
        {
            DataTable dt = SqlHelper.Query("delete from T_SAL_PROBLEMWAYBILL where Id=@Id returning Number", new SqlParameter("@Id", model.Id ?? 0)).Tables[0];
            if (dt.Rows.Count == 0)
            {
                return false;
            }
            WriteLog(userSession, model.Id, DBTableName.Problem, "删除", "删除问题件：" + dt.Rows[0][0]);
            return true;
        }
        #endregion

        #region 导出
        /// <summary>
        /// The address is blanked only when IsShowAddress is exactly 0. A null value fails the
        /// comparison, so the address is shown.
        /// </summary>
        private const string ShownAddress = "case when d.IsShowAddress=0 then '' else d.Address end";

        /// <summary>
        /// 派送单汇总（按柜号、收货人）：柜子导出时按柜号，否则按订单Id
        /// </summary>
        public static string ExportSendListSummary(UserSession userSession, BatchDeliveryOrder model)
        {
            // The summary is by container numbers only for '柜子导派送单汇总'. Any other OperationType
            // uses the Id list.
            string where = model.OperationType == "柜子导派送单汇总" ? string.Format("d.InsideNO in ({0})", NumberList(model.InsideNO)) : string.Format("d.Id in ({0})", Ids(model.Ids));
            // min(IsShowAddress)=0 blanks a group's address if any order in it hides the address.
            // Example: three orders to one consignee, one with IsShowAddress 0, give one row with
            // no address and 票数 3.
            return WriteExcel("SendListSummary", "派送单汇总", string.Format(@"select d.InsideNO 柜号,d.Consignee 收货人,d.Tel 电话,case when min(d.IsShowAddress)=0 then '' else d.Address end 地址,
 count(1) 票数,sum(d.Qty) 件数,sum(d.Weight) 重量,sum(d.Volume) 体积 from T_SAL_DELIVERYORDER d where {0} group by d.InsideNO,d.Consignee,d.Tel,d.Address order by 1,2", where));
        }

        /// <summary>
        /// 派送单（查询条件同派送订单查询）
        /// </summary>
        public static string ExportSendList(UserSession userSession, V_DeliveryOrderModel model)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // The filters are the same as QueryDeliveryOrder. ShownAddress hides addresses per
            // order.
            return WriteExcel("SendList", "派送单", string.Format(@"select d.Number 派送单号,d.InsideNO 柜号,d.Consignee 收货人,d.Tel 电话,{0} 地址,d.Marks 唛头,d.Qty 件数,d.Weight 重量,d.Volume 体积,d.Status 状态,d.Remarks 备注
 from T_SAL_DELIVERYORDER d{1} order by d.UrgentLevel desc,d.Id", ShownAddress, OrderWhere(model, parameters)), parameters.ToArray());
        }

        /// <summary>
        /// 自提点报表：自提订单（按自提点、入仓日期）
        /// </summary>
        public static string ExportPickupPointReport(UserSession userSession, PickupPointReportModel model)
        {
            // Only self-pickup orders are listed. The date range applies to WarehousingDate, with
            // the end date inclusive as in OrderWhere.
            StringBuilder where = new StringBuilder(" where d.IsSelfPickup=1");
            List<SqlParameter> parameters = new List<SqlParameter>();
            CommonDALHelper.AddFilter(where, parameters, "d.PickUpSite", model.PickUpSite);
            if (!string.IsNullOrWhiteSpace(model.BegDate)) CommonDALHelper.AddFilter(where, parameters, "d.WarehousingDate", Convert.ToDateTime(model.BegDate), ">=");
            if (!string.IsNullOrWhiteSpace(model.EndDate)) CommonDALHelper.AddFilter(where, parameters, "d.WarehousingDate", Convert.ToDateTime(model.EndDate).AddDays(1), "<");
            return WriteExcel("PickupPointReport", "自提点报表", @"select d.PickUpSite 自提点,d.Number 派送单号,d.Consignee 收货人,d.Tel 电话,d.Marks 唛头,d.Qty 件数,d.Status 状态,
 to_char(d.WarehousingDate,'YYYY-MM-DD HH24:MI') 入仓时间,to_char(d.PickupDate,'YYYY-MM-DD HH24:MI') 取货时间,d.PickupName 取货人 from T_SAL_DELIVERYORDER d" + where + " order by d.PickUpSite,d.WarehousingDate,d.Id", parameters.ToArray());
        }

        /// <summary>
        /// 装柜来货单：所给柜号的订单及入仓情况
        /// </summary>
        public static string ExportPackingIncoming(UserSession userSession, InsideNOCollectionModel model)
        {
            // A null container list gives '', which matches nothing, so WriteExcel throws.
            return WriteExcel("PackingIncoming", "来货单", string.Format(@"select d.InsideNO 柜号,d.Number 派送单号,d.Marks 唛头,d.Qty 件数,d.Weight 重量,d.Volume 体积,d.Status 状态,
 to_char(d.WarehousingDate,'YYYY-MM-DD HH24:MI') 入仓时间 from T_SAL_DELIVERYORDER d where d.InsideNO in ({0}) order by d.InsideNO,d.Number", NumberList(string.Join(",", model.InsideNOCollection ?? new List<string>()))));
        }

        private static string DriverWhere(BatchDeliveryOrder model)
        {
            // A LineId takes precedence over Ids. The LineId value is written directly into the
            // SQL text.
            return model.LineId != null ? "d.LineId=" + model.LineId : string.Format("d.Id in ({0})", Ids(model.Ids));
        }

        /// <summary>
        /// 司机派送单：路线（或所选订单）逐单
        /// </summary>
        public static string ExportDriverDeliveryOrder(BatchDeliveryOrder model, UserSession userSession)
        {
            return WriteExcel("DriverDeliveryOrder", "司机派送单", string.Format(@"select l.Number 路线,s.FNAME 司机,d.Number 派送单号,d.Consignee 收货人,d.Tel 电话,{0} 地址,d.Qty 件数,d.Weight 重量,d.Remarks 备注
 from T_SAL_DELIVERYORDER d left join T_SAL_DELIVERYLINE l on l.Id=d.LineId left join T_BD_STAFF s on s.FID=l.DriverId where {1} order by d.UrgentLevel desc,d.Id", ShownAddress, DriverWhere(model)));
        }

        /// <summary>
        /// 司机派送单（按收货地址汇总，每个地址一行）
        /// </summary>
        public static string ExportDriverDeliveryOrder2(BatchDeliveryOrder model, UserSession userSession)
        {
            // One row per consignee, phone and address. The order numbers are joined with commas
            // in number order, and the address is blanked if any order in the group hides it.
            return WriteExcel("DriverDeliveryOrder2", "司机派送单", string.Format(@"select d.Consignee 收货人,d.Tel 电话,case when min(d.IsShowAddress)=0 then '' else d.Address end 地址,string_agg(d.Number,',' order by d.Number) 派送单号,
 count(1) 票数,sum(d.Qty) 件数,sum(d.Weight) 重量 from T_SAL_DELIVERYORDER d where {0} group by d.Consignee,d.Tel,d.Address order by 1", DriverWhere(model)));
        }
        #endregion
    }
}
