/*
 * Mostly forwards driver-side delivery operations unchanged to DeliveryCompanyDALHelper.
 * CheckIn_XL is the only method with its own logic: it checks in a batch of numbers one by one
 * through DeliveryCompanyDALHelper.CheckIn and counts the successes.
 */
using System.Collections.Generic;
using System.Linq;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 出货（司机端）：与 DeliveryCompanyDALHelper 同名的方法由其完成
    /// </summary>
    public static class DeliveryNoticeDALHelper
    {
        public static List<DeliveryNoticeModel> QueryDeliveryNotice(UserSession userSession, DeliveryNoticeModel model) { return DeliveryCompanyDALHelper.QueryDeliveryNotice(userSession, model); }

        public static bool ModifyExpress(DeliveryNoticeModel model) { return DeliveryCompanyDALHelper.ModifyExpress(model); }

        public static DeliveryNoticeModel CheckIn(UserSession userSession, DeliveryNoticeModel model) { return DeliveryCompanyDALHelper.CheckIn(userSession, model); }

        public static DeliveryNoticeModel CheckOut(UserSession userSession, DeliveryNoticeModel model) { return DeliveryCompanyDALHelper.CheckOut(userSession, model); }

        public static List<ImportDeliveryNoticeModel> ImportData(UserSession userSession, ImportDataModel model) { return DeliveryCompanyDALHelper.ImportData(userSession, model); }

        public static List<ImportDeliveryNoticeModel> ImportData_DEX(UserSession userSession, ImportDataModel model) { return DeliveryCompanyDALHelper.ImportData_DEX(userSession, model); }

        public static bool BatchCheckState(UserSession userSession, BatchDeliveryNoticeModel model) { return DeliveryCompanyDALHelper.BatchCheckState(userSession, model); }

        public static bool BatchDeleteDeliveryNotice(BatchDeliveryNoticeModel model) { return DeliveryCompanyDALHelper.BatchDeleteDeliveryNotice(model); }

        public static bool BatchTransferDriver(UserSession userSession, BatchDeliveryNoticeModel model) { return DeliveryCompanyDALHelper.BatchTransferDriver(userSession, model); }

        public static SummaryDeliveryNotieModel QuerySummaryDeliveryNotice(UserSession userSession) { return DeliveryCompanyDALHelper.QuerySummaryDeliveryNotice(userSession); }

        public static bool PutOnShelf(UserSession userSession, OnShelfModel model) { return DeliveryCompanyDALHelper.PutOnShelf(userSession, model); }

        /// <summary>
        /// 出货扫描（多个单号）：返回入场的票数
        /// </summary>
        public static int CheckIn_XL(UserSession userSession, DeliveryScanModel model)
        {
            // Blank numbers are dropped and duplicates collapsed, then CheckIn runs once per
            // number. A non-null result counts as checked in. For example, ["A","A"," ","B"] makes
            // two calls and returns at most 2. An exception from CheckIn stops the count and
            // propagates.
            return (model.Numbers ?? new List<string>()).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct()
                .Count(n => DeliveryCompanyDALHelper.CheckIn(userSession, new DeliveryNoticeModel { Number = n }) != null);
        }
    }
}
