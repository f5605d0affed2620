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
    public static class ContainerDALHelper
    {
        /// <summary>
        /// 查询客户可导出发票的柜子：柜内有该客户的运单，且这些运单都已录入发票申报（T_SAL_WAYBILLDECLARE）
        /// </summary>
        public static List<ContainerModel> QueryInvoiceContainerByCustomer(ContainerModel model)
        {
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
            object customer = SqlHelper.Query("select FNAME from T_BD_CUSTOMER where FID=@Id", new SqlParameter("@Id", model.CustomerId)).Tables[0].Rows.Cast<System.Data.DataRow>().Select(r => r[0]).FirstOrDefault();
            List<string> lines = new List<string> { "派送发票 / DELIVERY INVOICE", "柜号: " + model.InsideNO, "客户: " + customer, "日期: " + DateTime.Now.ToString("yyyy-MM-dd"), "",
                "运单号 | 品名 | 件数 | 重量(KG) | 体积(CBM) | 申报金额" };
            foreach (ContainerWaybillModel w in model.WayBillCollection)
            {
                lines.Add(string.Format("{0} | {1} | {2} | {3} | {4} | {5:0.00}", w.Number, w.GoodsName, w.Qty, w.Weight, w.Volume, w.DeclaredAmount ?? 0));
            }
            lines.Add(string.Format("合计: {0} 票, {1} 件, 申报金额 {2:0.00}", model.WayBillCollection.Count, model.WayBillCollection.Sum(w => w.Qty ?? 0), model.WayBillCollection.Sum(w => w.DeclaredAmount ?? 0)));
            string fileName = Guid.NewGuid().ToString("N") + "." + (model.ExportType ?? "pdf");
            string path = fileoperate.LocalPath(ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath) + "\\" + fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            WritePdf(path, lines);
            return fileName;
        }

        /// <summary>
        /// 写单页 PDF：每行一段文字，以 STSong-Light（UniGB-UCS2-H）显示中文
        /// </summary>
        private static void WritePdf(string path, List<string> lines)
        {
            StringBuilder content = new StringBuilder("BT /F1 10 Tf 40 800 Td 16 TL\n");
            foreach (string line in lines)
            {
                content.Append("<" + string.Concat(line.Select(ch => ((int)ch).ToString("X4"))) + "> Tj T*\n");
            }
            content.Append("ET");
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
                "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream",
                "<< /Type /Font /Subtype /Type0 /BaseFont /STSong-Light /Encoding /UniGB-UCS2-H /DescendantFonts [<< /Type /Font /Subtype /CIDFontType0 /BaseFont /STSong-Light /CIDSystemInfo << /Registry (Adobe) /Ordering (GB1) /Supplement 2 >> >>] >>"
            };
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.AppendFormat("{0} 0 obj\n{1}\nendobj\n", i + 1, objects[i]);
            }
            int xref = pdf.Length;
            pdf.AppendFormat("xref\n0 {0}\n0000000000 65535 f \n", objects.Length + 1);
            offsets.ForEach(o => pdf.AppendFormat("{0:D10} 00000 n \n", o));
            pdf.AppendFormat("trailer\n<< /Size {0} /Root 1 0 R >>\nstartxref\n{1}\n%%EOF\n", objects.Length + 1, xref);
            File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
        }
    }
}
