using System;
using System.Data;
using System.Data.SqlClient;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 核销
    /// </summary>
    public static class WriteOffDALHelper
    {
        /// <summary>
        /// 出库核价：运单应收（实付，为空时取应收合计）未核销的部分，用客户已审核未作废的水单余额（水单合计减有效核销）核销；余额不足时报错
        /// </summary>
        public static bool CheckAndWriteOffWayBillExpenses(UserSession userSession, WayBillModel wayBillModel)
        {
            DataTable dt = SqlHelper.Query(@"select f.FCUSTOMERID,isnull(f.FACTUALPAYMENT,f.FTOTALAMOUNT)-isnull(f.FWRITEOFFAMOUNT,0) Amount,
                (select isnull(sum(r.FAMOUNT),0) from T_AR_RECEIPT r where r.FCUSTOMERID=f.FCUSTOMERID and r.FAUDITSTATUS=1 and r.FCANCELSTATUS=0)
                -(select isnull(sum(o.FWRITEOFFAMOUNT),0) from T_AR_WRITEOFFRECORDS o where o.FCUSTOMERID=f.FCUSTOMERID and o.FDISABLESTATUS=0) Balance
                from T_SAL_WAYBILL_FEE f where f.FWAYBILLID=@Id", new SqlParameter("@Id", wayBillModel.Id ?? 0)).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("运单未设置应收");
            }
            decimal amount = dt.Rows[0]["Amount"].ToDecimal();
            decimal balance = dt.Rows[0]["Balance"].ToDecimal();
            if (amount <= 0)
            {
                throw new Exception("运单已核销");
            }
            if (balance < amount)
            {
                throw new Exception(string.Format("客户余额{0}不足以核销{1}", balance.ToString("0.00"), amount.ToString("0.00")));
            }
            return SqlHelper.ExecuteSQL(@"insert into T_AR_WRITEOFFRECORDS(FSRCID,FSRCTYPE,FCUSTOMERID,FWRITEOFFAMOUNT,FWRITEOFFTYPE,FCREATERID) values(@Id,'T_SAL_WAYBILL',@CustomerId,@Amount,'出库核价',@UserId);
                update T_SAL_WAYBILL_FEE set FWRITEOFFSTATUS=1,FWRITEOFFAMOUNT=isnull(FWRITEOFFAMOUNT,0)+@Amount,FWRITEOFFDATE=getdate(),FPAYMENTSTATUS='已付款',FPAYMENTDATE=isnull(FPAYMENTDATE,getdate()) where FWAYBILLID=@Id;
                update T_SAL_WAYBILL set FWRITEOFFSTATUS=1,FWRITEOFFAMOUNT=isnull(FWRITEOFFAMOUNT,0)+@Amount where FID=@Id;",
                new SqlParameter("@Id", wayBillModel.Id ?? 0), new SqlParameter("@CustomerId", dt.Rows[0]["FCUSTOMERID"]), new SqlParameter("@Amount", amount),
                new SqlParameter("@UserId", userSession.UserId)) > 0;
        }

        /// <summary>
        /// 审核水单：已审核的水单计入客户余额
        /// </summary>
        public static bool AuditReceipt(UserSession userSession, ReceiptModel receiptModel)
        {
            return SqlHelper.ExecuteSQL("update T_AR_RECEIPT set FAUDITSTATUS=@AuditStatus,FREMARKS=@Remarks,FMODIFIERID=@UserId,FMODIFYDATE=now() where FID=@Id",
                new SqlParameter("@AuditStatus", Convert.ToInt32(receiptModel.AuditStatus)), new SqlParameter("@Remarks", (object)receiptModel.Remarks ?? DBNull.Value),
                new SqlParameter("@UserId", (object)userSession.UserId), new SqlParameter("@Id", (object)(int)(receiptModel.Id ?? 0))) > 0;
        }
    }
}
