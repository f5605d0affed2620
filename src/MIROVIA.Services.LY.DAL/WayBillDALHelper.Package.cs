/*
 * Creates waybills from several entry points, prints face sheets through external platforms,
 * merges sea small parcels into big parcels, and tracks picking and packing. Every creation path
 * ends in AddApiWayBill, which reserves the express number, calls AddWayBill, stamps the customer
 * order number and links the express through AppendExpress. The printing paths share
 * FaceSheetWayBills for rows, PostPlatform for the remote call and WriteLabelPdf for output.
 * IdValues turns comma-separated ids into integers, so those ids can be formatted straight into
 * SQL `in (...)` lists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 运单：接口录单、大管家推送、云打印面单、DHL 重打、COMONE 面单数据、海运小包转大包、拣货打包与追加
    /// </summary>
    public static partial class WayBillDALHelper
    {
        #region 录单
        /// <summary>
        /// 客户接口录单：生成运单号，快递单号为该运单号；返回运单 FID
        /// </summary>
        public static long AddWayBillByApi(WayBillModelApi wayBillModel, ref string expressNo, UserSession userSession)
        {
            // The number is "API", then 15 timestamp digits, then a random three-digit value from
            // 100 to 999, giving 21 characters in all.
            long id = AddApiWayBill(wayBillModel, "API" + DateTime.Now.ToString("yyMMddHHmmssfff") + new Random().Next(100, 1000), userSession);
            // AddApiWayBill has replaced model.Number with the generated number, so the caller
            // receives that number as the express number.
            expressNo = wayBillModel.Number;
            return id;
        }

        /// <summary>
        /// 集豹接口录单：运单号为 JB + 客户订单号（FormNO），同一客户的订单号不可重复
        /// </summary>
        public static long AddWayBillByApi_JB(WayBillModelApi wayBillModel, ref string expressNo, UserSession userSession)
        {
            if (string.IsNullOrWhiteSpace(wayBillModel.FormNO))
            {
                throw new Exception("订单号不能为空");
            }
            // Only waybills of the same customer that are not cancelled count as duplicates, so an
            // order number can be reused after its waybill is cancelled. A null CustomerId is
            // checked as customer 0.
            if (SqlHelper.Query("select 1 from T_SAL_WAYBILL where FCUSTNUMER=@FormNO and FCUSTOMERID=@CustomerId and isnull(FSTATUS,'')<>'已取消'",
                new SqlParameter("@FormNO", wayBillModel.FormNO.Trim()), new SqlParameter("@CustomerId", (int)(wayBillModel.CustomerId ?? 0))).Tables[0].Rows.Count > 0)
            {
                throw new Exception(string.Format("订单号{0}已存在", wayBillModel.FormNO));
            }
            // The order number is trimmed, so " A1 " becomes waybill number "JBA1", the same value
            // the duplicate check looked up.
            long id = AddApiWayBill(wayBillModel, "JB" + wayBillModel.FormNO.Trim(), userSession);
            expressNo = wayBillModel.Number;
            return id;
        }

        /// <summary>
        /// 大管家接口录单：以大管家给的快递单号为运单号
        /// </summary>
        public static long AddWayBillByApi_DGJ(WayBillModelApi wayBillModel, ref string expressNo, UserSession userSession)
        {
            if (string.IsNullOrWhiteSpace(wayBillModel.ExpressNo))
            {
                throw new Exception("快递单号不能为空");
            }
            // AddApiWayBill first checks that this express number is not in a live waybill, then
            // links it with status '已预报'.
            long id = AddApiWayBill(wayBillModel, wayBillModel.ExpressNo.Trim(), userSession);
            expressNo = wayBillModel.ExpressNo.Trim();
            return id;
        }

        /// <summary>
        /// 大管家推送运单：订单号未推送过时建待入库运单（及其快递），返回运单的 Id、运单号、快递单号（JSON）
        /// </summary>
        public static string DaGuanJiaWaybillPush(DaGuanJiaWayBillPush wayBillModel, long? userId, UserSession userSession)
        {
            if (string.IsNullOrWhiteSpace(wayBillModel.OrderNo))
            {
                throw new Exception("订单号不能为空");
            }
            // A repeat push of an order is detected by FORDERID and customer, and cancelled
            // waybills are ignored.
            if (SqlHelper.Query("select 1 from T_SAL_WAYBILL where FORDERID=@OrderNo and FCUSTOMERID=@CustomerId and isnull(FSTATUS,'')<>'已取消'",
                new SqlParameter("@OrderNo", wayBillModel.OrderNo.Trim()), new SqlParameter("@CustomerId", (int)(userId ?? 0))).Tables[0].Rows.Count > 0)
            {
                throw new Exception(string.Format("订单{0}已推送", wayBillModel.OrderNo));
            }
            // FormNO is not set here, so AddApiWayBill writes a null customer order number for
            // pushed waybills.
            WayBillModel model = new WayBillModel
            {
                CustomerId = userId, Consignees = wayBillModel.ReceiverName, Tel = wayBillModel.ReceiverPhone, Address = wayBillModel.ReceiverAddress,
                GoodsName = wayBillModel.GoodsName, QTY = wayBillModel.Qty, Weight = wayBillModel.Weight, ExpressNo = wayBillModel.ExpressNo
            };
            long id = AddApiWayBill(model, "DGJ" + wayBillModel.OrderNo.Trim(), userSession);
            // AddApiWayBill does not write FORDERID, so it is set afterwards. The duplicate check
            // above depends on this column for later pushes.
            SqlHelper.ExecuteSQL("update T_SAL_WAYBILL set FORDERID=@OrderNo where FID=@Id", new SqlParameter("@OrderNo", wayBillModel.OrderNo.Trim()), new SqlParameter("@Id", (int)id));
            // model.Number now holds "DGJ" plus the trimmed order number, because AddApiWayBill
            // assigned it. ExpressNo is returned as it was pushed.
            return JsonConvert.SerializeObject(new { Id = id, model.Number, model.ExpressNo });
        }

        /// <summary>
        /// 外部（客户登录）录单：客户为登录的客户，返回运单 FID
        /// </summary>
        public static long AddWayBillByExternal(UserSession userSession, V_WayBillModel v_WayBillModel)
        {
            WayBillModel model = ExternalWayBill(userSession, v_WayBillModel);
            // The waybill number is either the caller's trimmed number or a generated "EX" number.
            return AddApiWayBill(model, model.Number, userSession);
        }

        /// <summary>
        /// ENT 外部录单：返回运单号
        /// </summary>
        public static string AddWayBillByExternal_ENT(UserSession userSession, V_WayBillModel v_WayBillModel)
        {
            WayBillModel model = ExternalWayBill(userSession, v_WayBillModel);
            // AddApiWayBill stores "ENT" plus the number in model.Number, so the returned value
            // includes the prefix. For example, input "123" returns "ENT123".
            AddApiWayBill(model, "ENT" + model.Number, userSession);
            return model.Number;
        }

        private static WayBillModel ExternalWayBill(UserSession userSession, V_WayBillModel v)
        {
            // A new Random instance per call supplies the three-digit suffix. The customer always
            // comes from the session, not from the input.
            return new WayBillModel
            {
                Number = string.IsNullOrWhiteSpace(v.Number) ? "EX" + DateTime.Now.ToString("yyMMddHHmmssfff") + new Random().Next(100, 1000) : v.Number.Trim(),
                CustomerId = userSession.UserId, GoodsName = v.GoodsName, QTY = v.Qty, Weight = v.Weight, Volume = v.Volume, Consignees = v.Consignees, Tel = v.Tel, Address = v.Address
            };
        }

        /// <summary>
        /// 建待入库运单（AddWayBill，写件数、重量、体积），写客户订单号；有快递单号时建已预报的到货快递并关联；返回运单 FID
        /// </summary>
        private static long AddApiWayBill(WayBillModel model, string number, UserSession userSession)
        {
            if (!string.IsNullOrWhiteSpace(model.ExpressNo))
            {
                // Checked before anything is written, so a busy express number stops the call
                // before a waybill row exists.
                CheckExpressFree(model.ExpressNo.Trim());
            }
            model.Number = number;
            model.Status = "待入库";
            // AddWayBill is expected to fill model.Id, because the next line reads Id.Value
            // without a null check.
            AddWayBill(userSession, model);
            long id = model.Id.Value;
            // FCREATERID is set to the customer id, not the session user.
            SqlHelper.ExecuteSQL("update T_SAL_WAYBILL set FCUSTNUMER=@FormNO,FCREATERID=@CustomerId where FID=@Id",
                new SqlParameter("@FormNO", model.FormNO), new SqlParameter("@CustomerId", (int)(model.CustomerId ?? 0)), new SqlParameter("@Id", (int)id));
            if (!string.IsNullOrWhiteSpace(model.ExpressNo))
            {
                // AppendExpress checks the number again, creates the express if it does not exist
                // yet, and links it to the new waybill.
                AppendExpress(id, model.ExpressNo.Trim(), model.Weight, "已预报");
            }
            return id;
        }
        #endregion

        #region 面单
        /// <summary>
        /// 同行导出面单（按运单号）：云打印平台出面单，写 PDF，返回文件地址
        /// </summary>
        public static string DGJPrintWayBillFaceSheet(DGJPrintFaceSheetWaybillModel printFaceSheetModel)
        {
            // The given waybill numbers are bound as parameters @V0, @V1 and so on, and these
            // replace {0}.
            return CloudPrintFaceSheet("DGJFaceSheet", "w.FNUMBER in ({0})", printFaceSheetModel.WayBillNumbers);
        }

        /// <summary>
        /// 同行导出面单（按快递单号）：含这些快递的运单
        /// </summary>
        public static string DGJPrintWayBillFaceSheetByExpressNO(DGJPrintFaceSheetWaybillModel printFaceSheetModel)
        {
            // The same list is read as express numbers. A waybill holding several of them still
            // appears once, because the match is an `in` subquery.
            return CloudPrintFaceSheet("DGJFaceSheet", "w.FID in (select we.FWAYBILLID from T_SAL_WAYBILL_E we join T_SAL_DELIVERYEXPRESS e on e.FID=we.FEXPRESSID where e.FEXPRESSNO in ({0}))",
                printFaceSheetModel.WayBillNumbers);
        }

        /// <summary>
        /// 云打印面单导出（按运单Id）
        /// </summary>
        public static string PrintWayBillFaceSheet(UserSession userSession, BatchWaybillModel batchWaybillModel)
        {
            // A null id list becomes empty, which gives no rows and an empty path without calling
            // the platform.
            return CloudPrintFaceSheet("FaceSheet", "w.FID in ({0})", (batchWaybillModel.WaybillIds ?? new List<string>()).Select(x => (object)x.ToInt()));
        }

        /// <summary>
        /// DHL 重打标签：已有 DHL 单号的沿用，否则由 DHL 分配；记下单号和打印次数，写 PDF，返回文件地址
        /// </summary>
        public static string PrintWayBillFaceSheet_DHL(UserSession userSession, V_WayBillModel model)
        {
            // An Id takes precedence over Number. Only one value is passed, so at most one waybill
            // is printed.
            DataTable dt = FaceSheetWayBills(model.Id != null ? "w.FID in ({0})" : "w.FNUMBER in ({0})", new object[] { model.Id != null ? (object)(int)model.Id : model.Number });
            if (dt.Rows.Count == 0)
            {
                throw new Exception("运单不存在");
            }
            // The first row is sent as a column-name-to-value dictionary under "shipment".
            JObject answer = PostPlatform("DHL:BaseAddress", "/dhl/label", new { shipment = dt.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => dt.Rows[0][c]) });
            // A non-zero code aborts before the database is touched, so the tracking number and
            // print count stay unchanged.
            if ((int)answer["code"] != 0)
            {
                throw new Exception((string)answer["msg"]);
            }
            // isnull makes the first successful print set FPRINTCOUNT to 1. The tracking number
            // returned by the platform overwrites FTRACKNO each time.
            SqlHelper.ExecuteSQL("update T_SAL_WAYBILL set FTRACKNO=@TrackNo,FPRINTCOUNT=isnull(FPRINTCOUNT,0)+1 where FID=@Id",
                new SqlParameter("@TrackNo", (string)answer["trackingNumber"]), new SqlParameter("@Id", Convert.ToInt32(dt.Rows[0]["Id"])));
            // The returned lines are wrapped as a single label before writing the PDF.
            return WriteLabelPdf("DHL", new[] { answer["lines"].ToObject<string[]>() });
        }

        /// <summary>
        /// COMONE 面单数据：每票运单一条
        /// </summary>
        public static JArray GetPrintDataCOMONE(UserSession userSession, string ids)
        {
            // Ids that fail the IdValues filter are dropped. If none remain, ComOnePrintData
            // returns an empty array.
            return ComOnePrintData(FaceSheetWayBills("w.FID in ({0})", IdValues(ids)));
        }

        /// <summary>
        /// COMONE 面单数据（飞越）：每箱一条，箱号为 运单号-序号
        /// </summary>
        public static JArray GetPrintDataCOMONE_FY(UserSession userSession, string ids)
        {
            string list = string.Join(",", IdValues(ids));
            // The join gives one row per T_SAL_WAYBILL_V line, and waybills with no such lines are
            // left out. row_number restarts for each waybill, so a waybill "W1" with three lines
            // yields W1-1, W1-2 and W1-3 in FID order.
            return ComOnePrintData(SqlHelper.Query(string.Format(@"select w.FNUMBER || '-' || row_number() over (partition by w.FID order by v.FID) Number,w.FConsignees Consignees,w.FTEL Tel,
                concat_ws(' ',w.FSTATE,w.FCITY,w.FAREA,w.FAddress) Address,v.FQTY Qty,v.FWEIGHT Weight from T_SAL_WAYBILL w join T_SAL_WAYBILL_V v on v.FWAYBILLID=w.FID
                where w.FID in ({0}) order by w.FID,v.FID", list == "" ? "null" : list)).Tables[0]);
        }

        private static JArray ComOnePrintData(DataTable dt)
        {
            // With no rows the platform is not called at all.
            if (dt.Rows.Count == 0)
            {
                return new JArray();
            }
            JObject answer = PostPlatform("COMONE:BaseAddress", "/comone/printdata", new { items = dt });
            if ((int)answer["code"] != 0)
            {
                throw new Exception((string)answer["msg"]);
            }
            // The platform's "data" array is returned without change.
            return (JArray)answer["data"];
        }

        private static string CloudPrintFaceSheet(string prefix, string where, IEnumerable<object> values)
        {
            // A null value list becomes empty. FaceSheetWayBills then queries `in (null)`, which
            // matches nothing.
            DataTable dt = FaceSheetWayBills(where, (values ?? new object[0]).ToArray());
            if (dt.Rows.Count == 0)
            {
                // An empty string, not null, tells callers that there was nothing to print.
                return "";
            }
            JObject answer = PostPlatform("CloudPrint:BaseAddress", "/cloudprint/facesheet", new { waybills = dt });
            if ((int)answer["code"] != 0)
            {
                throw new Exception((string)answer["msg"]);
            }
            // Each element of "data" contributes its "lines" string array to the PDF, in the order
            // returned.
            return WriteLabelPdf(prefix, answer["data"].Select(x => x["lines"].ToObject<string[]>()));
        }

        /// <summary>
        /// 面单所需的运单信息（收件人、地址、件数、重量、所含快递）
        /// </summary>
        private static DataTable FaceSheetWayBills(string where, object[] values)
        {
            // Each value gets its own positional parameter. For example, values [5, 9] become
            // @V0=5 and @V1=9.
            SqlParameter[] parameters = values.Select((x, i) => new SqlParameter("@V" + i, x)).ToArray();
            // The where template is filled with the parameter names, so "w.FID in ({0})" becomes
            // "w.FID in (@V0,@V1)". The outer Format then places that into the query.
            string list = parameters.Length == 0 ? "null" : string.Join(",", parameters.Select(p => p.ParameterName));
            // ExpressNos joins the linked express numbers with commas in express FID order, and is
            // null when none are linked.
            return SqlHelper.Query(string.Format(@"select w.FID Id,w.FNUMBER Number,c.FNAME CustomerName,w.FConsignees Consignees,w.FTEL Tel,concat_ws(' ',w.FSTATE,w.FCITY,w.FAREA,w.FAddress) Address,
                w.FPostcode Postcode,w.FQTY Qty,w.FWEIGHT Weight,w.FTRACKNO TrackNo,
                (select string_agg(e.FEXPRESSNO,',' order by e.FID) from T_SAL_WAYBILL_E we join T_SAL_DELIVERYEXPRESS e on e.FID=we.FEXPRESSID where we.FWAYBILLID=w.FID) ExpressNos
                from T_SAL_WAYBILL w left join T_BD_CUSTOMER c on c.FID=w.FCUSTOMERID where {0} order by w.FID", string.Format(where, list)), parameters).Tables[0];
        }

        private static object[] IdValues(string ids)
        {
            // Each piece is trimmed and kept only if it is 1 to 9 digits. Nine digits always fit
            // in an int. For example, "12, 7,abc,,1234567890" gives [12, 7], and "0012" gives 12.
            return (ids ?? "").Split(',').Select(i => i.Trim()).Where(i => i.Length > 0 && i.Length < 10 && i.All(char.IsDigit)).Select(i => (object)int.Parse(i)).ToArray();
        }
        #endregion

        #region 海运小包转海运大包
        /// <summary>
        /// 海运小包（ids）转海运大包：新建大包运单（客户、渠道等取第一票），小包记入大包，大包的件数、重量、体积为小包之和
        /// </summary>
        public static bool TransferToSeaBigParcel(WayBillModel wayBillModel, UserSession userSession)
        {
            // After filtering, the first remaining id is the small parcel whose customer, company,
            // method, channel, port and status the big parcel copies.
            object[] ids = IdValues(wayBillModel.ids);
            if (ids.Length == 0)
            {
                throw new Exception("请选择海运小包");
            }
            // Checked before inserting, so no big parcel row is created when any selected parcel
            // already belongs to one.
            CheckSeaSmallParcels(ids);
            // The big parcel's number is "HY" plus the first small parcel's number, and it is
            // marked FISCOMBINE=0. The insert returns its new FID.
            long bigId = Convert.ToInt64(SqlHelper.Query(@"insert into T_SAL_WAYBILL(FNUMBER,FCUSTOMERID,FCOMPANYID,FSHIPPINGMETHODID,FSHIPPINGCHANNELID,FPORTID,FSTATUS,FCREATERID,FCREATEDATE,FISCOMBINE)
                select 'HY' || FNUMBER,FCUSTOMERID,FCOMPANYID,FSHIPPINGMETHODID,FSHIPPINGCHANNELID,FPORTID,FSTATUS,@CreaterId,getdate(),0 from T_SAL_WAYBILL where FID=@Id returning FID",
                new SqlParameter("@CreaterId", (int)(wayBillModel.CreaterId ?? 0)), new SqlParameter("@Id", ids[0])).Tables[0].Rows[0][0]);
            return JoinSeaBigParcel(bigId, ids, wayBillModel.CreaterId);
        }

        /// <summary>
        /// 海运大包（Id）追加海运小包（ids）
        /// </summary>
        public static bool SeaBigParcelAdditional(WayBillModel wayBillModel, UserSession userSession)
        {
            // A waybill counts as a big parcel only if it already has at least one link row with
            // FXBWAYBILLID. A null Id is checked as 0, which fails here, so Id.Value below has a
            // value.
            if (SqlHelper.Query("select 1 from T_SAL_WAYBILL_E where FWAYBILLID=@Id and FXBWAYBILLID is not null", new SqlParameter("@Id", wayBillModel.Id ?? 0)).Tables[0].Rows.Count == 0)
            {
                throw new Exception("该运单不是海运大包");
            }
            return JoinSeaBigParcel(wayBillModel.Id.Value, IdValues(wayBillModel.ids), wayBillModel.CreaterId);
        }

        /// <summary>
        /// 小包记入大包（已在大包中的不可再转），重算大包的件数、重量、体积
        /// </summary>
        private static bool JoinSeaBigParcel(long bigId, object[] ids, long? createrId)
        {
            // The ids were filtered by IdValues, so the list holds only integers, or "null" when
            // empty.
            string list = CheckSeaSmallParcels(ids);
            // All links of the big parcel are summed, including earlier ones, so an append adds to
            // the existing totals. For example, smalls with qty 2 and 3 and weights 1.5 and 2.0
            // give qty 5 and weight 3.5. Distinct goods names are joined by commas.
            return SqlHelper.ExecuteSQL(string.Format(@"insert into T_SAL_WAYBILL_E(FWAYBILLID,FXBWAYBILLID) select @BigId,FID from T_SAL_WAYBILL where FID in ({0});
                update T_SAL_WAYBILL set FISCOMBINE=1,FCOMBINENO=@BigId::varchar,FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FID in ({0});
                update T_SAL_WAYBILL b set FQTY=s.Qty,FWEIGHT=s.Weight,FVOLUME=s.Volume,FGOODSNAME=s.GoodsName from (select sum(w.FQTY) Qty,sum(w.FWEIGHT) Weight,sum(w.FVOLUME) Volume,
                string_agg(distinct w.FGOODSNAME,',') GoodsName from T_SAL_WAYBILL_E e join T_SAL_WAYBILL w on w.FID=e.FXBWAYBILLID where e.FWAYBILLID=@BigId) s where b.FID=@BigId;", list),
                new SqlParameter("@BigId", (int)bigId), new SqlParameter("@UserId", (int)(createrId ?? 0))) > 0;
        }

        /// <summary>
        /// 已在海运大包中的小包不可再转；返回小包的 Id 列表
        /// </summary>
        private static string CheckSeaSmallParcels(object[] ids)
        {
            string list = ids.Length == 0 ? "null" : string.Join(",", ids);
            // A parcel is rejected if any link row names it as a small parcel, whichever big
            // parcel that is.
            DataTable joined = SqlHelper.Query(string.Format("select w.FNUMBER from T_SAL_WAYBILL w join T_SAL_WAYBILL_E e on e.FXBWAYBILLID=w.FID where w.FID in ({0}) order by w.FID", list)).Tables[0];
            if (joined.Rows.Count > 0)
            {
                // Only the first offending number in FID order is reported, and the whole call
                // stops.
                throw new Exception(string.Format("运单{0}已转海运大包", joined.Rows[0][0]));
            }
            return list;
        }

        /// <summary>
        /// 海运大包（Id）所含的海运小包
        /// </summary>
        public static List<V_WayBillModel> QueryTransferToSeaBigParcelDetail(List<string> ids)
        {
            // The ids are big parcel ids. Joining and refiltering them through IdValues drops
            // anything that is not 1 to 9 digits.
            string list = string.Join(",", IdValues(string.Join(",", ids)));
            return Transformation.DataTableToList<V_WayBillModel>(SqlHelper.Query(string.Format(@"select w.FID Id,w.FNUMBER Number,w.FCUSTOMERID CustomerId,c.FNAME CustomerName,w.FSTATUS Status,
                w.FGOODSNAME GoodsName,w.FQTY Qty,w.FWEIGHT Weight,w.FVOLUME Volume,w.FCREATEDATE CreateDate from T_SAL_WAYBILL_E e join T_SAL_WAYBILL w on w.FID=e.FXBWAYBILLID
                left join T_BD_CUSTOMER c on c.FID=w.FCUSTOMERID where e.FWAYBILLID in ({0}) order by e.FWAYBILLID,w.FID", list == "" ? "null" : list)).Tables[0]);
        }
        #endregion

        #region 拣货、打包、追加
        /// <summary>
        /// 完成拣货：运单（Id）中的快递（ExpressNO）记为已拣货；运单的快递都已拣货时，运单拣货完成
        /// </summary>
        public static bool CompletePicking(UserSession userSession, BatchSearchById batchSearchById)
        {
            // Id is a string, and only its first valid integer is used; 0 if none. The same
            // parameter array serves both statements below.
            SqlParameter[] parameters = { new SqlParameter("@Id", IdValues(batchSearchById.Id).FirstOrDefault() ?? 0), new SqlParameter("@ExpressNO", (batchSearchById.ExpressNO ?? "").Trim()),
                new SqlParameter("@UserId", userSession.UserId) };
            // The express must be linked to this waybill. Zero updated rows means it is not, and
            // nothing more changes.
            if (SqlHelper.ExecuteSQL(@"update T_SAL_DELIVERYEXPRESS set FSTATUS='已拣货' where FEXPRESSNO=@ExpressNO
                and FID in (select FEXPRESSID from T_SAL_WAYBILL_E where FWAYBILLID=@Id)", parameters) == 0)
            {
                throw new Exception(string.Format("快递单{0}不在该运单中", batchSearchById.ExpressNO));
            }
            // The waybill is marked picked by the session user only when no linked express is
            // still without '已拣货'. Picking the last remaining express completes the waybill.
            SqlHelper.ExecuteSQL(@"update T_SAL_WAYBILL set FPICKSTATUS=1,FPICKERID=@UserId where FID=@Id and not exists(select 1 from T_SAL_WAYBILL_E we
                join T_SAL_DELIVERYEXPRESS e on e.FID=we.FEXPRESSID where we.FWAYBILLID=@Id and isnull(e.FSTATUS,'')<>'已拣货')", parameters);
            return true;
        }

        /// <summary>
        /// 完成打包：拣货完成的运单（Id，逗号分隔）记为已打包
        /// </summary>
        public static bool FinishPacking(UserSession userSession, BatchSearchById batchSearchById)
        {
            string list = string.Join(",", IdValues(batchSearchById.Id));
            // Every listed waybill must have FPICKSTATUS=1. The first unpicked one in FID order is
            // reported, and none are updated.
            DataTable unpicked = SqlHelper.Query(string.Format("select FNUMBER from T_SAL_WAYBILL where FID in ({0}) and isnull(FPICKSTATUS,0)<>1 order by FID", list == "" ? "null" : list)).Tables[0];
            if (unpicked.Rows.Count > 0)
            {
                throw new Exception(string.Format("运单{0}未完成拣货", unpicked.Rows[0][0]));
            }
            // An empty id list gives `in (null)`, so no row is updated and the result is false.
            return SqlHelper.ExecuteSQL(string.Format("update T_SAL_WAYBILL set FSTATUS='已打包',FPACKEDDATE=getdate(),FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FID in ({0})",
                list == "" ? "null" : list), new SqlParameter("@UserId", userSession.UserId)) > 0;
        }

        /// <summary>
        /// 追加包裹：快递追加到运单并记为已拣货
        /// </summary>
        public static bool AdditionalPackage(UserSession userSession, AdditionalPackageModel additionalPackageModel)
        {
            // A package appended at the packing stage goes in already marked '已拣货'. The waybill's
            // FPICKSTATUS is not recalculated here.
            AppendExpress(CheckAdditionalWayBill(additionalPackageModel), additionalPackageModel.ExpressNO.Trim(), additionalPackageModel.Weight, "已拣货");
            return true;
        }

        /// <summary>
        /// 追加快递：快递（已预报）追加到运单；客户只能追加到自己的运单
        /// </summary>
        public static bool AdditionalExpress(UserSession userSession, AdditionalPackageModel additionalPackageModel)
        {
            // A customer-side append is recorded as '已预报'. CheckAdditionalWayBill limits it to the
            // customer's own waybill.
            AppendExpress(CheckAdditionalWayBill(additionalPackageModel), additionalPackageModel.ExpressNO.Trim(), additionalPackageModel.Weight, "已预报");
            return true;
        }

        private static long CheckAdditionalWayBill(AdditionalPackageModel model)
        {
            if (string.IsNullOrWhiteSpace(model.ExpressNO))
            {
                throw new Exception("快递单号不能为空");
            }
            // CustomerID 0 skips the ownership filter, and any other value must match the
            // waybill's customer. A null WayBillId is checked as 0 and reported as not found.
            if (SqlHelper.Query("select 1 from T_SAL_WAYBILL where FID=@Id and (@CustomerId=0 or FCUSTOMERID=@CustomerId)",
                new SqlParameter("@Id", (int)(model.WayBillId ?? 0)), new SqlParameter("@CustomerId", (int)model.CustomerID)).Tables[0].Rows.Count == 0)
            {
                throw new Exception("运单不存在");
            }
            return model.WayBillId.Value;
        }

        /// <summary>
        /// 已在有效运单中的快递不可再用
        /// </summary>
        private static void CheckExpressFree(string expressNo)
        {
            // Only links to waybills that are not cancelled block the number. An express that
            // exists but is unlinked, or linked only to cancelled waybills, may be reused.
            DataTable other = SqlHelper.Query(@"select w.FNUMBER from T_SAL_DELIVERYEXPRESS d join T_SAL_WAYBILL_E e on e.FEXPRESSID=d.FID join T_SAL_WAYBILL w on w.FID=e.FWAYBILLID
                where d.FEXPRESSNO=@ExpressNo and isnull(w.FSTATUS,'')<>'已取消'", new SqlParameter("@ExpressNo", expressNo)).Tables[0];
            if (other.Rows.Count > 0)
            {
                // The first waybill found holding the express is named in the message.
                throw new Exception(string.Format("快递单{0}已在运单{1}中", expressNo, other.Rows[0][0]));
            }
        }

        /// <summary>
        /// 快递（没有则新建，客户为运单的客户）关联到运单并设状态（status 为空时不改）
        /// </summary>
        private static void AppendExpress(long wayBillId, string expressNo, decimal? weight, string status)
        {
            // Checked again here because AdditionalPackage and AdditionalExpress reach this method
            // without going through AddApiWayBill.
            CheckExpressFree(expressNo);
            // The express is inserted only if its number is not in the table yet, copying customer
            // and company from the waybill. The update then applies status and weight, where null
            // keeps the stored value. Finally, every express row with that number is linked to the
            // waybill.
            SqlHelper.ExecuteSQL(@"insert into T_SAL_DELIVERYEXPRESS(FEXPRESSNO,FCUSTOMERID,FCOMPANYID,FSTATUS,FWEIGHT,FCREATEDATE)
                select @ExpressNo,FCUSTOMERID,FCOMPANYID,@Status,@Weight,getdate() from T_SAL_WAYBILL where FID=@Id
                and not exists(select 1 from T_SAL_DELIVERYEXPRESS where FEXPRESSNO=@ExpressNo);
                update T_SAL_DELIVERYEXPRESS set FSTATUS=isnull(@Status,FSTATUS),FWEIGHT=isnull(@Weight,FWEIGHT) where FEXPRESSNO=@ExpressNo;
                insert into T_SAL_WAYBILL_E(FWAYBILLID,FEXPRESSID) select @Id,FID from T_SAL_DELIVERYEXPRESS where FEXPRESSNO=@ExpressNo;",
                new SqlParameter("@ExpressNo", expressNo), new SqlParameter("@Status", status), new SqlParameter("@Weight", (object)weight ?? DBNull.Value), new SqlParameter("@Id", (int)wayBillId));
        }
        #endregion
    }
}
