/*
 * Serves the GarteLor partner interface. It registers customers, records forecast parcels and
 * orders, answers lookups on the customer, express, waybill and track tables, and stores the pay
 * status GarteLor reports back. Outgoing notices go through a queue table: InsertPushData adds a
 * row with no push date, and GarteLorPush later posts each such row, stamping it only when
 * GarteLor answers code 0. Rows queued by ForecastPackageInfo therefore wait for the next
 * GarteLorPush run. Methods that create records pass a new UserSession instead of a logged-in
 * user.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json.Linq;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// GarteLor：注册客户、预报包裹、查询包裹、生成订单、查询运单和轨迹、付款状态，以及推送队列
    /// </summary>
    public static class GarteLorDALHelper
    {
        /// <summary>
        /// 注册客户：按 GarteLor 的客户id（客户编码）建客户，已有则返回原客户；未填客户id返回 0
        /// </summary>
        public static long? RegisteredCustomer(CustomerModel model)
        {
            // A blank customer id yields 0, not null, so callers cannot tell this case from a real
            // FID by a null check.
            if (string.IsNullOrWhiteSpace(model.CustomerId))
            {
                return 0;
            }
            // The code is trimmed both for the lookup and for the insert, so " C01 " and "C01" map
            // to the same customer.
            DataTable dt = SqlHelper.Query("select FID from T_BD_CUSTOMER where FNUMBER=@Number", new SqlParameter("@Number", model.CustomerId.Trim())).Tables[0];
            if (dt.Rows.Count > 0)
            {
                return Convert.ToInt64(dt.Rows[0]["FID"]);
            }
            // The insert gets the new FID back through returning. A missing name falls back to the
            // customer code, a missing phone becomes an empty string, and the customer is created
            // with forbid status 0.
            return Convert.ToInt64(SqlHelper.Query("insert into T_BD_CUSTOMER(FNUMBER,FNAME,FTEL,FFORBIDSTATUS) values(@Number,@Name,@Tel,0) returning FID",
                new SqlParameter("@Number", model.CustomerId.Trim()), new SqlParameter("@Name", model.Name ?? model.CustomerId.Trim()), new SqlParameter("@Tel", model.Tel ?? "")).Tables[0].Rows[0][0]);
        }

        /// <summary>
        /// 预报包裹：客户和快递单号必填；已有的单号跳过，新预报的排入“预报”推送
        /// </summary>
        public static bool ForecastPackageInfo(BatchExpressModel model)
        {
            // Validation is all or nothing: one bad entry rejects the whole batch before anything
            // is written. ExpressNO wins over ExpressNo only when it is non-null, so an entry with
            // ExpressNO = " " and ExpressNo = "A1" is rejected.
            if (model.CustomerId == null || model.ExpressList == null || model.ExpressList.Count == 0 || model.ExpressList.Any(x => string.IsNullOrWhiteSpace(x.ExpressNO ?? x.ExpressNo)))
            {
                return false;
            }
            // Only the entries BatchForecastExpress returns are queued, each as a 预报 push carrying
            // the customer, the status it got and its number. The method still returns true when
            // none are returned.
            foreach (ExpressModel express in ExpressDALHelper.BatchForecastExpress(new UserSession(), model))
            {
                InsertPushData(Newtonsoft.Json.JsonConvert.SerializeObject(new GarteLorPushData { customerid = (long)model.CustomerId, status = express.Status, expressno = express.ExpressNo }),
                    "预报", express.ExpressNo, "");
            }
            return true;
        }

        /// <summary>
        /// 查询客户的包裹
        /// </summary>
        public static ExpressModelDTO QueryPackageInfo(ExpressModel model)
        {
            // Several forecasts of one number may exist, so order by FID desc with limit 1 keeps
            // the newest. Dates come back as text formatted like 2024-01-31 13:05:09.
            DataTable dt = SqlHelper.Query(@"select FEXPRESSNO ExpressNo,FSTATUS Status,FPCS Pcs,FWEIGHT Weight,to_char(FCREATEDATE,'YYYY-MM-DD HH24:MI:SS') CreateDate,
                to_char(FSTORAGEDATE,'YYYY-MM-DD HH24:MI:SS') StorageDate from T_SAL_DELIVERYEXPRESS where FCUSTOMERID=@CustomerId and FEXPRESSNO=@ExpressNo order by FID desc limit 1",
                new SqlParameter("@CustomerId", (int)model.CustomerId), new SqlParameter("@ExpressNo", (model.ExpressNO ?? model.ExpressNo ?? "").Trim())).Tables[0];
            return dt.Rows.Count == 0 ? null : Transformation.DataTableToList<ExpressModelDTO>(dt)[0];
        }

        /// <summary>
        /// 生成订单：客户、收件人、地址必填；返回运单号，不全时返回空串
        /// </summary>
        public static string GeneratingAnOrder(WayBillModel model)
        {
            // A failed check returns an empty string rather than throwing, so callers must test
            // for "".
            if (model.CustomerId == null || string.IsNullOrWhiteSpace(model.Consignees) || string.IsNullOrWhiteSpace(model.Address))
            {
                return "";
            }
            // The number is "GL", then a 15-digit yyMMddHHmmssfff timestamp, then a random number
            // from 100 to 999, for 20 characters in all.
            return WayBillDALHelper.AddPartnerWayBill(model, "GL" + DateTime.Now.ToString("yyMMddHHmmssfff") + new Random().Next(100, 1000), new UserSession());
        }

        /// <summary>
        /// 查询客户的运单（可按运单号）
        /// </summary>
        public static List<V_WayBillModelDTO> QueryOrderInfo(V_WayBillModel model)
        {
            // A null or blank Number becomes '', which the @Number='' test treats as "all waybills
            // of the customer", newest first.
            return Transformation.DataTableToList<V_WayBillModelDTO>(SqlHelper.Query(@"select FNUMBER Number,FSTATUS Status,FGOODSNAME GoodsName,FQTY Qty,FWEIGHT Weight,FTRACKNO TrackNo,
                to_char(FCREATEDATE,'YYYY-MM-DD HH24:MI:SS') CreateDate from T_SAL_WAYBILL where FCUSTOMERID=@CustomerId and (@Number='' or FNUMBER=@Number) order by FID desc",
                new SqlParameter("@CustomerId", model.CustomerId.ToInt()), new SqlParameter("@Number", (model.Number ?? "").Trim())).Tables[0]);
        }

        /// <summary>
        /// 查询运单轨迹
        /// </summary>
        public static List<V_SupportTrackDTO> QueryTrajectoryInfo(V_SupportTrackModel model)
        {
            // Tracks are listed oldest first, with FID breaking ties on equal times. A null Number
            // becomes '', which matches only waybills whose number is empty.
            return Transformation.DataTableToList<V_SupportTrackDTO>(SqlHelper.Query(@"select w.FNUMBER Number,t.FTRACKNAME TrackName,t.FLOCATION Location,t.FREMARKS Remarks,
                to_char(t.FCREATEDATE,'YYYY-MM-DD HH24:MI:SS') CreateDate from T_SAL_WAYBILL_T t join T_SAL_WAYBILL w on w.FID=t.FWAYBILLID where w.FNUMBER=@Number order by t.FCREATEDATE,t.FID",
                new SqlParameter("@Number", (model.Number ?? "").Trim())).Tables[0]);
        }

        /// <summary>
        /// 订单付款状态：写入运单的付款状态
        /// </summary>
        public static string OrderPayStatusReceive(GarteLorReceive receive)
        {
            if (string.IsNullOrWhiteSpace(receive.billno) || string.IsNullOrWhiteSpace(receive.paystatus))
            {
                return "运单号和付款状态必填";
            }
            // Every waybill with that number is updated. Zero affected rows gives the not-found
            // message, and all outcomes are returned as message text rather than codes.
            return SqlHelper.ExecuteSQL("update T_SAL_WAYBILL set FPAYSTATUS=@PayStatus,FMODIFYDATE=now() where FNUMBER=@Number",
                new SqlParameter("@PayStatus", receive.paystatus.Trim()), new SqlParameter("@Number", receive.billno.Trim())) > 0 ? "操作成功" : "运单不存在：" + receive.billno;
        }

        /// <summary>
        /// 排入推送队列
        /// </summary>
        public static void InsertPushData(string json, string type, string expressNo, string remarks)
        {
            // PushDate is left unset, which is what puts the row into the queue GarteLorPush
            // reads.
            SqlHelper.ExecuteSQL("insert into T_BD_GARTELORPUSH(Type,ExpressNo,Data,Remarks) values(@Type,@ExpressNo,@Data,@Remarks)",
                new SqlParameter("@Type", type), new SqlParameter("@ExpressNo", expressNo), new SqlParameter("@Data", json), new SqlParameter("@Remarks", remarks));
        }

        /// <summary>
        /// 推送队列中未推送的数据到 GarteLor（GarteLor:BaseAddress 的 push）：成功的记推送时间，失败的记原因，下次再推
        /// </summary>
        public static void GarteLorPush()
        {
            // Unpushed rows are sent one by one in Id order. A Data value that is not valid JSON
            // makes JObject.Parse throw, which stops this run at that row.
            foreach (DataRow r in SqlHelper.Query("select Id,Type,ExpressNo,Data from T_BD_GARTELORPUSH where PushDate is null order by Id").Tables[0].Rows)
            {
                JObject answer = WayBillDALHelper.PostCarrier("GarteLor", "push", new { type = "" + r["Type"], expressno = "" + r["ExpressNo"], data = JObject.Parse("" + r["Data"]) }, false);
                // Code 0 sets PushDate and clears Msg, so the row leaves the queue. Any other code
                // only stores msg and leaves PushDate null, so the row is sent again on the next
                // run.
                SqlHelper.ExecuteSQL((int)answer["code"] == 0 ? "update T_BD_GARTELORPUSH set PushDate=now(),Msg=null where Id=@Id" : "update T_BD_GARTELORPUSH set Msg=@Msg where Id=@Id",
                    new SqlParameter("@Id", Convert.ToInt32(r["Id"])), new SqlParameter("@Msg", (string)answer["msg"] ?? ""));
            }
        }
    }
}
