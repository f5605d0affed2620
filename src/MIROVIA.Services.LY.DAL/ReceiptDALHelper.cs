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
            if (!string.IsNullOrWhiteSpace(receiptModel.SerialNumber)) sql.AppendFormat(" and FSERIALNUMBER='{0}'", receiptModel.SerialNumber.Replace("'", "''"));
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
        /// 修改水单：备注，记入所付运单
        /// </summary>
        public static bool ModifyReceipt(ReceiptModel receiptModel)
        {
            StringBuilder sql = new StringBuilder("update T_AR_RECEIPT set FREMARKS=coalesce(@Remarks,FREMARKS),FMODIFYDATE=now() where FID=@Id;");
            foreach (WaterListModel water in receiptModel.WaterList ?? new List<WaterListModel>())
            {
                sql.AppendFormat("insert into T_SAL_WAYBILL_R(FWAYBILLID,FRECEIPTID) values({0},@Id);", water.WayBillId);
            }
            return SqlHelper.ExecuteSQL(sql.ToString(), BaseDataDALHelper.P("@Remarks", receiptModel.Remarks), BaseDataDALHelper.P("@Id", (int)(receiptModel.Id ?? 0))) > 0;
        }
    }
}
