/*
 * Produces container documents such as delivery lists, packing lists, delivery notices and payment
 * requests as xlsx or PDF files, and also completes loading and clears document numbers. Every
 * waybill document reads the same join from container to link row to waybill to customer. A
 * DocumentWhere overload turns the caller's model into a WHERE clause. WriteDocument builds the
 * SELECT from "expression alias" column constants, adds totals and GROUP BY when grouping, and
 * throws when there are no rows. WriteTable then writes the file under the configured export path
 * and returns its address. Most public export methods differ only in file prefix and column list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using MIROVIA.Services.LY.DAL.JYWMS;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 柜子单据：装柜、派送单、装箱清单、派送通知、付款申请、单号重置
    /// </summary>
    public static partial class ContainerDALHelper
    {
        #region 单据列
        /// <summary>
        /// Inner joins mean a container with no linked waybills contributes no rows. The customer
        /// is left-joined, so a waybill without a customer still appears with an empty 客户. The
        /// surrounding spaces let the string be concatenated directly.
        /// </summary>
        private const string DocumentFrom = @" from T_SAL_CONTAINER c join T_SAL_CONTAINER_W cw on cw.FCONTAINERID=c.FID join T_SAL_WAYBILL a on a.FID=cw.FWAYBILLID
            left join T_BD_CUSTOMER cu on cu.FID=a.FCUSTOMERID ";
        /// <summary>
        /// Each constant is "expression alias". WriteDocument takes the text before the last space
        /// as the GROUP BY expression, so an alias must not contain a space. For example, "a.FMARKS
        /// 唛头" groups by a.FMARKS.
        /// </summary>
        private const string InsideNo = "c.FINSIDENO 柜号", LadingNo = "c.FLADINGNO 提单号", Number = "a.FNUMBER 运单号", Marks = "a.FMARKS 唛头", Customer = "cu.FNAME 客户",
            Goods = "a.FGOODSNAME 品名", Consignee = "a.FConsignees 收件人", Tel = "a.FTEL 电话", Address = "a.FAddress 地址", Postcode = "a.FPostcode 邮编",
            TrackNo = "a.FTRACKNO 快递单号", IONo = "a.FIONO IO号", DONo = "a.FDONO DO号", SendRemark = "a.FPSREMARKS 派送备注", CustNo = "a.FCUSTNUMER 客户单号",
            Qty = "a.FQTY 件数", Weight = "a.FWEIGHT 重量", Volume = "a.FVOLUME 体积";
        /// <summary>
        /// These totals are appended only to grouped queries, and each one is computed per distinct
        /// combination of the chosen columns.
        /// </summary>
        private const string Totals = "count(*) 票数,sum(a.FQTY) 件数,sum(a.FWEIGHT) 重量,sum(a.FVOLUME) 体积";
        #endregion

        #region 条件
        /// <summary>
        /// Id 列表（非数字按 0）
        /// </summary>
        private static string DocumentIds(IEnumerable<string> ids)
        {
            // Only a null input gives an empty list. Splitting an empty string still yields one
            // element, "", which is converted like any other entry.
            List<long> list = (ids ?? new List<string>()).Select(i => i.ToLong()).ToList();
            // An empty list becomes "0" so the "in (...)" clause the callers build is never empty.
            return list.Count == 0 ? "0" : string.Join(",", list);
        }

        /// <summary>
        /// 按柜号或柜子 Id
        /// </summary>
        private static string DocumentWhere(InsideNOCollectionModel model)
        {
            // Container numbers take priority over ids. Single quotes are doubled so each number
            // can sit inside a SQL literal; for example, A1 and B'2 become c.FINSIDENO in
            // ('A1','B''2').
            if (model.InsideNOCollection != null && model.InsideNOCollection.Count > 0)
            {
                return string.Format("c.FINSIDENO in ('{0}')", string.Join("','", model.InsideNOCollection.Select(n => (n ?? "").Replace("'", "''"))));
            }
            return string.Format("c.FID in ({0})", DocumentIds(model.IdCollection));
        }

        /// <summary>
        /// This overload only knows ids, so documents built from BatchOperateById always select
        /// containers by FID.
        /// </summary>
        private static string DocumentWhere(BatchOperateById model)
        {
            return string.Format("c.FID in ({0})", DocumentIds(model.IdCollection));
        }

        /// <summary>
        /// 派送单：指定运单时按运单，否则按柜号（无柜号按柜子 Id）
        /// </summary>
        private static string DocumentWhere(ContainerModel model)
        {
            // Selected waybills are used only when no container number is given and the collection
            // is not empty; a container number overrides any waybill selection.
            if (string.IsNullOrEmpty(model.InsideNO) && model.WayBillCollection != null && model.WayBillCollection.Count > 0)
            {
                return string.Format("a.FID in ({0})", DocumentIds(model.WayBillCollection.Select(w => w.Id.ToStr())));
            }
            // Without a container number the model's Id selects the container, and with one the
            // quote-escaped number is matched exactly.
            return string.IsNullOrEmpty(model.InsideNO) ? "c.FID=" + StringHelper.ToLong(model.Id) : string.Format("c.FINSIDENO='{0}'", model.InsideNO.Replace("'", "''"));
        }
        #endregion

        #region 写文件
        /// <summary>
        /// 按条件查柜内运单：grouped 时 columns 为分组列（另加 Totals），否则为明细列；写入导出目录，返回文件地址；没有运单时报错
        /// </summary>
        private static string WriteDocument(string prefix, string title, string where, bool grouped, bool pdf, params string[] columns)
        {
            // For example, grouped with InsideNo and Marks this gives "select c.FINSIDENO
            // 柜号,a.FMARKS 唛头,count(*) 票数,... where ... group by c.FINSIDENO,a.FMARKS order by
            // 1,2". "order by 1,2" needs at least two selected columns; grouped queries always
            // have them because the totals are appended.
            string sql = "select " + string.Join(",", columns) + (grouped ? "," + Totals : "") + DocumentFrom + " where " + where
                + (grouped ? " group by " + string.Join(",", columns.Select(k => k.Substring(0, k.LastIndexOf(' ')))) : "") + " order by 1,2";
            DataTable dt = SqlHelper.Query(sql).Tables[0];
            // Throwing here means callers never receive a file address for an empty selection.
            if (dt.Rows.Count == 0)
            {
                throw new Exception("没有可导出的运单");
            }
            return WriteTable(prefix, title, dt, pdf);
        }

        /// <summary>
        /// 写 xlsx（标题、表头、明细、合计）到导出目录；pdf 时再转为 PDF，返回文件地址
        /// </summary>
        private static string WriteTable(string prefix, string title, DataTable dt, bool pdf)
        {
            // A millisecond timestamp plus six characters of a new Guid keeps names from colliding
            // when the same prefix is exported several times within one millisecond.
            string url = ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath) + "/" + prefix + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".xlsx";
            // The workbook is written to the local path mapped from the URL, while the URL itself
            // is what gets returned.
            ExcelHeper.ExportAccountStatement(fileoperate.LocalPath(url), title, dt, new List<string>());
            // For a PDF, the address comes from the conversion, not from the xlsx written above.
            return pdf ? ExcelHeper.TranferExcelToPDFFitPage(url) : url;
        }

        /// <summary>
        /// Delivery lists are always grouped, so even a column list containing the waybill number
        /// gives one row per distinct combination, each with totals.
        /// </summary>
        private static string SendList(ContainerModel model, string prefix, params string[] keys)
        {
            return WriteDocument(prefix, "派送单", DocumentWhere(model), true, false, keys);
        }

        /// <summary>
        /// Packing lists going into the container are ungrouped, giving one row per waybill with
        /// the listed columns.
        /// </summary>
        private static string CabinetList(InsideNOCollectionModel model, string prefix, params string[] columns)
        {
            return WriteDocument(prefix, "入柜装箱清单", DocumentWhere(model), false, false, columns);
        }

        /// <summary>
        /// Packing lists coming out of the container are grouped and select containers by id only.
        /// </summary>
        private static string StockList(BatchOperateById model, string prefix, params string[] keys)
        {
            return WriteDocument(prefix, "出柜装箱清单", DocumentWhere(model), true, false, keys);
        }
        #endregion

        #region 装柜
        /// <summary>
        /// 完成装柜：有运单的柜子改为待出柜，柜内运单改为已装柜
        /// </summary>
        public static bool FinishContainer(UserSession userSession, string ids, string token)
        {
            // The ids string goes through DocumentIds, so an empty string still becomes a
            // one-element list.
            string idList = DocumentIds((ids ?? "").Split(','));
            // Both statements run as one batch. A container moves to 待出柜 only if it is not already
            // in that status and has at least one linked waybill. Every waybill linked to any
            // listed container is set to 已装柜 regardless of its container's status.
            int count = SqlHelper.ExecuteSQL(string.Format(@"update T_SAL_CONTAINER c set FSTATUS='待出柜' where c.FID in ({0}) and isnull(c.FSTATUS,'')<>'待出柜'
                and exists(select 1 from T_SAL_CONTAINER_W cw where cw.FCONTAINERID=c.FID);
                update T_SAL_WAYBILL a set FSTATUS='已装柜',FMODIFIERID=@UserId,FMODIFYDATE=now() from T_SAL_CONTAINER_W cw where cw.FWAYBILLID=a.FID and cw.FCONTAINERID in ({0})", idList),
                new SqlParameter("@UserId", userSession.UserId));
            // This checks the combined count ExecuteSQL reports; when it is zero, nothing is
            // logged.
            if (count == 0)
            {
                return false;
            }
            // One log entry is written per requested id, including containers the first update
            // left unchanged.
            foreach (string id in idList.Split(','))
            {
                CommonDALHelper.WriteOperateLog(new OperationLogModel { UserId = userSession.UserId, BillId = id.ToLong(), TableName = "T_SAL_CONTAINER", OperateDate = DateTime.Now.ToString(),
                    OperateType = "完成装柜", Contents = "完成装柜，待出柜" });
            }
            return true;
        }
        #endregion

        #region 派送单
        /// <summary>
        /// 派送单（按唛头汇总）
        /// </summary>
        public static string ExportSendListToMarks(UserSession userSession, ContainerModel model) { return SendList(model, "SendList", InsideNo, Marks, Customer); }
        /// <summary>
        /// Like every variant here, this groups by the listed columns, so each row carries 票数, 件数,
        /// 重量 and 体积 for one distinct combination.
        /// </summary>
        public static string ExportSendListToMarks_ZX(UserSession userSession, ContainerModel model) { return SendList(model, "SendList_ZX", InsideNo, Marks, Customer, Goods); }
        public static string ExportSendListToMarks_XC(UserSession userSession, ContainerModel model) { return SendList(model, "SendList_XC", InsideNo, Marks, Consignee, Tel, Address); }
        public static string ExportSendListToMarks_MF(UserSession userSession, ContainerModel model) { return SendList(model, "SendList_MF", Marks, Customer, Consignee, Tel, Address); }
        public static string ExportSendListToMarks_LK(UserSession userSession, ContainerModel model) { return SendList(model, "SendList_LK", InsideNo, Marks, Address, Postcode); }
        public static string ExportSendListToMarks_HS(UserSession userSession, ContainerModel model) { return SendList(model, "SendList_HS", InsideNo, LadingNo, Marks, Customer); }
        public static string ExportSendListToMarks_QS(UserSession userSession, ContainerModel model) { return SendList(model, "SendList_QS", InsideNo, Marks, Customer, SendRemark); }
        public static string ExportSendListToMarks_Sanda(UserSession userSession, ContainerModel model) { return SendList(model, "SendList_Sanda", Marks, Goods, Consignee, Address); }
        public static string ExportSendListToMarks_ETA(UserSession userSession, ContainerModel model) { return SendList(model, "SendList_ETA", InsideNo, Marks, Customer, Postcode); }
        public static string ExportSendListToMarks_XH(UserSession userSession, ContainerModel model) { return SendList(model, "SendList_XH", InsideNo, Customer, Marks, Tel); }
        public static string ExportSendListToMarks_ST(UserSession userSession, ContainerModel model) { return SendList(model, "SendList_ST", InsideNo, Marks, Consignee, Address, SendRemark); }
        public static string ExportSendListToMarks_DY(UserSession userSession, ContainerModel model) { return SendList(model, "SendList_DY", InsideNo, Marks, Customer, Consignee, Tel); }
        public static string ExportSendListToMarks_DGJ(UserSession userSession, ContainerModel model) { return SendList(model, "SendList_DGJ", InsideNo, Number, Marks, Consignee, Tel, Address); }
        public static string ExportSendListToMarks_ZT(UserSession userSession, ContainerModel model) { return SendList(model, "SendList_ZT", InsideNo, Marks, Customer, IONo, DONo); }
        public static string ExportSendListToMarks_LX(UserSession userSession, ContainerModel model) { return SendList(model, "SendList_LX", InsideNo, Marks, Customer, Goods, Address); }
        public static string ExportSendListToMarks_Exteam(UserSession userSession, ContainerModel model) { return SendList(model, "SendList_Exteam", InsideNo, Marks, CustNo, Consignee); }
        public static string ExportSendListToMarks_DM(UserSession userSession, ContainerModel model) { return SendList(model, "SendList_DM", InsideNo, Number, Marks, TrackNo, Consignee, Address); }
        public static string ExportSendListToMarks_YC(UserSession userSession, ContainerModel model) { return SendList(model, "SendList_YC", InsideNo, Marks, Customer, Tel, Address); }
        public static string ExportSendListToMarks_SYD(UserSession userSession, ContainerModel model) { return SendList(model, "SendList_SYD", InsideNo, Number, Marks, Consignee, Tel, Address, Postcode); }
        public static string ExportSendListToMarks_CB(UserSession userSession, ContainerModel model) { return SendList(model, "SendList_CB", InsideNo, Marks, Goods); }
        public static string ExportSendListToMarks_WQ(UserSession userSession, ContainerModel model) { return SendList(model, "SendList_WQ", InsideNo, Marks, Customer, IONo); }
        public static string ExportSendListToMarks_ZY(UserSession userSession, ContainerModel model) { return SendList(model, "SendList_ZY", InsideNo, LadingNo, Marks, Consignee); }
        public static string ExportSendListToMarks_MINGSU(UserSession userSession, ContainerModel model) { return SendList(model, "SendList_MINGSU", InsideNo, Marks, Customer, TrackNo); }

        /// <summary>
        /// 派送单（按所选运单，每票一行）
        /// </summary>
        public static string ExportSendListToOrders(UserSession userSession, ContainerModel model) { return SendList(model, "SendList_Orders", InsideNo, Number, Marks, Consignee, Tel, Address); }

        /// <summary>
        /// 派送单（顺意达，按运单）
        /// </summary>
        public static string ExportSendListToMarks_SYD_ByWaybill(UserSession userSession, WayBillModel model)
        {
            // This selects one waybill directly by its id, without going through DocumentWhere.
            return WriteDocument("SendList_SYD", "派送单", "a.FID=" + StringHelper.ToLong(model.Id), true, false, InsideNo, Number, Marks, Consignee, Tel, Address, Postcode);
        }

        /// <summary>
        /// 派送单汇总（每柜每客户一行）
        /// </summary>
        public static string ExportSendListSummary(UserSession userSession, InsideNOCollectionModel model)
        {
            // Grouping by container and customer gives one row per customer in each container,
            // with totals.
            return WriteDocument("SendListSummary", "派送单汇总", DocumentWhere(model), true, false, InsideNo, Customer);
        }

        /// <summary>
        /// 派送通知（PDF：柜号、提单号、每票收件信息）
        /// </summary>
        public static string ExportBillOfLading(UserSession userSession, InsideNOCollectionModel model)
        {
            // This is ungrouped and converted to PDF, giving one row per waybill with consignee
            // details and piece count.
            return WriteDocument("BillOfLading", "派送通知", DocumentWhere(model), false, true, InsideNo, LadingNo, Number, Consignee, Tel, Address, Qty);
        }
        #endregion

        #region 装箱清单
        /// <summary>
        /// 入柜装箱清单（每票一行）
        /// </summary>
        public static string PrintCabinetList(UserSession userSession, InsideNOCollectionModel model) { return CabinetList(model, "CabinetList", InsideNo, Number, Marks, Goods, Qty, Weight, Volume); }
        /// <summary>
        /// Each variant lists one row per waybill with its own column set and writes xlsx through
        /// CabinetList.
        /// </summary>
        public static string PrintCabinetList_ZX(UserSession userSession, InsideNOCollectionModel model) { return CabinetList(model, "CabinetList_ZX", InsideNo, Number, Customer, Marks, Goods, Qty, Volume); }
        public static string PrintCabinetList_XC(UserSession userSession, InsideNOCollectionModel model) { return CabinetList(model, "CabinetList_XC", InsideNo, Marks, Number, Goods, Qty, Weight, Volume); }
        public static string PrintCabinetList_HS(UserSession userSession, InsideNOCollectionModel model) { return CabinetList(model, "CabinetList_HS", InsideNo, LadingNo, Number, Marks, Qty, Weight, Volume); }
        public static string PrintCabinetList_XH(UserSession userSession, InsideNOCollectionModel model) { return CabinetList(model, "CabinetList_XH", InsideNo, Number, Customer, Goods, Qty, Volume); }
        public static string PrintCabinetList_YC(UserSession userSession, InsideNOCollectionModel model) { return CabinetList(model, "CabinetList_YC", InsideNo, Number, Marks, Consignee, Qty, Weight, Volume); }
        public static string PrintCabinetList_DY(UserSession userSession, InsideNOCollectionModel model) { return CabinetList(model, "CabinetList_DY", InsideNo, Number, Marks, Customer, Goods, Qty, Weight, Volume); }
        public static string PrintCabinetList_ZT(UserSession userSession, InsideNOCollectionModel model) { return CabinetList(model, "CabinetList_ZT", InsideNo, Number, Marks, IONo, DONo, Qty, Volume); }
        public static string PrintCabinetList_ETA(UserSession userSession, InsideNOCollectionModel model) { return CabinetList(model, "CabinetList_ETA", InsideNo, Number, CustNo, Goods, Qty, Weight, Volume); }

        /// <summary>
        /// 入柜装箱清单（东马，PDF）
        /// </summary>
        public static string PrintCabinetList_DM(UserSession userSession, InsideNOCollectionModel model)
        {
            // This has the same detail rows as CabinetList but is written as PDF, so it calls
            // WriteDocument directly.
            return WriteDocument("CabinetList_DM", "入柜装箱清单", DocumentWhere(model), false, true, InsideNo, Number, Marks, TrackNo, Qty, Weight, Volume);
        }

        /// <summary>
        /// 出柜装箱清单（按客户、唛头汇总）
        /// </summary>
        public static string PrintStockList(UserSession userSession, BatchOperateById model) { return StockList(model, "StockList", InsideNo, Customer, Marks); }
        /// <summary>
        /// These are grouped lists that select containers by id through the BatchOperateById
        /// overload.
        /// </summary>
        public static string PrintStockList_HS(UserSession userSession, BatchOperateById model) { return StockList(model, "StockList_HS", InsideNo, LadingNo, Customer, Marks); }
        public static string PrintStockList_DONGMA(UserSession userSession, BatchOperateById model) { return StockList(model, "StockList_DONGMA", InsideNo, Marks, Consignee, Address); }
        /// <summary>
        /// Unlike the other packing-out lists, this one takes InsideNOCollectionModel, so it can
        /// select containers by number.
        /// </summary>
        public static string PrintStockList_WD(UserSession userSession, InsideNOCollectionModel model)
        {
            return WriteDocument("StockList_WD", "出柜装箱清单", DocumentWhere(model), true, false, InsideNo, Customer, Goods);
        }

        /// <summary>
        /// 点数清单（东马，PDF：按唛头汇总）
        /// </summary>
        public static string PrintCountingList_DM(UserSession userSession, BatchOperateById model)
        {
            // Grouping by container and marks gives one row per marks value with totals, written
            // as PDF.
            return WriteDocument("CountingList_DM", "点数清单", DocumentWhere(model), true, true, InsideNo, Marks);
        }

        /// <summary>
        /// 导出柜内运单
        /// </summary>
        public static string ExportWayBill(UserSession userSession, BatchOperateById model)
        {
            // This is an ungrouped export of every column constant except LadingNo, SendRemark,
            // CustNo and Postcode, one row per waybill.
            return WriteDocument("ContainerWayBill", "柜内运单", DocumentWhere(model), false, false, InsideNo, Number, Customer, Marks, Goods, Consignee, Tel, Address, TrackNo, IONo, DONo, Qty, Weight, Volume);
        }
        #endregion

        #region 付款申请
        /// <summary>
        /// 打印付款申请（PDF：申请单号、各柜费用、合计）
        /// </summary>
        public static string PrintPaymentRequest(UserSession userSession, PrintRequestPayment model)
        {
            // Fees are inner-joined, so a request with no fee rows returns nothing. Fee type and
            // container are left-joined, so a missing one leaves 费用 or 柜号 empty. Rows are listed
            // in fee FID order.
            DataTable dt = SqlHelper.Query(@"select p.FNUMBER 申请单号,c.FINSIDENO 柜号,t.FNAME 费用,f.FAMOUNT 金额 from T_BD_PAYMENTREQUEST p
                join T_SAL_CONTAINER_FEE f on f.FPAYMENTREQUESTID=p.FID left join T_BD_SUPPORTINFO t on t.FID=f.FFEETYPEID left join T_SAL_CONTAINER c on c.FID=f.FCONTAINERID
                where p.FID=@Id order by f.FID", new SqlParameter("@Id", StringHelper.ToLong(model.Id))).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("付款申请没有费用");
            }
            // Payment requests are always converted to PDF.
            return WriteTable("PaymentRequest", "付款申请", dt, true);
        }
        #endregion

        #region 重置单号
        /// <summary>
        /// 重置柜子的单号：提单号、外部单号，或柜内运单的 IO、DO 号
        /// </summary>
        public static bool RemoveNo(RemoveNoModel model, UserSession userSession)
        {
            string ids = DocumentIds((model.Ids ?? "").Split(','));
            string sql;
            // 提单 and 外部 clear a column on the containers themselves. IO and DO clear a column on
            // every waybill linked to those containers. Any other type throws before SQL runs.
            switch (model.NoType)
            {
                case "提单": sql = "update T_SAL_CONTAINER set FLADINGNO=null where FID in ({0})"; break;
                case "外部": sql = "update T_SAL_CONTAINER set FEXTERNALNO=null where FID in ({0})"; break;
                case "IO": sql = "update T_SAL_WAYBILL a set FIONO=null from T_SAL_CONTAINER_W cw where cw.FWAYBILLID=a.FID and cw.FCONTAINERID in ({0})"; break;
                case "DO": sql = "update T_SAL_WAYBILL a set FDONO=null from T_SAL_CONTAINER_W cw where cw.FWAYBILLID=a.FID and cw.FCONTAINERID in ({0})"; break;
                default: throw new Exception("不支持的单号类型");
            }
            // The ids are numeric text from DocumentIds. Unlike RemoveIODO, this statement does
            // not set the modifier or the modify time.
            return SqlHelper.ExecuteSQL(string.Format(sql, ids)) > 0;
        }

        /// <summary>
        /// 重置运单的 IO、DO 号
        /// </summary>
        public static bool RemoveIODO(RemoveIODOModel model, UserSession userSession)
        {
            // These ids are waybill ids, not container ids. Both IO and DO are cleared together,
            // and the user and time are stamped.
            return SqlHelper.ExecuteSQL(string.Format("update T_SAL_WAYBILL set FIONO=null,FDONO=null,FMODIFIERID=@UserId,FMODIFYDATE=now() where FID in ({0})", DocumentIds((model.Ids ?? "").Split(','))),
                new SqlParameter("@UserId", userSession.UserId)) > 0;
        }
        #endregion
    }
}
