/*
 * Queries DiPai orders from T_SAL_DIPAIORDER, newest first. It also pushes a single order to the
 * Teexpress carrier and stores the tracking number the carrier returns on that order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

using System.Data.SqlClient;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 递派（Teexpress:BaseAddress）：地派单下单
    /// </summary>
    public static class TeexpressDALHelper
    {
        /// <summary>
        /// 查询地派单（可按 Id、单号筛选），新单在前
        /// </summary>
        public static List<DiPaiOrderModel> QueryDiPaiOrderFromTeexpress(DiPaiOrderModel model)
        {
            // A null Id becomes 0 and a null Number becomes an empty string, and the SQL treats
            // both as no filter. A given Number is a contains-match.
            return Transformation.DataTableToList<DiPaiOrderModel>(SqlHelper.Query(@"select Id,Number,OrderType,Consignees,Tel,Address,Qty,Weight,Remarks,CustomerId,Status,CreaterId,CreateDate,InsideNO,DeliveryMethod,TrackNo
 from T_SAL_DIPAIORDER where (@Id=0 or Id=@Id) and (@Number='' or Number like '%'||@Number||'%') order by Id desc",
                new SqlParameter("@Id", model.Id ?? 0), new SqlParameter("@Number", model.Number ?? "")).Tables[0]);
        }

        /// <summary>
        /// 地派单推送递派下单，跟踪号写回地派单
        /// </summary>
        public static bool BatchCreateOrder(DiPaiOrderModel model, UserSession user)
        {
            if (model == null)
            {
                throw new Exception("地派单不存在");
            }
            // The request sends the order number as reference, along with the receiver's name,
            // phone and address, the quantity and the weight.
            var answer = WayBillDALHelper.PostCarrier("Teexpress", "order", new { reference = model.Number, receiver = new { name = model.Consignees, phone = model.Tel, address = model.Address }, qty = model.Qty, weight = model.Weight });
            // The tracking number is read from data.trackingNumber in the carrier's answer. The
            // method returns true when ExecuteSQL returns a positive count.
            return SqlHelper.ExecuteSQL("update T_SAL_DIPAIORDER set TrackNo=@TrackNo where Id=@Id",
                new SqlParameter("@TrackNo", (string)answer["data"]["trackingNumber"]), new SqlParameter("@Id", model.Id)) > 0;
        }
    }
}
