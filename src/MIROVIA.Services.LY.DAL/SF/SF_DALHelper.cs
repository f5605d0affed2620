/*
 * Wraps the SF (Singapore) channel around generic carrier helpers in WayBillDALHelper. The list
 * query takes the carrier rows for "顺丰", and CREATE_ORDER pushes each selected waybill under
 * carrier code "SFSG" to collect tracking numbers. IECS_PRINT_ORDER then turns those numbers into
 * one label PDF. Both order and print report failures inside DecryptMsgResult instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL.SF
{
    /// <summary>
    /// 顺丰（新加坡）：运单列表、下单、面单
    /// </summary>
    public static class SF_DALHelper
    {
        /// <summary>
        /// 顺丰渠道的运单
        /// </summary>
        public static List<SF_Model> QueryWayBillInfo(SF_Model model)
        {
            return Transformation.DataTableToList<SF_Model>(WayBillDALHelper.QueryCarrierWayBillRows("顺丰", model.Id, model.Number, model.SalerId));
        }

        /// <summary>
        /// 下单：ids 中的运单逐票推送（月结卡号 SFMonthlyNumber），全部成功才算成功；data 为跟踪号
        /// </summary>
        public static DecryptMsgResult CREATE_ORDER(SF_Model model)
        {
            List<string> trackNos = new List<string>();
            string fail = "";
            // ids is a comma-separated list. Null or empty gives no iterations, and empty entries
            // such as in "1,,2" are dropped.
            foreach (string id in (model.ids ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    // The monthly card number is read from config on every push, and each
                    // successful push adds one tracking number.
                    trackNos.Add(WayBillDALHelper.PushCarrierOrder("SFSG", id.ToLong(), new { monthlyCard = ConfigHelper.GetConfigValue("SFMonthlyNumber") }));
                }
                catch (Exception ex)
                {
                    // A failed waybill does not stop the loop. For example, with ids "1,2" where 2
                    // fails, the result has success false and msg "推单失败：2：<error>；", while data
                    // still holds waybill 1's tracking number.
                    fail += string.Format("{0}：{1}；", id, ex.Message);
                }
            }
            // Success needs no failures and at least one tracking number, so an empty selection
            // returns msg "请选择运单" with success false.
            return new DecryptMsgResult { success = fail == "" && trackNos.Count > 0, msg = fail == "" ? (trackNos.Count > 0 ? "" : "请选择运单") : "推单失败：" + fail, data = trackNos };
        }

        /// <summary>
        /// 打印面单：跟踪号的面单写成 PDF，data 为文件地址
        /// </summary>
        public static DecryptMsgResult IECS_PRINT_ORDER(List<string> trackNos)
        {
            try
            {
                // Any exception from label building becomes success false carrying the exception
                // message.
                return new DecryptMsgResult { success = true, data = WayBillDALHelper.CarrierLabelPdf("SFSG", "SFLabel", trackNos) };
            }
            catch (Exception ex)
            {
                return new DecryptMsgResult { success = false, msg = ex.Message };
            }
        }
    }
}
