using System.Collections.Generic;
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
        /// 查询银行账户（Ids：逗号分隔的Id，为空时查全部未禁用的）
        /// </summary>
        public static List<BankAccountModel> QueryBankAccount(BankAccountModel bankAccountModel, UserSession userSession)
        {
            string ids = BaseDataDALHelper.IdList(bankAccountModel.Ids);
            return Transformation.DataTableToList<BankAccountModel>(SqlHelper.Query("select FID,FBANKNAME BankName,FACCOUNTNAME AccountName,FACCOUNT Account from T_BD_BANKACCOUNT where FFORBIDSTATUS=0"
                + (ids == "" ? "" : " and FID in (" + ids + ")") + " order by FID").Tables[0]);
        }
    }
}
