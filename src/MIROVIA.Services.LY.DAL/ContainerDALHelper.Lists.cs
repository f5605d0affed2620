/*
 * Builds printable lists for containers (packing, customs, handover, unloading lists, bills of
 * lading and commercial invoices), changes container status flags with an operation log, and
 * imports actual cost amounts from Excel. Most print methods pass container numbers plus a column
 * list to QueryContainerRows. It quotes the numbers into an IN list, joins containers to their
 * waybills and customers, and hands the SQL to QueryListRows, which throws when nothing comes
 * back. The resulting DataTable goes to WriteListExcel or WriteListPdf, which write a timestamped
 * file under the configured export folder and return only the file name. SQL column aliases become
 * the printed headers, and ExportCommercialInvoice_DM also reads a column back by its alias.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using MIROVIA.Services.LY.DAL.JYWMS;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 柜子：装箱、报关、交接、卸柜清单，提单，商业发票；撤销装柜，通过/反通过，导入实付费用
    /// </summary>
    public static partial class ContainerDALHelper
    {
        #region 柜内运单清单
        /// <summary>
        /// 柜内运单的公共列（别名即表头）
        /// </summary>
        private const string WaybillColumns = "c.FINSIDENO \"柜号\",w.FNUMBER \"运单号\",cu.FNAME \"客户\",w.FGOODSNAME \"品名\",w.FQTY \"件数\",w.FWEIGHT \"重量(KG)\",w.FVOLUME \"体积(CBM)\"";

        /// <summary>
        /// 运单申报品名的列（T_SAL_WAYBILLDECLARE）
        /// </summary>
        private const string DeclareColumns = "d.GoodsName \"中文品名\",d.EName \"英文品名\",d.HsCode \"海关编码\",d.Qty \"数量\",d.UnitPrice \"单价\",d.Amount \"金额\"";

        /// <summary>
        /// This is an inner join, so waybills without declaration rows drop out of any list that
        /// uses it. A waybill with several declaration rows appears once per row, and its
        /// waybill-level columns repeat on each of those rows.
        /// </summary>
        private const string DeclareJoin = " join T_SAL_WAYBILLDECLARE d on d.WayBillId=w.FID";

        /// <summary>
        /// 按柜号查柜内运单：columns 为列，join 为附加的关联，tail 为分组、排序；没有运单时报错
        /// </summary>
        private static DataTable QueryContainerRows(List<string> insideNOs, string columns, string join = "", string tail = " order by c.FINSIDENO,w.FNUMBER")
        {
            // A null list is treated as empty and blank entries are dropped. Each number is
            // trimmed, single quotes inside it are doubled, and the result is wrapped in quotes;
            // for example ["A1 ", "", "O'K"] becomes 'A1','O''K'.
            string list = string.Join(",", (insideNOs ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => "'" + x.Trim().Replace("'", "''") + "'"));
            // The list is empty when the input is null, empty or all blank, so the method throws
            // before any query runs.
            if (list == "")
            {
                throw new Exception("请选择柜号");
            }
            // The extra join lands after the customer left join and before the where clause. The
            // tail is appended right after the IN list, so it must begin with a space. Aggregate
            // column lists need a group by in the tail that covers every non-aggregated column.
            // Customers are left-joined, so a waybill without a customer still shows with an empty
            // name. The other joins are inner joins, so a container with no waybills adds no rows.
            return QueryListRows(string.Format(@"select {0} from T_SAL_CONTAINER c join T_SAL_CONTAINER_W cw on cw.FCONTAINERID=c.FID join T_SAL_WAYBILL w on w.FID=cw.FWAYBILLID
 left join T_BD_CUSTOMER cu on cu.FID=w.FCUSTOMERID{1} where c.FINSIDENO in ({2}){3}", columns, join, list, tail));
        }

        /// <summary>
        /// Shared by the container query and the two queries keyed by shipping or waybill ids.
        /// Throwing on an empty result means no caller ever writes an empty file.
        /// </summary>
        private static DataTable QueryListRows(string sql)
        {
            // Only the first result table is used.
            DataTable dt = SqlHelper.Query(sql).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("没有可打印的运单");
            }
            return dt;
        }

        /// <summary>
        /// 写 Excel 到导出目录 ExportFilePath 下（标题、表头、明细、合计、页脚），返回文件名
        /// </summary>
        private static string WriteListExcel(UserSession userSession, string name, string title, DataTable dt, params string[] footers)
        {
            // Builds the name from the list name, the user id and a timestamp to the millisecond.
            // For example, "PackingList" for user 42 gives "PackingList_42_" plus 17 digits and
            // ".xlsx", so repeated exports by one user get distinct names unless they fall in the
            // same millisecond.
            string fileName = string.Format("{0}_{1}_{2}.xlsx", name, userSession.UserId, DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            // The path is the configured export folder plus a backslash and the file name. Footers
            // are passed as a list, which is empty when the caller gives none.
            ExcelHeper.ExportAccountStatement(fileoperate.LocalPath(ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath) + "\\" + fileName), title, dt, footers.ToList());
            return fileName;
        }

        /// <summary>
        /// 写 PDF 到导出目录 ExportFilePath 下（抬头各行，表头，每行一条明细），返回文件名
        /// </summary>
        private static string WriteListPdf(UserSession userSession, string name, DataTable dt, params string[] header)
        {
            // The PDF text is the caller's header lines first, then one line of column names, then
            // one line per data row, all joined with " | ".
            List<string> lines = header.ToList();
            lines.Add(string.Join(" | ", dt.Columns.Cast<DataColumn>().Select(x => x.ColumnName)));
            // DateTime values print as date only and everything else prints through ToString, so a
            // DBNull cell prints as an empty string.
            lines.AddRange(dt.Rows.Cast<DataRow>().Select(r => string.Join(" | ", r.ItemArray.Select(v => v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd") : v.ToString()))));
            string fileName = string.Format("{0}_{1}_{2}.pdf", name, userSession.UserId, DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            string path = fileoperate.LocalPath(ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath) + "\\" + fileName);
            // Creates the export folder if it is missing; this does nothing when the folder
            // already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            WayBillDALHelper.WriteTextPdf(path, lines);
            return fileName;
        }
        #endregion

        #region 提单
        /// <summary>
        /// 打印提单（骐盛）：柜号、提单号、装柜日期，按客户汇总票数、件数、重量、体积（PDF）
        /// </summary>
        public static string BillOfLading(UserSession userSession, InsideNOCollectionModel model)
        {
            // Produces one row per container, bill of lading number, loading date and customer.
            // count(1) counts the waybills in each group, and the loading date is formatted as
            // text in SQL.
            DataTable dt = QueryContainerRows(model.InsideNOCollection, "c.FINSIDENO \"柜号\",c.FLADINGNO \"提单号\",to_char(c.FLOADINGDATE,'YYYY-MM-DD') \"装柜日期\",cu.FNAME \"客户\",count(1) \"票数\",sum(w.FQTY) \"件数\",sum(w.FWEIGHT) \"重量(KG)\",sum(w.FVOLUME) \"体积(CBM)\"",
                "", " group by c.FINSIDENO,c.FLADINGNO,c.FLOADINGDATE,cu.FNAME order by c.FINSIDENO,cu.FNAME");
            // The header has three lines: the title, today's date and a blank line before the
            // column names.
            return WriteListPdf(userSession, "BillOfLading", dt, "提单 / BILL OF LADING", "日期: " + DateTime.Now.ToString("yyyy-MM-dd"), "");
        }
        #endregion

        #region 装箱单
        /// <summary>
        /// 打印装箱单：柜内运单明细
        /// </summary>
        public static string PrintCountingCabinetList(UserSession userSession, InsideNOCollectionModel model)
        {
            // Uses the default waybill columns and the default order by container number, then
            // waybill number.
            return WriteListExcel(userSession, "CountingCabinetList", "装箱单", QueryContainerRows(model.InsideNOCollection, WaybillColumns));
        }

        /// <summary>
        /// 打印装箱单（Exteam）：按柜号、客户汇总
        /// </summary>
        public static string PrintCountingCabinetList_WD(UserSession userSession, InsideNOCollectionModel model)
        {
            // Summarises per container and customer, with waybill count and total pieces, weight
            // and volume.
            DataTable dt = QueryContainerRows(model.InsideNOCollection, "c.FINSIDENO \"柜号\",cu.FNAME \"客户\",count(1) \"票数\",sum(w.FQTY) \"件数\",sum(w.FWEIGHT) \"重量(KG)\",sum(w.FVOLUME) \"体积(CBM)\"",
                "", " group by c.FINSIDENO,cu.FNAME order by c.FINSIDENO,cu.FNAME");
            return WriteListExcel(userSession, "CountingCabinetList", "装箱单", dt);
        }

        /// <summary>
        /// 打印装箱单（威达）：唛头、运单明细
        /// </summary>
        public static string PrintCountingCabinetList_WDNEW(UserSession userSession, InsideNOCollectionModel model)
        {
            // Sorts by marks and then waybill number, not by container, so waybills with the same
            // mark stay together even when several containers are selected.
            return WriteListExcel(userSession, "CountingCabinetList", "装箱单", QueryContainerRows(model.InsideNOCollection, "w.FMARKS \"唛头\"," + WaybillColumns, "", " order by w.FMARKS,w.FNUMBER"));
        }

        /// <summary>
        /// 打印运单体积清单（骐盛，集运PC客户端）：客户体积、确认体积
        /// </summary>
        public static string PrintWaybillVolumeList_QS(UserSession userSession, InsideNOCollectionModel model)
        {
            // Puts the customer volume, the recorded volume and the confirmed volume side by side
            // for each waybill.
            return WriteListExcel(userSession, "WaybillVolumeList", "运单体积清单", QueryContainerRows(model.InsideNOCollection,
                "c.FINSIDENO \"柜号\",w.FNUMBER \"运单号\",w.FQTY \"件数\",w.FCUSTOMERVOLUME \"客户体积\",w.FVOLUME \"体积(CBM)\",w.FCONFIRMVOLUME \"确认体积\""));
        }

        /// <summary>
        /// 打印装箱单（捷腾）：客户编号、收件人
        /// </summary>
        public static string PrintCountingCabinetList_HeSheng(UserSession userSession, InsideNOCollectionModel model)
        {
            // Puts the customer number before the shared waybill columns and appends the
            // consignee.
            return WriteListExcel(userSession, "CountingCabinetList", "装箱单", QueryContainerRows(model.InsideNOCollection, "cu.FNUMBER \"客户编号\"," + WaybillColumns + ",w.FConsignees \"收件人\""));
        }

        /// <summary>
        /// 打印装箱单（志通、松树、WQ、六象、泛亚）：唛头、收件地址、电话
        /// </summary>
        public static string PrintCountingCabinetList_ZT(UserSession userSession, InsideNOCollectionModel model)
        {
            // Marks come first and drive the sort order; address and phone are appended after the
            // shared columns.
            return WriteListExcel(userSession, "CountingCabinetList", "装箱单", QueryContainerRows(model.InsideNOCollection,
                "w.FMARKS \"唛头\"," + WaybillColumns + ",w.FAddress \"地址\",w.FTEL \"电话\"", "", " order by w.FMARKS,w.FNUMBER"));
        }

        /// <summary>
        /// 打印装箱单（东马、菲律宾测试）：PDF
        /// </summary>
        public static string PrintCountingCabinetList_DM(UserSession userSession, InsideNOCollectionModel model)
        {
            // PDF version of the plain waybill list, headed by a title line and a blank line.
            return WriteListPdf(userSession, "CountingCabinetList", QueryContainerRows(model.InsideNOCollection, WaybillColumns), "装箱单 / PACKING LIST", "");
        }

        /// <summary>
        /// 打印装箱单（Exteam）：提单号、运单明细
        /// </summary>
        public static string PrintCountingCabinetList_Exteam(UserSession userSession, InsideNOCollectionModel model)
        {
            // Adds the bill of lading number in front of the shared waybill columns and names the
            // file PackingList.
            return WriteListExcel(userSession, "PackingList", "装箱单", QueryContainerRows(model.InsideNOCollection, "c.FLADINGNO \"提单号\"," + WaybillColumns));
        }

        /// <summary>
        /// 打印出货装箱单（东马）：出货单（T_SAL_SHIPPING）内的运单
        /// </summary>
        public static string PrintCountingShippingList_DM(UserSession userSession, ExportShippingModel model)
        {
            // Selects by shipping ids rather than container numbers, so it calls QueryListRows
            // directly; it still throws when no rows are found. Rows are ordered by shipping id,
            // then waybill number.
            DataTable dt = QueryListRows(string.Format(@"select s.FAVIATIONMAINNO ""主单号"",w.FNUMBER ""运单号"",cu.FNAME ""客户"",w.FGOODSNAME ""品名"",w.FQTY ""件数"",w.FWEIGHT ""重量(KG)"",w.FVOLUME ""体积(CBM)""
 from T_SAL_SHIPPING s join T_SAL_SHIPPING_W sw on sw.FSHIPPINGID=s.FID join T_SAL_WAYBILL w on w.FID=sw.FWAYBILLID left join T_BD_CUSTOMER cu on cu.FID=w.FCUSTOMERID
 where s.FID in ({0}) order by s.FID,w.FNUMBER", CommonDALHelper.IdList(new[] { model.Ids })));
            return WriteListExcel(userSession, "CountingShippingList", "装箱单", dt);
        }
        #endregion

        #region 报关清单
        /// <summary>
        /// 打印报关清单：运单的申报品名
        /// </summary>
        public static string PrintCustomsDeclarationList(UserSession userSession, InsideNOCollectionModel model)
        {
            // Sorting by d.Id after the waybill number keeps each waybill's declaration lines in
            // the order of their stored ids.
            return WriteListExcel(userSession, "CustomsDeclarationList", "报关清单", QueryContainerRows(model.InsideNOCollection, "c.FINSIDENO \"柜号\",w.FNUMBER \"运单号\"," + DeclareColumns, DeclareJoin, " order by c.FINSIDENO,w.FNUMBER,d.Id"));
        }

        /// <summary>
        /// 打印报关清单（浚臣）：按海关编码、品名汇总
        /// </summary>
        public static string PrintCustomsDeclarationList_JC(UserSession userSession, InsideNOCollectionModel model)
        {
            // Sums quantity and amount by HS code and names across all selected containers. Unit
            // price is not listed because lines with different prices are merged into one row.
            return WriteListExcel(userSession, "CustomsDeclarationList", "报关清单", QueryContainerRows(model.InsideNOCollection,
                "d.HsCode \"海关编码\",d.GoodsName \"中文品名\",d.EName \"英文品名\",sum(d.Qty) \"数量\",sum(d.Amount) \"金额\"", DeclareJoin, " group by d.HsCode,d.GoodsName,d.EName order by d.HsCode,d.GoodsName"));
        }

        /// <summary>
        /// 打印报关清单（大管家）：客户、件数、重量
        /// </summary>
        public static string PrintCustomsDeclarationList_DGJ(UserSession userSession, InsideNOCollectionModel model)
        {
            // Waybill pieces and weight repeat on each declaration row of the same waybill,
            // because the declaration join yields one row per declared item.
            return WriteListExcel(userSession, "CustomsDeclarationList", "报关清单", QueryContainerRows(model.InsideNOCollection,
                "w.FNUMBER \"运单号\",cu.FNAME \"客户\",w.FQTY \"件数\",w.FWEIGHT \"重量(KG)\"," + DeclareColumns, DeclareJoin, " order by w.FNUMBER,d.Id"));
        }

        /// <summary>
        /// 打印报关清单（大马物流）：PDF
        /// </summary>
        public static string PrintCustomsDeclarationList_DM(UserSession userSession, InsideNOCollectionModel model)
        {
            // PDF version with waybill number and declaration columns only, headed by a bilingual
            // title and a blank line.
            return WriteListPdf(userSession, "CustomsDeclarationList", QueryContainerRows(model.InsideNOCollection, "w.FNUMBER \"运单号\"," + DeclareColumns, DeclareJoin, " order by w.FNUMBER,d.Id"), "报关清单 / CUSTOMS DECLARATION", "");
        }

        /// <summary>
        /// 打印报关清单（嘉迦）：提单号、申报品名
        /// </summary>
        public static string PrintCustomsDeclarationList_JAJA(UserSession userSession, InsideNOCollectionModel model)
        {
            // Same as the default customs list, plus the bill of lading number.
            return WriteListExcel(userSession, "CustomsDeclarationList", "报关清单", QueryContainerRows(model.InsideNOCollection,
                "c.FINSIDENO \"柜号\",c.FLADINGNO \"提单号\",w.FNUMBER \"运单号\"," + DeclareColumns, DeclareJoin, " order by c.FINSIDENO,w.FNUMBER,d.Id"));
        }
        #endregion

        #region 装箱单（打印装箱单）
        /// <summary>
        /// 打印装箱单：运单明细与唛头
        /// </summary>
        public static string PrintPackingList(UserSession userSession, InsideNOCollectionModel model)
        {
            // Shared waybill columns with the marks appended last, in the default sort order.
            return WriteListExcel(userSession, "PackingList", "装箱单", QueryContainerRows(model.InsideNOCollection, WaybillColumns + ",w.FMARKS \"唛头\""));
        }

        /// <summary>
        /// 打印装箱单（大管家）：申报品名
        /// </summary>
        public static string PrintPackingList_DGJ(UserSession userSession, InsideNOCollectionModel model)
        {
            // Weight and volume are waybill-level values, so they repeat on every declared item
            // row of that waybill.
            return WriteListExcel(userSession, "PackingList", "装箱单", QueryContainerRows(model.InsideNOCollection,
                "w.FNUMBER \"运单号\",d.GoodsName \"中文品名\",d.EName \"英文品名\",d.Qty \"数量\",w.FWEIGHT \"重量(KG)\",w.FVOLUME \"体积(CBM)\"", DeclareJoin, " order by w.FNUMBER,d.Id"));
        }

        /// <summary>
        /// 打印装箱单（嘉迦）：提单号、装柜日期
        /// </summary>
        public static string PrintPackingList_JAJA(UserSession userSession, InsideNOCollectionModel model)
        {
            // The loading date is formatted in SQL as YYYY-MM-DD text.
            return WriteListExcel(userSession, "PackingList", "装箱单", QueryContainerRows(model.InsideNOCollection,
                "c.FLADINGNO \"提单号\",to_char(c.FLOADINGDATE,'YYYY-MM-DD') \"装柜日期\"," + WaybillColumns));
        }

        /// <summary>
        /// 打印装箱单（六象）：按客户、品名汇总
        /// </summary>
        public static string PrintPackingList_LX(UserSession userSession, InsideNOCollectionModel model)
        {
            // Groups only by customer and goods name, so the same customer and goods in different
            // containers are merged into one row.
            return WriteListExcel(userSession, "PackingList", "装箱单", QueryContainerRows(model.InsideNOCollection,
                "cu.FNAME \"客户\",w.FGOODSNAME \"品名\",count(1) \"票数\",sum(w.FQTY) \"件数\",sum(w.FWEIGHT) \"重量(KG)\",sum(w.FVOLUME) \"体积(CBM)\"", "", " group by cu.FNAME,w.FGOODSNAME order by cu.FNAME,w.FGOODSNAME"));
        }

        /// <summary>
        /// 打印装箱单（东马）：收件人、电话、地址
        /// </summary>
        public static string PrintPackingList_Dongma(UserSession userSession, InsideNOCollectionModel model)
        {
            // Uses the English title "PACKING LIST" with the Chinese column aliases and appends
            // the consignee, phone and address.
            return WriteListExcel(userSession, "PackingList", "PACKING LIST", QueryContainerRows(model.InsideNOCollection,
                WaybillColumns + ",w.FConsignees \"收件人\",w.FTEL \"电话\",w.FAddress \"地址\""));
        }
        #endregion

        #region 交接单、卸柜清单
        /// <summary>
        /// 打印交接单（金边）：唛头、件数，交接双方签字
        /// </summary>
        public static string PrintJinbianHandoverList(UserSession userSession, InsideNOCollectionModel model)
        {
            // The three footers leave lines for the deliverer, the receiver and the date below the
            // table.
            return WriteListExcel(userSession, "JinbianHandoverList", "交接单", QueryContainerRows(model.InsideNOCollection,
                "c.FINSIDENO \"柜号\",w.FMARKS \"唛头\",w.FNUMBER \"运单号\",w.FQTY \"件数\",w.FConsignees \"收件人\",w.FTEL \"电话\""), "交货人：", "接收人：", "日期：");
        }

        /// <summary>
        /// 打印交接单：运单明细，交接双方签字
        /// </summary>
        public static string PrintHandoverList(UserSession userSession, InsideNOCollectionModel model)
        {
            // Only two signature footers are used here, with no date line.
            return WriteListExcel(userSession, "HandoverList", "交接单", QueryContainerRows(model.InsideNOCollection, WaybillColumns), "交货人：", "接收人：");
        }

        /// <summary>
        /// 打印卸柜清单（按运单Id）：柜号、唛头、件数、货架
        /// </summary>
        public static string PrintUnloadingList_LuTeSt(UserSession userSession, BatchWaybillModel model)
        {
            // The correlated subquery joins, comma-separated, every container number the waybill
            // is linked to. A waybill in no container gets a null, and one in two containers shows
            // both numbers.
            DataTable dt = QueryListRows(string.Format(@"select (select string_agg(c.FINSIDENO,',') from T_SAL_CONTAINER_W cw join T_SAL_CONTAINER c on c.FID=cw.FCONTAINERID where cw.FWAYBILLID=w.FID) ""柜号"",
 w.FNUMBER ""运单号"",w.FMARKS ""唛头"",cu.FNAME ""客户"",w.FQTY ""件数"",w.FWEIGHT ""重量(KG)"",w.FSHELFNO ""货架"" from T_SAL_WAYBILL w left join T_BD_CUSTOMER cu on cu.FID=w.FCUSTOMERID
 where w.FID in ({0}) order by w.FNUMBER", CommonDALHelper.IdList(model.WaybillIds)));
            return WriteListExcel(userSession, "UnloadingList", "卸柜清单", dt);
        }

        /// <summary>
        /// 打印卸柜清单（志通、松树、WQ、六象、泛亚）：按唛头汇总
        /// </summary>
        public static string PrintUnloadingList_ZT(UserSession userSession, InsideNOCollectionModel model)
        {
            // One row per container and mark, with waybill count and total pieces, weight and
            // volume.
            return WriteListExcel(userSession, "UnloadingList", "卸柜清单", QueryContainerRows(model.InsideNOCollection,
                "c.FINSIDENO \"柜号\",w.FMARKS \"唛头\",count(1) \"票数\",sum(w.FQTY) \"件数\",sum(w.FWEIGHT) \"重量(KG)\",sum(w.FVOLUME) \"体积(CBM)\"", "", " group by c.FINSIDENO,w.FMARKS order by c.FINSIDENO,w.FMARKS"));
        }

        /// <summary>
        /// 打印卸柜清单：运单明细、货架
        /// </summary>
        public static string PrintUnloadingList(UserSession userSession, InsideNOCollectionModel model)
        {
            // Adds the shelf number and remarks after the shared waybill columns.
            return WriteListExcel(userSession, "UnloadingList", "卸柜清单", QueryContainerRows(model.InsideNOCollection, WaybillColumns + ",w.FSHELFNO \"货架\",w.FREMARKS \"备注\""));
        }
        #endregion

        #region 商业发票
        /// <summary>
        /// 打印商业发票：柜内运单的申报品名与金额
        /// </summary>
        public static string PrintCommercialInvoiceList(UserSession userSession, ContainerModel model)
        {
            // Wraps the single container number in a list. A null or blank number therefore hits
            // the "please choose a container" error, and the number is repeated in the footer.
            DataTable dt = QueryContainerRows(new List<string> { model.InsideNO }, "w.FNUMBER \"运单号\",cu.FNAME \"客户\"," + DeclareColumns, DeclareJoin, " order by w.FNUMBER,d.Id");
            return WriteListExcel(userSession, "CommercialInvoice", "COMMERCIAL INVOICE", dt, "柜号：" + model.InsideNO);
        }

        /// <summary>
        /// 打印商业发票（旭晨、三达、铭盛、银合、利明、利昇、飞鸟、铭速）：按品名、单价汇总
        /// </summary>
        public static string PrintCommercialInvoiceList_XC(UserSession userSession, InsideNOCollectionModel model)
        {
            // Groups by English description, HS code and unit price, so one item sold at two
            // prices gives two rows. The footer lists the container numbers exactly as given,
            // without the trimming and blank removal the query applies.
            return WriteListExcel(userSession, "CommercialInvoice", "COMMERCIAL INVOICE", QueryContainerRows(model.InsideNOCollection,
                "d.EName \"DESCRIPTION\",d.HsCode \"HS CODE\",sum(d.Qty) \"QTY\",d.UnitPrice \"UNIT PRICE\",sum(d.Amount) \"AMOUNT\"", DeclareJoin, " group by d.EName,d.HsCode,d.UnitPrice order by d.EName,d.UnitPrice"),
                "柜号：" + string.Join(",", model.InsideNOCollection));
        }

        /// <summary>
        /// 导出商业发票（东马、菲律宾测试）：PDF
        /// </summary>
        public static string ExportCommercialInvoice_DM(UserSession userSession, ContainerModel model)
        {
            DataTable dt = QueryContainerRows(new List<string> { model.InsideNO }, "w.FNUMBER \"运单号\"," + DeclareColumns, DeclareJoin, " order by w.FNUMBER,d.Id");
            // Reads the "金额" alias from DeclareColumns, counts DBNull as 0 and formats the total
            // to two decimals; for example 12.5 and 3 give "15.50". Renaming that alias would
            // break this lookup.
            return WriteListPdf(userSession, "CommercialInvoice", dt, "商业发票 / COMMERCIAL INVOICE", "柜号: " + model.InsideNO,
                "合计金额: " + dt.Rows.Cast<DataRow>().Sum(r => r["金额"] is DBNull ? 0 : Convert.ToDecimal(r["金额"])).ToString("0.00"), "");
        }
        #endregion

        #region 撤销装柜、通过/反通过
        /// <summary>
        /// 装柜完成撤销装柜：完成装柜（待出柜）的柜子改回装柜中，写操作日志
        /// </summary>
        public static bool CancelLoading(UserSession userSession, string ids, string token)
        {
            // The result becomes true once any id's update reports success and stays false if none
            // does.
            bool result = false;
            // The id string is normalised by IdList, split on commas, and any "null" entries are
            // skipped.
            foreach (string id in CommonDALHelper.IdList(new[] { ids }).Split(',').Where(x => x != "null"))
            {
                OperationLogModel log = new OperationLogModel { UserId = userSession.UserId, BillId = id.ToLong(), TableName = "T_SAL_CONTAINER", OperateType = OperationLogType.Modify, Contents = "取消完成装柜" + (userSession.LoginType ?? "") };
                // The status condition leaves containers that are not in '待出柜' unchanged. Using |=
                // instead of || means every id is still processed after the first success.
                result |= CommonDALHelper.WriteOperateLog(log, "update T_SAL_CONTAINER set FSTATUS='装柜中' where FID=@Id and FSTATUS='待出柜'", new[] { new SqlParameter("@Id", id.ToLong()) });
            }
            return result;
        }

        /// <summary>
        /// 柜子通过/反通过：PassedType 为标志列（FISDECLARANT 报关，FISCLEARANCEPERSON 清关，FISDELIVER 派送），写操作日志
        /// </summary>
        public static bool PassedContainer(UserSession userSession, PassedModel passedModel)
        {
            // Same loop and result rule as CancelLoading: true if any container's update reports
            // success.
            bool result = false;
            foreach (string id in CommonDALHelper.IdList(new[] { passedModel.Ids }).Split(',').Where(x => x != "null"))
            {
                // The log text records the flag column and the new value, for example
                // "FISDELIVER=True".
                OperationLogModel log = new OperationLogModel { UserId = userSession.UserId, BillId = id.ToLong(), TableName = "T_SAL_CONTAINER", OperateType = OperationLogType.Modify, Contents = string.Format("{0}={1}", passedModel.PassedType, passedModel.IsPassed) };
                // The flag column name is placed straight into the SQL text; only the value and
                // the id are passed as parameters.
                result |= CommonDALHelper.WriteOperateLog(log, string.Format("update T_SAL_CONTAINER set {0}=@IsPassed where FID=@Id", passedModel.PassedType),
                    new[] { new SqlParameter("@IsPassed", passedModel.IsPassed), new SqlParameter("@Id", id.ToLong()) });
            }
            return result;
        }
        #endregion

        #region 导入实付费用
        /// <summary>
        /// 导入报关实付费用（第一行为表头；列：柜号、金额）
        /// </summary>
        public static bool ImportActualDeclarAmount(ImportFilePath importFilePath)
        {
            // Target column for declaration costs; the shared import does the reading and
            // validation.
            return ImportActualAmount(importFilePath, "FACTUALDECLARAMOUNT");
        }

        /// <summary>
        /// 导入清关实付费用（列：柜号、金额）
        /// </summary>
        public static bool ImportActualClearanceAmount(ImportFilePath importFilePath)
        {
            // Target column for clearance costs; the behaviour is identical to the declaration
            // import.
            return ImportActualAmount(importFilePath, "FACTUALCLEARANCEAMOUNT");
        }

        /// <summary>
        /// 导入派送实付费用（列：柜号、金额）
        /// </summary>
        public static bool ImportActualDeliveryAmount(ImportFilePath importFilePath)
        {
            // Target column for delivery costs; the behaviour is identical to the declaration
            // import.
            return ImportActualAmount(importFilePath, "FACTUALDELIVERYAMOUNT");
        }

        /// <summary>
        /// 读导入目录下的 Excel，按柜号写入实付费用列；柜号不存在时报错，全部不写
        /// </summary>
        private static bool ImportActualAmount(ImportFilePath importFilePath, string field)
        {
            // The configured import folder and the relative path are concatenated with no
            // separator added, so the relative path must carry any separator it needs.
            string filePath = fileoperate.LocalPath(string.Format("{0}{1}", ConfigHelper.GetConfigValue(ConfigKey.ImportFilePath), importFilePath.FilePath));
            // A blank path, a path outside the import folder and a missing file all give the same
            // "file not found" error.
            if (string.IsNullOrWhiteSpace(importFilePath.FilePath) || !fileoperate.InImportFolder(filePath) || !File.Exists(filePath))
            {
                throw new Exception("上传文件没找到");
            }
            // Reads the sheet at index 0; column 0 is taken as the container number and column 1
            // as the amount.
            DataTable dt = ExcelHelper.ReadExcelFileAll(filePath, 0);
            List<string> sql = new List<string>();
            List<SqlParameter> parameters = new List<SqlParameter>();
            foreach (DataRow row in dt.Rows)
            {
                string insideNO = row[0].ToString().Trim();
                // Each row is checked before any update runs, so one unknown or blank container
                // number throws and nothing is written.
                if (SqlHelper.Query("select 1 from T_SAL_CONTAINER where FINSIDENO=@InsideNO", new SqlParameter("@InsideNO", insideNO)).Tables[0].Rows.Count == 0)
                {
                    throw new Exception(string.Format("柜号{0}不存在", insideNO));
                }
                // Parameter names take the current statement count, read before the statement is
                // added. Row 0 uses @Amount0 and @InsideNO0, row 1 uses @Amount1 and @InsideNO1,
                // so each update matches its own parameters.
                parameters.Add(new SqlParameter("@Amount" + sql.Count, row[1].ToString().ToDecimal()));
                parameters.Add(new SqlParameter("@InsideNO" + sql.Count, insideNO));
                // The target column name is placed into the SQL text, while the values go through
                // parameters.
                sql.Add(string.Format("update T_SAL_CONTAINER set {0}=@Amount{1} where FINSIDENO=@InsideNO{1};", field, sql.Count));
            }
            // All updates run as one batch, in row order, so a container number listed twice keeps
            // the later amount. An empty sheet returns false without executing anything; otherwise
            // the result is true when the batch reports more than zero affected rows.
            return sql.Count > 0 && SqlHelper.ExecuteSQL(string.Join("", sql), parameters.ToArray()) > 0;
        }
        #endregion
    }
}
