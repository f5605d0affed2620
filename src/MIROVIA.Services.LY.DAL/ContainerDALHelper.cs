/*
 * Lists a customer's containers that are ready for invoicing, lists that customer's waybills in
 * one container with their declared amounts, and writes a delivery invoice PDF from a supplied
 * waybill list. The two queries read the same container, container-waybill link and waybill
 * tables. The query results map straight into model lists through Transformation.DataTableToList.
 * The export does not query waybills itself: it prints whatever WayBillCollection the caller
 * passes in, which is usually the QuerySendInvoiceWaybillByContainer result. It returns only the
 * generated file name, and the file sits under the configured export folder.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using MIROVIA.Services.LY.DAL.JYWMS;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 柜子
    /// </summary>
    public static partial class ContainerDALHelper
    {
        /// <summary>
        /// 查询客户可导出发票的柜子：柜内有该客户的运单，且这些运单都已录入发票申报（T_SAL_WAYBILLDECLARE）
        /// </summary>
        public static List<ContainerModel> QueryInvoiceContainerByCustomer(ContainerModel model)
        {
            // The second NOT EXISTS wraps a NOT EXISTS, so a container qualifies only when none of
            // this customer's waybills in it lacks a declare row. For example, a container holding
            // waybill A (declared) and waybill B (not declared) is left out until B is declared.
            // The first EXISTS drops containers with no waybill of this customer at all.
            string sql = @"select c.FID Id,c.FINSIDENO InsideNO,c.FLADINGNO LadingNO,c.FLOADINGDATE LoadingDate from T_SAL_CONTAINER c
 where exists (select 1 from T_SAL_CONTAINER_W w join T_SAL_WAYBILL a on a.FID=w.FWAYBILLID where w.FCONTAINERID=c.FID and a.FCUSTOMERID=@CustomerId)
 and not exists (select 1 from T_SAL_CONTAINER_W w join T_SAL_WAYBILL a on a.FID=w.FWAYBILLID where w.FCONTAINERID=c.FID and a.FCUSTOMERID=@CustomerId
 and not exists (select 1 from T_SAL_WAYBILLDECLARE d where d.WayBillId=a.FID)) order by c.FID desc";
            return Transformation.DataTableToList<ContainerModel>(SqlHelper.Query(sql, new SqlParameter("@CustomerId", model.CustomerId)).Tables[0]);
        }

        /// <summary>
        /// 查询客户在该柜号下的运单及发票申报金额
        /// </summary>
        public static List<ContainerWaybillModel> QuerySendInvoiceWaybillByContainer(ContainerModel model)
        {
            // The sub-select sums every declare row of the waybill; a waybill with no declare rows
            // gets a null DeclaredAmount, not 0.
            string sql = @"select a.FID Id,a.FNUMBER Number,a.FGOODSNAME GoodsName,a.FQTY Qty,a.FWEIGHT Weight,a.FVOLUME Volume,
 (select sum(d.Amount) from T_SAL_WAYBILLDECLARE d where d.WayBillId=a.FID) DeclaredAmount
 from T_SAL_CONTAINER c join T_SAL_CONTAINER_W w on w.FCONTAINERID=c.FID join T_SAL_WAYBILL a on a.FID=w.FWAYBILLID
 where c.FINSIDENO=@InsideNO and a.FCUSTOMERID=@CustomerId order by a.FNUMBER";
            return Transformation.DataTableToList<ContainerWaybillModel>(SqlHelper.Query(sql,
                new SqlParameter("@InsideNO", model.InsideNO), new SqlParameter("@CustomerId", model.CustomerId)).Tables[0]);
        }

        /// <summary>
        /// 导出柜子的派送发票（PDF，写在 ExportFilePath 下），返回文件名
        /// </summary>
        public static string ExportSendInvoice_DM(UserSession userSession, ContainerModel model)
        {
            // Takes the first column of the first matching row; if the customer is missing this is
            // null, and the header line then reads "客户: " with nothing after it.
            object customer = SqlHelper.Query("select FNAME from T_BD_CUSTOMER where FID=@Id", new SqlParameter("@Id", model.CustomerId)).Tables[0].Rows.Cast<System.Data.DataRow>().Select(r => r[0]).FirstOrDefault();
            List<string> lines = new List<string> { "派送发票 / DELIVERY INVOICE", "柜号: " + model.InsideNO, "客户: " + customer, "日期: " + DateTime.Now.ToString("yyyy-MM-dd"), "",
                "运单号 | 品名 | 件数 | 重量(KG) | 体积(CBM) | 申报金额" };
            foreach (ContainerWaybillModel w in model.WayBillCollection)
            {
                // A null DeclaredAmount prints as 0.00, so undeclared waybills still appear with
                // an amount.
                lines.Add(string.Format("{0} | {1} | {2} | {3} | {4} | {5:0.00}", w.Number, w.GoodsName, w.Qty, w.Weight, w.Volume, w.DeclaredAmount ?? 0));
            }
            // Totals use the same null-to-zero rule. For example, Qty 3 and null with amounts 12.5
            // and null give "2 票, 3 件, 申报金额 12.50".
            lines.Add(string.Format("合计: {0} 票, {1} 件, 申报金额 {2:0.00}", model.WayBillCollection.Count, model.WayBillCollection.Sum(w => w.Qty ?? 0), model.WayBillCollection.Sum(w => w.DeclaredAmount ?? 0)));
            // A 32-hex-digit GUID makes the name unique. The extension comes from ExportType
            // (default "pdf") after backslashes and invalid file-name characters are removed, so
            // "../pdf" becomes "..pdf".
            string fileName = Guid.NewGuid().ToString("N") + "." + string.Concat((model.ExportType ?? "pdf").Where(ch => ch != '\\' && Array.IndexOf(Path.GetInvalidFileNameChars(), ch) < 0));
            string path = fileoperate.LocalPath(ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath) + "\\" + fileName);
            // Creates the export folder if it does not exist yet, so the first export does not
            // fail on a missing directory.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            WayBillDALHelper.WriteTextPdf(path, lines);
            return fileName;
        }
    }
}
