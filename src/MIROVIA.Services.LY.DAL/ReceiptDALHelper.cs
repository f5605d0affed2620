using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 收款水单
    /// </summary>
    public static class ReceiptDALHelper
    {
        /// <summary>
        /// 查询水单
        /// </summary>
        public static List<ReceiptModel> QueryReceipt(UserSession userSession, ReceiptModel receiptModel)
        {
            StringBuilder sql = new StringBuilder("select FID,FNUMBER,FCUSTOMERID,FAMOUNT,FPAIDDATE,FAUDITSTATUS,FCANCELSTATUS,FREMARKS from T_AR_RECEIPT where 1=1");
            if (receiptModel.Id > 0) sql.AppendFormat(" and FID={0}", receiptModel.Id);
            sql.Append(" order by FID desc");
            return Transformation.DataTableToList<ReceiptModel>(SqlHelper.Query(sql.ToString()).Tables[0]);
        }

        /// <summary>
        /// 查询未禁用的收款银行账户（可按 Id 或逗号分隔的 Ids）
        /// </summary>
        public static List<BankAccountModel> QueryBankAccount(BankAccountModel bankAccountModel, UserSession userSession)
        {
            StringBuilder sql = new StringBuilder("select FID Id,FBANKNAME BankName,FACCOUNTNAME AccountName,FACCOUNT Account,FSWIFTCODE SwiftCode from T_BD_BANKACCOUNT where FFORBIDSTATUS=0");
            if (bankAccountModel.Id > 0) sql.AppendFormat(" and FID={0}", bankAccountModel.Id);
            if (bankAccountModel.Ids != null) sql.AppendFormat(" and FID in ({0})", CommonDALHelper.IdList(new[] { bankAccountModel.Ids }));
            sql.Append(" order by FID");
            return Transformation.DataTableToList<BankAccountModel>(SqlHelper.Query(sql.ToString()).Tables[0]);
        }

        /// <summary>
        /// 添加收款水单（未审核），返回其 FID
        /// </summary>
        public static bool AddReceipt(ReceiptModel receiptModel, out long receiptId)
        {
            DataTable dt = SqlHelper.Query(@"insert into T_AR_RECEIPT(FNUMBER,FCUSTOMERID,FAMOUNT,FPAIDDATE,FAUDITSTATUS,FREMARKS,FACCOUNTID,FCURRENCYID,FCOMPANYID,FPAYTYPE,FSERIALNUMBER,FEXCHANGERATE,FCREATERID,FCREATEDATE)
                values('SK'||to_char(now(),'YYYYMMDDHH24MISSMS'),@CustomerId,@Amount,@PaidDate,@AuditStatus,@Remarks,@AccountId,@CurrencyId,@CompanyId,@PayType,@SerialNumber,@ExchangeRate,@CreaterId,now()) returning FID",
                BaseDataDALHelper.P("@CustomerId", receiptModel.CustomerId), BaseDataDALHelper.P("@Amount", receiptModel.Amount ?? 0), BaseDataDALHelper.P("@AuditStatus", Transformation.ToInt(receiptModel.AuditStatus)),
                BaseDataDALHelper.P("@PaidDate", string.IsNullOrWhiteSpace(receiptModel.PaidDate) ? DateTime.Now : Transformation.ToDate(receiptModel.PaidDate)), BaseDataDALHelper.P("@Remarks", receiptModel.Remarks),
                BaseDataDALHelper.P("@AccountId", receiptModel.AccountId), BaseDataDALHelper.P("@CurrencyId", receiptModel.CurrencyId), BaseDataDALHelper.P("@CompanyId", receiptModel.CompanyId),
                BaseDataDALHelper.P("@PayType", receiptModel.PayType), BaseDataDALHelper.P("@SerialNumber", receiptModel.SerialNumber), BaseDataDALHelper.P("@ExchangeRate", receiptModel.ExchangeRate),
                BaseDataDALHelper.P("@CreaterId", receiptModel.CreaterId)).Tables[0];
            receiptId = dt.Rows.Count > 0 ? Convert.ToInt64(dt.Rows[0][0]) : 0;
            return receiptId > 0;
        }
    }
}
