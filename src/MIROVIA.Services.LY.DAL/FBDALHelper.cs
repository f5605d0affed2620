using System.Data;
using MIROVIA.Services.LY.Model.Request;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// FB：运单列表、下单、面单
    /// </summary>
    public static class FBDALHelper
    {
        /// <summary>
        /// FB 的运单
        /// </summary>
        public static DataTable QueryWayBillInfo(FBModel model, ref int count)
        {
            return WayBillDALHelper.QueryCarrierWayBills("FB", model.Number, model.page, model.limit, ref count);
        }

        /// <summary>
        /// 推送 FB 下单：全部成功返回 true
        /// </summary>
        public static bool FBPush(FBModel model)
        {
            return (int)WayBillDALHelper.PushCarrierOrders("FB", model.Ids)["FailureCount"] == 0;
        }

        /// <summary>
        /// FB 面单 PDF
        /// </summary>
        public static string Print(FBModel model)
        {
            return WayBillDALHelper.PrintCarrierLabels("FB", model.Ids);
        }
    }
}
