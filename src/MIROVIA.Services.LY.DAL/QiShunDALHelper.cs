/*
 * Forwards the peer (QiShun/DaGuanJia) operations to WayBillDALHelper. Face-sheet export and
 * waybill push reuse the DaGuanJia implementations unchanged, so any change in behaviour belongs
 * there.
 */
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 骐盛（同行/大管家）：推送录单、导出面单
    /// </summary>
    public static class QiShunDALHelper
    {
        /// <summary>
        /// 同行导出面单（按运单号），返回文件地址
        /// </summary>
        public static string QSPrintWayBillFaceSheet(DGJPrintFaceSheetWaybillModel model)
        {
            return WayBillDALHelper.DGJPrintWayBillFaceSheet(model);
        }

        /// <summary>
        /// 同行推送录单，返回运单的 Id、运单号、快递单号（JSON）
        /// </summary>
        public static string QiShunWaybillPush(DaGuanJiaWayBillPush model, long? userId, UserSession userSession)
        {
            // userId and userSession are passed through untouched, and the JSON result is whatever
            // the shared push returns.
            return WayBillDALHelper.DaGuanJiaWaybillPush(model, userId, userSession);
        }
    }
}
