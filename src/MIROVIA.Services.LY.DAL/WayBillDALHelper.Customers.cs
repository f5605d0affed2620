/*
 * Reads a waybill's detail without a user filter and writes an online payment result into the
 * waybill's receivable. ModifyWayBillFee parses the callback's payment time and picks one of two
 * update statements by payment status. It reports success when the batch returns a positive count.
 * A paid result writes the same write-off status and amount to both the fee row and the waybill
 * header, so the two tables agree; any other status changes only the payment status and remarks.
 */
using System;
using System.Data;
using System.Globalization;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    public static partial class WayBillDALHelper
    {
        /// <summary>
        /// 运单详情（不限登录用户）
        /// </summary>
        public static V_WayBillModel QueryWayBillDetailById(string id)
        {
            return QueryWayBillDetailById(id, null);
        }

        /// <summary>
        /// 在线支付结果写入运单应收：付款成功时记付款信息、核销状态与已核销金额（核销记录由回调审核的充值水单写入），失败时记待付款
        /// </summary>
        public static bool ModifyWayBillFee(WayBillFeeDetailsModel model)
        {
            DateTime paid;
            // The three layouts are tried in order, so a compact 14-digit stamp matches only the
            // last one. A null, empty or unparsable date becomes a null parameter, and the paid
            // statement's coalesce then stores now() instead.
            object paymentDate = DateTime.TryParseExact(model.PaymentDate ?? "", new[] { "yyyy-MM-dd HH:mm:ss:fff", "yyyy-MM-dd HH:mm:ss", "yyyyMMddHHmmss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out paid)
                ? (object)paid : null;
            // This is the default for unpaid or failed results. Write-off columns and earlier
            // payment details are left as they were.
            string sql = @"update T_SAL_WAYBILL_FEE set FPAYMENTSTATUS=@PaymentStatus,FREMARKS=@Remarks,FMODIFYDATE=now() where FWAYBILLID=@Id;";
            if (model.PaymentStatus == PaymentStatus.Paid)
            {
                sql = @"update T_SAL_WAYBILL_FEE set FPAYMENTSTATUS=@PaymentStatus,FWRITEOFFSTATUS=@WriteOffStatus,FWRITEOFFAMOUNT=@Amount,FWRITEOFFDATE=now(),
                    FPAYMENTSERIALNO=@SerialNO,FOUTTRADENO=@OutTradeNo,FPAYMENTDATE=coalesce(@PaymentDate,now()),FREMARKS=@Remarks,FMODIFYDATE=now() where FWAYBILLID=@Id;
                    update T_SAL_WAYBILL set FWRITEOFFSTATUS=@WriteOffStatus,FWRITEOFFAMOUNT=@Amount where FID=@Id;";
            }
            // Every parameter is bound even when the unpaid statement ignores most of them. A null
            // WayBillId binds as 0, and an empty WriteOffStatus binds as 0. Non-numeric
            // WriteOffStatus text makes Convert.ToInt32 throw before anything is written.
            return SqlHelper.ExecuteSQL(sql, BaseDataDALHelper.P("@PaymentStatus", model.PaymentStatus), BaseDataDALHelper.P("@Remarks", model.Remarks),
                BaseDataDALHelper.P("@Id", (int)(model.WayBillId ?? 0)), BaseDataDALHelper.P("@Amount", model.WriteOffAmount ?? 0),
                BaseDataDALHelper.P("@WriteOffStatus", string.IsNullOrEmpty(model.WriteOffStatus) ? 0 : Convert.ToInt32(model.WriteOffStatus)),
                BaseDataDALHelper.P("@SerialNO", model.PaymentSerialNO), BaseDataDALHelper.P("@OutTradeNo", model.OutTradeNo), BaseDataDALHelper.P("@PaymentDate", paymentDate)) > 0;
        }
    }
}
