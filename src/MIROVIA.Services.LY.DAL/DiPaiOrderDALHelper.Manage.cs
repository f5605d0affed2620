/*
 * Maintains local-delivery orders in T_SAL_DIPAIORDER and their track (_T), volume (_V) and image
 * (_I) rows. Orders come from container sync, manual entry or number import; each skips numbers
 * that already exist and starts as 待入库. Batch status changes go through SetStatus, which updates
 * only qualifying orders and writes one track per changed order. PushDiPaiOrderTrackToYiJingTong
 * later sends unpushed tracks over the shared HttpClient and marks the accepted ones.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 地派单管理：同步柜子、增删改查、状态、材积、签收图片（T_SAL_DIPAIORDER_V、_I），轨迹推送易境通
    /// </summary>
    public static partial class DiPaiOrderDALHelper
    {
        /// <summary>
        /// One shared client serves every push call, with a 30-second timeout per request.
        /// </summary>
        private static readonly HttpClient yiJingTongClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// Null becomes DBNull.Value, so a missing model field is sent as SQL NULL; updates using
        /// it clear the column.
        /// </summary>
        private static SqlParameter P(string name, object value)
        {
            return new SqlParameter(name, value ?? DBNull.Value);
        }

        /// <summary>
        /// Splits each entry on ASCII comma, full-width comma, LF and CR, then trims, drops blanks,
        /// removes duplicates and quotes each value with inner quotes doubled. For example,
        /// "A1，A2\nA1" becomes 'A1','A2'. With nothing left it returns "null", so "in (null)"
        /// matches no row and callers can test for that value.
        /// </summary>
        private static string NumberList(IEnumerable<string> numbers)
        {
            string list = string.Join(",", (numbers ?? new string[0]).SelectMany(s => (s ?? "").Split(',', '，', '\n', '\r')).Select(s => s.Trim()).Where(s => s != "").Distinct().Select(s => "'" + s.Replace("'", "''") + "'"));
            return list == "" ? "null" : list;
        }

        #region 柜子同步
        /// <summary>
        /// 同步柜子数据：柜内运单生成地派单（待入库），已有的单号不重复生成
        /// </summary>
        public static bool SynchronizeContainerData(UserSession session, InsideNOCollectionModel model)
        {
            // Each waybill reached through container → container_w → waybill becomes an order with
            // status 待入库 and the container's InsideNO. The not-exists check skips numbers that
            // already have an order.
            return SqlHelper.ExecuteSQL(string.Format(@"insert into T_SAL_DIPAIORDER(Number,Consignees,Tel,Address,Qty,Weight,Remarks,CustomerId,Status,InsideNO,CreaterId)
                select w.FNUMBER,w.FConsignees,w.FTEL,w.FAddress,w.FQTY,w.FWEIGHT,w.FREMARKS,w.FCUSTOMERID,'待入库',c.FINSIDENO,@UserId
                from T_SAL_CONTAINER c join T_SAL_CONTAINER_W cw on cw.FCONTAINERID=c.FID join T_SAL_WAYBILL w on w.FID=cw.FWAYBILLID
                where c.FINSIDENO in ({0}) and not exists(select 1 from T_SAL_DIPAIORDER d where d.Number=w.FNUMBER)", NumberList(model.InsideNOCollection)), P("@UserId", session.UserId)) > 0;
        }

        /// <summary>
        /// 取消同步柜子数据：删除柜子生成的、仍待入库的地派单
        /// </summary>
        public static bool DiPai_UnsynchronizingContainerData(UserSession session, InsideNOCollectionModel model)
        {
            // Only orders still at 待入库 are removed; orders that have moved on stay even if they
            // came from the container.
            return SqlHelper.ExecuteSQL(string.Format("delete from T_SAL_DIPAIORDER where InsideNO in ({0}) and Status='待入库'", NumberList(model.InsideNOCollection))) > 0;
        }
        #endregion

        #region 增删改查
        /// <summary>
        /// 添加地派订单（单号不可重复）
        /// </summary>
        public static bool AddDiPaiOrder(DiPaiOrderModel model)
        {
            if (string.IsNullOrWhiteSpace(model.Number))
            {
                throw new Exception("地派单号不能为空");
            }
            // The duplicate check and the insert are separate statements, both using the trimmed
            // number.
            if (SqlHelper.Query("select 1 from T_SAL_DIPAIORDER where Number=@Number", P("@Number", model.Number.Trim())).Tables[0].Rows.Count > 0)
            {
                throw new Exception("地派单号已存在：" + model.Number);
            }
            // A null Status defaults to 待入库.
            return SqlHelper.ExecuteSQL(@"insert into T_SAL_DIPAIORDER(Number,OrderType,Consignees,Tel,Address,Qty,Weight,Remarks,CustomerId,Status,InsideNO,DeliveryMethod,CreaterId)
                values(@Number,@OrderType,@Consignees,@Tel,@Address,@Qty,@Weight,@Remarks,@CustomerId,@Status,@InsideNO,@DeliveryMethod,@CreaterId)", P("@Number", model.Number.Trim()),
                P("@OrderType", model.OrderType), P("@Consignees", model.Consignees), P("@Tel", model.Tel), P("@Address", model.Address), P("@Qty", model.Qty), P("@Weight", model.Weight),
                P("@Remarks", model.Remarks), P("@CustomerId", model.CustomerId), P("@Status", model.Status ?? "待入库"), P("@InsideNO", model.InsideNO), P("@DeliveryMethod", model.DeliveryMethod), P("@CreaterId", model.CreaterId)) > 0;
        }

        /// <summary>
        /// 修改地派订单
        /// </summary>
        public static bool ModifyDiPaiOrder(DiPaiOrderModel model, UserSession session)
        {
            // All listed columns are overwritten from the model, and null fields become NULL.
            // Status, IsDeduction and Volume are not touched here.
            return SqlHelper.ExecuteSQL(@"update T_SAL_DIPAIORDER set OrderType=@OrderType,Consignees=@Consignees,Tel=@Tel,Address=@Address,Qty=@Qty,Weight=@Weight,Remarks=@Remarks,
                CustomerId=@CustomerId,InsideNO=@InsideNO,DeliveryMethod=@DeliveryMethod,ModifierId=@UserId,ModifyDate=now() where Id=@Id", P("@OrderType", model.OrderType),
                P("@Consignees", model.Consignees), P("@Tel", model.Tel), P("@Address", model.Address), P("@Qty", model.Qty), P("@Weight", model.Weight), P("@Remarks", model.Remarks),
                P("@CustomerId", model.CustomerId), P("@InsideNO", model.InsideNO), P("@DeliveryMethod", model.DeliveryMethod), P("@UserId", session.UserId), P("@Id", model.Id)) > 0;
        }

        /// <summary>
        /// 删除地派订单及其轨迹、材积、图片
        /// </summary>
        public static bool DeleteDiPaiOrder(DiPaiOrderModel model)
        {
            // Child rows are deleted before the order row.
            return SqlHelper.ExecuteSQL(@"delete from T_SAL_DIPAIORDER_T where DiPaiOrderId=@Id; delete from T_SAL_DIPAIORDER_V where DiPaiOrderId=@Id;
                delete from T_SAL_DIPAIORDER_I where DiPaiOrderId=@Id; delete from T_SAL_DIPAIORDER where Id=@Id", P("@Id", model.Id)) > 0;
        }

        /// <summary>
        /// Ends with "where 1=1" so callers can append " and ..." filters. Dates are returned
        /// preformatted as text.
        /// </summary>
        private const string OrderSelect = @"select Id,Number,OrderType,Consignees,Tel,Address,Qty,Weight,Volume,Remarks,CustomerId,Status,InsideNO,DeliveryMethod,IsDeduction,
            to_char(SignForDate,'YYYY-MM-DD HH24:MI:SS') SignForDate,CreaterId,to_char(CreateDate,'YYYY-MM-DD HH24:MI:SS') CreateDate from T_SAL_DIPAIORDER where 1=1";

        /// <summary>
        /// 查询地派订单：单号（Keywords 或 Number）、状态、柜号、派送方式、创建日期
        /// </summary>
        public static List<V_DiPaiOrderModel> QueryDiPaiOrder(V_DiPaiOrderModel model, UserSession session)
        {
            StringBuilder where = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter>();
            // Number falls back to Keywords when Number is blank and is compared with like.
            CommonDALHelper.AddFilter(where, parameters, "Number", string.IsNullOrWhiteSpace(model.Number) ? model.Keywords : model.Number, "like");
            CommonDALHelper.AddFilter(where, parameters, "Status", model.Status);
            CommonDALHelper.AddFilter(where, parameters, "InsideNO", model.InsideNO);
            CommonDALHelper.AddFilter(where, parameters, "DeliveryMethod", model.DeliveryMethod);
            // Convert.ToDateTime throws on a date it cannot parse.
            CommonDALHelper.AddFilter(where, parameters, "CreateDate", string.IsNullOrWhiteSpace(model.StartDate) ? null : (object)Convert.ToDateTime(model.StartDate), ">=");
            // The end date gets one day added and is compared with "<", so orders created at any
            // time on the end day are included.
            CommonDALHelper.AddFilter(where, parameters, "CreateDate", string.IsNullOrWhiteSpace(model.EndDate) ? null : (object)Convert.ToDateTime(model.EndDate).AddDays(1), "<");
            return CommonDALHelper.QueryList<V_DiPaiOrderModel>(OrderSelect + where + " order by Id desc", parameters);
        }

        /// <summary>
        /// 各状态的地派订单数（可按柜号）
        /// </summary>
        public static DataTable QueryDiPaiOrderStatus(DiPaiOrderModel model, UserSession session)
        {
            StringBuilder where = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter>();
            CommonDALHelper.AddFilter(where, parameters, "InsideNO", model.InsideNO);
            // Returns one row per status with its order count, cast to int.
            return SqlHelper.Query("select Status,count(1)::int OrderCount from T_SAL_DIPAIORDER where 1=1" + where + " group by Status order by Status", parameters.ToArray()).Tables[0];
        }

        /// <summary>
        /// 地派订单详情：订单、轨迹、材积
        /// </summary>
        public static V_DiPaiOrderModel QueryDiPaiOrderDetailById(string id)
        {
            // long.Parse throws when id is not numeric.
            List<SqlParameter> parameters = new List<SqlParameter> { P("@Id", long.Parse(id)) };
            V_DiPaiOrderModel order = CommonDALHelper.QueryList<V_DiPaiOrderModel>(OrderSelect + " and Id=@Id", parameters).FirstOrDefault();
            if (order != null)
            {
                // Tracks are looked up by the order's number, not by its Id.
                order.Tracks = QueryDiPaiOrderTrack(new V_DiPaiOrderTrackModel { TrackKeywords = order.Number });
                order.Volumes = CommonDALHelper.QueryList<DiPaiOrderVolume>("select Id,DiPaiOrderId,Length,Width,Height,Qty,Volume,CreaterId from T_SAL_DIPAIORDER_V where DiPaiOrderId=@Id order by Id",
                    new List<SqlParameter> { P("@Id", order.Id) });
            }
            return order;
        }

        /// <summary>
        /// 按地派单号查询签收图片
        /// </summary>
        public static List<DiPaiOrderImageModel> QuerySignForPhotoByDiPaiOrderNumber(DiPaiOrderModel model)
        {
            // A null number becomes "" and is trimmed. Images come back in insertion order.
            return CommonDALHelper.QueryList<DiPaiOrderImageModel>(@"select i.Id,i.DiPaiOrderId,o.Number,i.ImageUrl,to_char(i.CreateDate,'YYYY-MM-DD HH24:MI:SS') CreateDate
                from T_SAL_DIPAIORDER_I i join T_SAL_DIPAIORDER o on o.Id=i.DiPaiOrderId where o.Number=@Number order by i.Id", new List<SqlParameter> { P("@Number", (model.Number ?? "").Trim()) });
        }

        /// <summary>
        /// 导入地派订单：Numbers 中的单号（逗号或换行分隔），已有的跳过；有同号运单时取其收件信息
        /// </summary>
        public static bool ImportDiPaiOrder(ChannelNo channelNo)
        {
            // The single Numbers string is wrapped in an array so NumberList can split it into
            // many numbers. The "null" result means nothing usable was given.
            string numbers = NumberList(new[] { channelNo.Numbers });
            if (numbers == "null")
            {
                throw new Exception("没有要导入的单号");
            }
            // unnest turns the quoted list into rows. The lateral join takes the waybill with the
            // highest FID that has the same number; when there is none, the receiver fields stay
            // null. Numbers that already have an order are skipped.
            return SqlHelper.ExecuteSQL(string.Format(@"insert into T_SAL_DIPAIORDER(Number,Consignees,Tel,Address,Qty,Weight,CustomerId,Status,CreaterId)
                select n.Number,w.FConsignees,w.FTEL,w.FAddress,w.FQTY,w.FWEIGHT,w.FCUSTOMERID,'待入库',@UserId from unnest(array[{0}]::varchar[]) n(Number)
                left join lateral (select * from T_SAL_WAYBILL x where x.FNUMBER=n.Number order by x.FID desc limit 1) w on true
                where not exists(select 1 from T_SAL_DIPAIORDER d where d.Number=n.Number)", numbers), P("@UserId", channelNo.CreaterId)) > 0;
        }
        #endregion

        #region 状态
        /// <summary>
        /// 批量改状态并各记一条轨迹；where 为附加条件。返回是否有订单被修改
        /// </summary>
        private static bool SetStatus(UserSession session, BatchDiPaiOrder model, string set, string trackName, string where = "")
        {
            // The Id list is built even when numbers are used.
            string ids = CommonDALHelper.IdList(model.IdCollection);
            // A non-empty NumberCollection takes precedence; otherwise orders are picked by
            // IdCollection.
            string condition = model.NumberCollection != null && model.NumberCollection.Count > 0 ? string.Format("Number in ({0})", NumberList(model.NumberCollection)) : string.Format("Id in ({0})", ids);
            // set and where are spliced into the update. "returning Id" lists only the rows
            // actually changed, so orders excluded by the extra condition get no track.
            // @DeliveryMethod is always supplied so a set clause can refer to it.
            DataTable dt = SqlHelper.Query(string.Format("update T_SAL_DIPAIORDER set {0},ModifierId=@UserId,ModifyDate=now() where {1}{2} returning Id", set, condition, where),
                P("@UserId", session.UserId), P("@DeliveryMethod", model.DeliveryMethod)).Tables[0];
            // When nothing changed, no track or image is written.
            if (dt.Rows.Count == 0)
            {
                return false;
            }
            string changed = string.Join(",", dt.Rows.Cast<DataRow>().Select(r => r[0]));
            // Writes one track per changed order, with the given TrackName and the model's
            // Remarks.
            StringBuilder sql = new StringBuilder(string.Format("insert into T_SAL_DIPAIORDER_T(DiPaiOrderId,TrackName,Remarks,CreaterId) select Id,@TrackName,@Remarks,@UserId from T_SAL_DIPAIORDER where Id in ({0});", changed));
            // Each non-blank URL is attached to every changed order; two orders and three URLs
            // give six image rows.
            foreach (string url in (model.ImageUrls ?? new List<string>()).Where(u => !string.IsNullOrWhiteSpace(u)))
            {
                sql.AppendFormat("insert into T_SAL_DIPAIORDER_I(DiPaiOrderId,ImageUrl) select Id,'{0}' from T_SAL_DIPAIORDER where Id in ({1});", url.Replace("'", "''"), changed);
            }
            return SqlHelper.ExecuteSQL(sql.ToString(), P("@TrackName", trackName), P("@Remarks", model.Remarks), P("@UserId", session.UserId)) > 0;
        }

        /// <summary>
        /// 入库等操作：状态记为 OperationType
        /// </summary>
        public static bool DiPaiOrderWarehouse(UserSession session, BatchDiPaiOrder model)
        {
            if (string.IsNullOrWhiteSpace(model.OperationType))
            {
                throw new Exception("操作类型不能为空");
            }
            // OperationType becomes both the new status and the track name, with quotes doubled.
            return SetStatus(session, model, "Status='" + model.OperationType.Replace("'", "''") + "'", model.OperationType);
        }

        /// <summary>
        /// 开始派送：扣货的订单不可派送
        /// </summary>
        public static bool DiPaiOrderDelivery(UserSession session, BatchDiPaiOrder model)
        {
            // Deducted orders (IsDeduction≠0) and signed orders are skipped.
            return SetStatus(session, model, "Status='派送中'", "派送中", " and IsDeduction=0 and Status<>'已签收'");
        }

        /// <summary>
        /// 转邮局
        /// </summary>
        public static bool DiPaiOrderTransferToPostOffice(UserSession session, BatchDiPaiOrder model)
        {
            return SetStatus(session, model, "Status='转邮局'", "转邮局", " and Status<>'已签收'");
        }

        /// <summary>
        /// 修改为异常
        /// </summary>
        public static bool DiPaiOrderAbnormal(UserSession session, BatchDiPaiOrder model)
        {
            return SetStatus(session, model, "Status='异常'", "异常", " and Status<>'已签收'");
        }

        /// <summary>
        /// 签收（可带签收图片）
        /// </summary>
        public static bool DiPaiOrderSignFor(UserSession session, BatchDiPaiOrder model)
        {
            // Already signed orders are excluded, so their SignForDate is not overwritten.
            return SetStatus(session, model, "Status='已签收',SignForDate=now()", "已签收", " and Status<>'已签收'");
        }

        /// <summary>
        /// 批量签收（按 IdCollection 或单号 NumberCollection）
        /// </summary>
        public static bool BatchDiPaiOrderSignFor(UserSession session, BatchDiPaiOrder model)
        {
            return DiPaiOrderSignFor(session, model);
        }

        /// <summary>
        /// 扣货（IsDeduction=1）/放货
        /// </summary>
        public static bool DiPaiOrderWithholding(BatchDiPaiOrder model, UserSession session)
        {
            // Only "1" means deduct; any other value releases.
            int deduction = model.IsDeduction == "1" ? 1 : 0;
            // Orders already in the requested state are skipped, so they get no duplicate track.
            // Status is left unchanged.
            return SetStatus(session, model, "IsDeduction=" + deduction, deduction == 1 ? "扣货" : "放货", " and IsDeduction<>" + deduction);
        }

        /// <summary>
        /// 批量修改派送方式
        /// </summary>
        public static bool ModifyDiPaiOrderDeliveryMethod(UserSession session, BatchDiPaiOrder model)
        {
            if (string.IsNullOrWhiteSpace(model.DeliveryMethod))
            {
                throw new Exception("派送方式不能为空");
            }
            // The method is passed as a parameter, and the track name records the new value.
            return SetStatus(session, model, "DeliveryMethod=@DeliveryMethod", "修改派送方式：" + model.DeliveryMethod);
        }
        #endregion

        #region 材积
        /// <summary>
        /// 添加材积（长宽高厘米，体积立方米），订单体积为各材积之和
        /// </summary>
        public static bool DiPaiOrderAddVolume(DiPaiOrderVolume model, UserSession session)
        {
            // A null dimension counts as 0 and is rejected.
            if (model.Length.GetValueOrDefault() <= 0 || model.Width.GetValueOrDefault() <= 0 || model.Height.GetValueOrDefault() <= 0)
            {
                throw new Exception("长宽高必须大于0");
            }
            // A missing or non-positive Qty counts as 1.
            int qty = model.Qty.GetValueOrDefault() > 0 ? model.Qty.Value : 1;
            // Cubic centimetres become cubic metres, rounded to 4 places: 50×40×30 cm with qty 2
            // gives 120000 / 1000000 = 0.12.
            decimal volume = Math.Round(model.Length.Value * model.Width.Value * model.Height.Value * qty / 1000000m, 4);
            // The insert selects from the order, so an unknown DiPaiOrderId inserts nothing. The
            // update then sets the order's Volume to the sum of all its volume rows.
            return SqlHelper.ExecuteSQL(@"insert into T_SAL_DIPAIORDER_V(DiPaiOrderId,Length,Width,Height,Qty,Volume,CreaterId) select Id,@Length,@Width,@Height,@Qty,@Volume,@CreaterId from T_SAL_DIPAIORDER where Id=@Id;
                update T_SAL_DIPAIORDER set Volume=(select sum(Volume) from T_SAL_DIPAIORDER_V where DiPaiOrderId=@Id) where Id=@Id", P("@Length", model.Length), P("@Width", model.Width),
                P("@Height", model.Height), P("@Qty", qty), P("@Volume", volume), P("@CreaterId", model.CreaterId), P("@Id", model.DiPaiOrderId)) > 1;
        }

        /// <summary>
        /// 删除材积，重算订单体积
        /// </summary>
        public static bool DeleteDiPaiOrderVolume(UserSession session, DiPaiOrderVolume model)
        {
            // "returning DiPaiOrderId" gives the owning order. If no row was deleted, the method
            // returns false without recalculating.
            DataTable dt = SqlHelper.Query("delete from T_SAL_DIPAIORDER_V where Id=@Id returning DiPaiOrderId", P("@Id", model.Id)).Tables[0];
            // After the last volume row is removed, the sum over no rows is NULL, so Volume
            // becomes NULL.
            return dt.Rows.Count > 0 && SqlHelper.ExecuteSQL("update T_SAL_DIPAIORDER set Volume=(select sum(Volume) from T_SAL_DIPAIORDER_V where DiPaiOrderId=@Id) where Id=@Id", P("@Id", dt.Rows[0][0])) > 0;
        }
        #endregion

        #region 易境通
        /// <summary>
        /// 推送未推送的地派轨迹到易境通（YiJingTong:BaseAddress），易境通收下的记为已推送
        /// </summary>
        public static void PushDiPaiOrderTrackToYiJingTong()
        {
            // Tracks are sent oldest first, at most 500 per call; later calls pick up the rest.
            DataTable dt = SqlHelper.Query(@"select t.Id,o.Number,t.TrackName,t.Remarks,to_char(t.CreateDate,'YYYY-MM-DD HH24:MI:SS') TrackDate
                from T_SAL_DIPAIORDER_T t join T_SAL_DIPAIORDER o on o.Id=t.DiPaiOrderId where t.IsPush=0 order by t.Id limit 500").Tables[0];
            // With nothing to send, no request is made.
            if (dt.Rows.Count == 0)
            {
                return;
            }
            // A trailing slash on the configured base address is trimmed before the path is added.
            string url = (ConfigHelper.GetConfigValue("YiJingTong:BaseAddress") ?? "").TrimEnd('/') + "/yijingtong/track/push";
            JObject answer;
            // The DataTable is serialized as an array of row objects keyed by column name. The
            // call blocks on .Result until the response arrives.
            using (HttpResponseMessage response = yiJingTongClient.PostAsync(url, new StringContent(JsonConvert.SerializeObject(dt), Encoding.UTF8, "application/json")).Result)
            {
                answer = JObject.Parse(response.Content.ReadAsStringAsync().Result);
            }
            // A non-zero code throws before anything is marked, so every track in the batch stays
            // unpushed.
            if (answer.Value<int>("code") != 0)
            {
                throw new Exception("易境通推送失败：" + answer.Value<string>("msg"));
            }
            // Only items whose Success is true are marked as pushed; the others keep IsPush=0 and
            // are sent again on the next call.
            string ids = CommonDALHelper.IdList(answer["data"].Where(x => x.Value<bool>("Success")).Select(x => x.Value<string>("Id")));
            SqlHelper.ExecuteSQL(string.Format("update T_SAL_DIPAIORDER_T set IsPush=1 where Id in ({0})", ids));
        }
        #endregion
    }
}
