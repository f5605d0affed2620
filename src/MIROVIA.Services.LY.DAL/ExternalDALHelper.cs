/*
 * Checks an external caller's token against non-forbidden customers, and lets that customer create
 * waybills and local-delivery orders under its own ID. The three ProvingToken overloads all lead
 * into the one that returns the customer. It returns "" on success and an error message otherwise.
 * OpenSwitch tests for that empty string before reading any switches. Both create methods reject a
 * blank or already existing number with a separate select before inserting anything. They take the
 * owning customer from userSession.UserId.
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
    /// 外部接口（同行客户以接口令牌调用）
    /// </summary>
    public static class ExternalDALHelper
    {
        /// <summary>
        /// 验证客户的接口令牌（T_BD_CUSTOMER.FTOKEN）：通过返回空串并给出客户ID，否则返回错误信息
        /// </summary>
        public static string ProvingToken(BaseModel baseModel, out long? customerId)
        {
            CustomerModel customer;
            string msg = ProvingToken(baseModel, out customer);
            // On failure the inner overload leaves customer null, so customerId becomes null; on
            // success it carries the matched customer's Id.
            customerId = customer == null ? null : customer.Id;
            return msg;
        }

        /// <summary>
        /// 验证客户的接口令牌：通过返回空串并给出客户，否则返回错误信息
        /// </summary>
        public static string ProvingToken(BaseModel baseModel, out CustomerModel customerModel)
        {
            // Cleared first so every failure return leaves the out parameter null.
            customerModel = null;
            if (baseModel == null || string.IsNullOrWhiteSpace(baseModel.Token))
            {
                return "Token不能为空";
            }
            // The token is trimmed before matching, and only rows with FFORBIDSTATUS=0 qualify, so
            // a forbidden customer's token is reported as "Token错误".
            DataTable dt = SqlHelper.Query("select FID Id,FNUMBER Number,FNAME Name,FCOMPANY Company from T_BD_CUSTOMER where FTOKEN=@Token and FFORBIDSTATUS=0",
                new SqlParameter("@Token", baseModel.Token.Trim())).Tables[0];
            if (dt.Rows.Count == 0)
            {
                return "Token错误";
            }
            // Only the first mapped row is used if more than one customer matches the token.
            customerModel = Transformation.DataTableToList<CustomerModel>(dt)[0];
            // An empty string means success; callers compare the result with "" rather than null.
            return "";
        }

        /// <summary>
        /// 验证客户的接口令牌：通过返回空串，否则返回错误信息
        /// </summary>
        public static string ProvingToken(BaseModel baseModel)
        {
            // The customer is discarded; only the message is returned.
            CustomerModel customer;
            return ProvingToken(baseModel, out customer);
        }

        /// <summary>
        /// 功能开关（T_BD_OPENSWITCH）：客户令牌有效时返回全部开关
        /// </summary>
        public static HttpResponseModel OpenSwitch(CustomerModel model)
        {
            // Starts as Fail, so an invalid token returns Fail together with the token message.
            HttpResponseModel response = new HttpResponseModel { code = HttpResponseCode.Fail };
            // CustomerModel is passed where a BaseModel is expected, so its Token is what gets
            // checked.
            response.msg = ProvingToken(model);
            if (response.msg == "")
            {
                // Every switch row is returned, ordered by Id, as a DataTable in data.
                response.data = SqlHelper.Query("select Number,Name,IsOpen from T_BD_OPENSWITCH order by Id").Tables[0];
                response.code = HttpResponseCode.Success;
            }
            return response;
        }

        /// <summary>
        /// 外部录单：客户（userSession.UserId）的待入库运单及其箱（件数、重量、体积有箱时取各箱之和）；运单号已存在时报错，返回运单 FID
        /// </summary>
        public static long AddWayBillByExternal(UserSession userSession, V_WayBillModel model)
        {
            if (string.IsNullOrWhiteSpace(model.Number))
            {
                throw new Exception("运单号不能为空");
            }
            // The duplicate check uses the trimmed number; the error message shows the number as
            // the caller sent it.
            if (SqlHelper.Query("select 1 from T_SAL_WAYBILL where FNUMBER=@Number", new SqlParameter("@Number", model.Number.Trim())).Tables[0].Rows.Count > 0)
            {
                throw new Exception(string.Format("运单号{0}已存在", model.Number));
            }
            // A null Volumes list is treated as no boxes, so the header totals then come straight
            // from the model.
            List<WayBillVolumeModel> volumes = model.Volumes ?? new List<WayBillVolumeModel>();
            // The ID is taken before building the SQL so that the waybill row and every box row in
            // the same batch can share @Id.
            long id = WayBillDALHelper.getWaybillId();
            // The insert selects from T_BD_CUSTOMER where FID=@CustomerId, so the company comes
            // from the customer row and the customer's FID fills both FCUSTOMERID and FCREATERID.
            // If no customer matches, no waybill row is inserted. Status starts as '待入库'.
            StringBuilder sql = new StringBuilder(@"insert into T_SAL_WAYBILL(FID,FNUMBER,FCUSTOMERID,FCOMPANYID,FSTATUS,FConsignees,FTEL,FAddress,FPostcode,FRECEVECOMPANY,FGOODSNAME,FMARKS,FREMARKS,FQTY,FWEIGHT,FVOLUME,FCREATERID,FCREATEDATE)
 select @Id,@Number,FID,FCOMPANY,'待入库',@Consignees,@Tel,@Address,@Postcode,@ReceveCompany,@GoodsName,@Marks,@Remarks,@Qty,@Weight,@Volume,FID,getdate() from T_BD_CUSTOMER where FID=@CustomerId;");
            // When boxes exist, Qty, Weight and Volume are sums over the boxes, with nulls counted
            // as 0. For example, boxes with QTY 2 and null give @Qty = 2. Without boxes, the
            // model's own values are passed.
            List<SqlParameter> parameters = new List<SqlParameter> { new SqlParameter("@Id", id), new SqlParameter("@Number", model.Number.Trim()), new SqlParameter("@CustomerId", userSession.UserId),
                new SqlParameter("@Consignees", model.Consignees), new SqlParameter("@Tel", model.Tel), new SqlParameter("@Address", model.Address),
                new SqlParameter("@Postcode", model.Postcode), new SqlParameter("@ReceveCompany", model.ReceveCompany), new SqlParameter("@GoodsName", model.GoodsName),
                new SqlParameter("@Marks", model.Marks), new SqlParameter("@Remarks", model.Remarks),
                new SqlParameter("@Qty", volumes.Count > 0 ? volumes.Sum(v => v.QTY ?? 0) : (object)model.Qty),
                new SqlParameter("@Weight", volumes.Count > 0 ? volumes.Sum(v => v.Weight ?? 0) : (object)model.Weight),
                new SqlParameter("@Volume", volumes.Count > 0 ? volumes.Sum(v => v.Volume ?? 0) : (object)model.Volume) };
            // Each box adds its own insert with index-suffixed parameter names, so names stay
            // unique within one batch: box 0 uses @L0…@Q0, box 1 uses @L1…@Q1.
            for (int i = 0; i < volumes.Count; i++)
            {
                sql.AppendFormat(" insert into T_SAL_WAYBILL_V(FWAYBILLID,FLENGTH,FWIDTH,FHEIGHT,FVOLUME,FWEIGHT,FQTY) values(@Id,@L{0},@W{0},@H{0},@V{0},@G{0},@Q{0});", i);
                parameters.Add(new SqlParameter("@L" + i, volumes[i].Length));
                parameters.Add(new SqlParameter("@W" + i, volumes[i].Width));
                parameters.Add(new SqlParameter("@H" + i, volumes[i].Height));
                parameters.Add(new SqlParameter("@V" + i, volumes[i].Volume));
                parameters.Add(new SqlParameter("@G" + i, volumes[i].Weight));
                parameters.Add(new SqlParameter("@Q" + i, volumes[i].QTY));
            }
            // The whole batch runs in one call. The new ID is returned when any rows are reported
            // affected, otherwise 0.
            return SqlHelper.ExecuteSQL(sql.ToString(), parameters.ToArray()) > 0 ? id : 0;
        }

        /// <summary>
        /// 外部预报地派单：客户（userSession.UserId）的已预报地派单，并记第一条轨迹；单号已存在时报错，返回地派单 Id
        /// </summary>
        public static long ReceiveAddDiPaiOrder(UserSession userSession, DiPaiOrderModel model)
        {
            if (string.IsNullOrWhiteSpace(model.Number))
            {
                throw new Exception("地派单号不能为空");
            }
            // The duplicate check compares the trimmed number with existing
            // T_SAL_DIPAIORDER.Number values.
            if (SqlHelper.Query("select 1 from T_SAL_DIPAIORDER where Number=@Number", new SqlParameter("@Number", model.Number.Trim())).Tables[0].Rows.Count > 0)
            {
                throw new Exception(string.Format("地派单号{0}已存在", model.Number));
            }
            // Trimmed after the check so that the stored number is the same one that was checked.
            model.Number = model.Number.Trim();
            // Owner, creator and status are set here and override whatever the caller sent.
            model.CustomerId = userSession.UserId;
            model.CreaterId = userSession.UserId;
            model.Status = "已预报";
            // Only the listed columns are written. The returned value is used as the new order's
            // Id for the track row.
            long id = CommonDALHelper.Insert("T_SAL_DIPAIORDER", "Id", model, "Number", "OrderType", "Consignees", "Tel", "Address", "Qty", "Weight", "Remarks", "CustomerId", "Status", "CreaterId");
            // The first track entry, '已预报', is written in a separate call after the order insert.
            // Its remark embeds OrderType, for example "客户" + OrderType + "预报".
            SqlHelper.ExecuteSQL("insert into T_SAL_DIPAIORDER_T(DiPaiOrderId,TrackName,Remarks) values(@Id,'已预报',@Remarks)", new SqlParameter("@Id", id), new SqlParameter("@Remarks", "客户" + model.OrderType + "预报"));
            return id;
        }
    }
}
