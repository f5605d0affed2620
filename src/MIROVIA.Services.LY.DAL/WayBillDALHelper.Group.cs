/*
 * Handles batch relation updates, cost audit, the group-buying lifecycle and PDF labels for
 * waybills. The relation methods share RelateWayBills, which builds one numbered statement per
 * waybill so the whole selection runs as a single batch. Opening a group creates a master waybill
 * (FISCOMBINE=1), the group row and the first member row in one statement. Waybills join by
 * pointing FCOMBINENO and FGROUPID at that master, and a group can be deleted only while no
 * waybill references it. The label methods fetch rows through LabelWayBills, turn each row into
 * text lines and pass them to WriteLabelPdf, which saves 100 mm square pages under the export path
 * and returns the file's URL.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using MIROVIA.Services.LY.DAL.JYWMS;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using static MIROVIA.Services.LY.DAL.BaseDataDALHelper;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 运单：关联客户/业务员/品牌供应商、成本审核、拼团、拣货与唛头标签
    /// </summary>
    public static partial class WayBillDALHelper
    {
        #region 运单关联
        /// <summary>
        /// 运单关联客户：运单及其应收改为所选客户
        /// </summary>
        public static bool RelateCustomer(UserSession userSession, WayBillModels wayBillModels)
        {
            // The format is filled once per waybill with its index, so the fee row's customer
            // always changes in the same batch as the waybill's.
            return RelateWayBills(userSession, wayBillModels, w => w.CustomerId,
                "update T_SAL_WAYBILL set FCUSTOMERID=@V{0},FMODIFIERID=@UserId,FMODIFYDATE=now() where FID=@W{0};update T_SAL_WAYBILL_FEE set FCUSTOMERID=@V{0} where FWAYBILLID=@W{0};");
        }

        /// <summary>
        /// 运单关联客户（东马）：运单、应收及运单所含快递都改为所选客户
        /// </summary>
        public static bool RelateCustomer_DM(UserSession userSession, WayBillModels wayBillModels)
        {
            // The third statement reaches express records through T_SAL_WAYBILL_E, so every
            // express record packed in the waybill moves to the new customer as well.
            return RelateWayBills(userSession, wayBillModels, w => w.CustomerId,
                "update T_SAL_WAYBILL set FCUSTOMERID=@V{0},FMODIFIERID=@UserId,FMODIFYDATE=now() where FID=@W{0};update T_SAL_WAYBILL_FEE set FCUSTOMERID=@V{0} where FWAYBILLID=@W{0};"
                + "update T_SAL_DELIVERYEXPRESS set FCUSTOMERID=@V{0} where FID in (select FEXPRESSID from T_SAL_WAYBILL_E where FWAYBILLID=@W{0});");
        }

        /// <summary>
        /// 大贸运单关联品牌供应商
        /// </summary>
        public static bool RelateQuality(UserSession userSession, WayBillModels wayBillModels)
        {
            return RelateWayBills(userSession, wayBillModels, w => w.QualityId,
                "update T_SAL_WAYBILL set FQUALITYID=@V{0},FMODIFIERID=@UserId,FMODIFYDATE=now() where FID=@W{0};");
        }

        /// <summary>
        /// 运单绑定业务员
        /// </summary>
        public static bool RelateSaler(UserSession userSession, WayBillModels wayBillModels)
        {
            return RelateWayBills(userSession, wayBillModels, w => w.SalerId,
                "update T_SAL_WAYBILL set FSALERID=@V{0},FMODIFIERID=@UserId,FMODIFYDATE=now() where FID=@W{0};");
        }

        /// <summary>
        /// 逐单执行关联语句（{0} 为序号，@W 运单Id，@V 关联值），有更新即成功
        /// </summary>
        private static bool RelateWayBills(UserSession userSession, WayBillModels wayBillModels, Func<WayBillModel, object> value, string sqlFormat)
        {
            StringBuilder sql = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter> { P("@UserId", userSession.UserId) };
            int i = 0;
            // A null list counts as empty. The builder then stays empty and the method returns
            // false without touching the database.
            foreach (WayBillModel wayBill in wayBillModels.wayBills ?? new List<WayBillModel>())
            {
                // Each waybill appends one copy of sqlFormat with {0} replaced by its index. Two
                // waybills give statements using @V0/@W0 and @V1/@W1, which means four indexed
                // parameters plus the shared @UserId.
                sql.AppendFormat(sqlFormat, i);
                // A null waybill Id binds as 0.
                parameters.Add(P("@W" + i, wayBill.Id ?? 0));
                // The index is incremented only here, after both names are built, so a waybill's
                // @W and @V always carry the same number.
                parameters.Add(P("@V" + i++, value(wayBill)));
            }
            // The database is called only when at least one statement was built, and the method
            // succeeds if the batch reports any change.
            return sql.Length > 0 && SqlHelper.ExecuteSQL(sql.ToString(), parameters.ToArray()) > 0;
        }

        /// <summary>
        /// 审核（ForbidStatus=1）/反审核（0）运单成本
        /// </summary>
        public static bool AuditWaybillCost(UserSession userSession, ForbiddenModel forbiddenModel)
        {
            // An empty id list returns false without running the update.
            string ids = IdList(forbiddenModel.Ids);
            // Only the cost rows in T_SAL_WAYBILL_C change. ForbidStatus is stored as given, so 1
            // audits and 0 reverses the audit.
            return ids != "" && SqlHelper.ExecuteSQL(string.Format("update T_SAL_WAYBILL_C set FAUDITSTATUS=@Status,FAUDITORID=@UserId,FAUDITDATE=now() where FWAYBILLID in ({0})", ids),
                P("@Status", forbiddenModel.ForbidStatus), P("@UserId", userSession.UserId)) > 0;
        }
        #endregion

        #region 拼团
        /// <summary>
        /// A group counts as open while its status is 0 and its cutoff is unset or still in the
        /// future. Both the open-group lookup and joining use this, so a group past its cutoff
        /// cannot be joined even if its status is still 0. The fragment expects the group table to
        /// be aliased g.
        /// </summary>
        private const string OpenGroup = "g.FSTATUS=0 and (g.FCUTOFFTIME is null or g.FCUTOFFTIME>now())";

        /// <summary>
        /// 开团中的拼团（按目的地、渠道）
        /// </summary>
        public static List<TryFreightResultModel> QueryShippingChannelGroup(WayBillModel wayBillModel, UserSession userSession)
        {
            // MemberCount counts T_SAL_GROUPCUSTOMER rows, which include the leader row inserted
            // when the group is opened.
            StringBuilder sql = new StringBuilder(@"select g.FSHIPPINGCHANNELID ShippingChannelId,s.FNAME ShippingChannelName,g.FID GroupId,g.FGROUPNUMBER GroupNumber,g.FCUTOFFTIME CutOffTime,
                (select count(1) from T_SAL_GROUPCUSTOMER c where c.FGROUPID=g.FID) MemberCount
                from T_SAL_GROUPBUYING g left join T_BD_SHIPPINGCHANNELENTRY s on s.FID=g.FSHIPPINGCHANNELID where " + OpenGroup);
            // Each filter is added only for a positive id, yet both parameters are always bound,
            // as 0 when null, even when the SQL does not reference them.
            if (wayBillModel.PortId > 0) sql.Append(" and g.FPORTID=@PortId");
            if (wayBillModel.ShippingChannelId > 0) sql.Append(" and g.FSHIPPINGCHANNELID=@ShippingChannelId");
            // Groups closest to cutoff come first. In PostgreSQL's default ascending order, groups
            // with no cutoff come last.
            sql.Append(" order by g.FCUTOFFTIME,g.FID");
            return Transformation.DataTableToList<TryFreightResultModel>(SqlHelper.Query(sql.ToString(),
                P("@PortId", wayBillModel.PortId ?? 0), P("@ShippingChannelId", wayBillModel.ShippingChannelId ?? 0)).Tables[0]);
        }

        /// <summary>
        /// 开团：生成拼团主运单、拼团，团长为第一个参团客户（未指定团长时为开团人）
        /// </summary>
        public static bool AddGroup(GroupModel model)
        {
            // The CTE chain runs as one statement. w inserts the master waybill and returns its
            // FID, g inserts the group pointing at that FID, and the final insert makes the
            // group's customer its first member, so either all three rows exist or none do.
            // FOPENINGTIME falls back to now() when no opening time is given.
            string sql = @"with w as (insert into T_SAL_WAYBILL(FNUMBER,FCUSTOMERID,FSHIPPINGCHANNELID,FPORTID,FConsignees,FTEL,FAddress,FPostcode,FISCOMBINE,FCREATERID,FCREATEDATE)
                values(@GroupNumber,@CustomerId,@ShippingChannelId,@PortId,@Contact,@Tel,@Addr,@Postcode,1,@CreaterId,now()) returning FID),
                g as (insert into T_SAL_GROUPBUYING(FGROUPNUMBER,FCUSTOMERID,FWAYBILLID,FSHIPPINGCHANNELID,FPORTID,FOPENINGTIME,FCUTOFFTIME,FCONTACT,FADDR,FTEL,FPOSTCODE,FSTATUS,FCREATERID,FCREATEDATE)
                select @GroupNumber,@CustomerId,FID,@ShippingChannelId,@PortId,coalesce(@OpeningTime,now()),@CutOffTime,@Contact,@Addr,@Tel,@Postcode,0,@CreaterId,now() from w returning FID,FCUSTOMERID)
                insert into T_SAL_GROUPCUSTOMER(FGROUPID,FCUSTOMERID) select FID,FCUSTOMERID from g";
            // A blank group number becomes "PT" plus a millisecond timestamp; otherwise it is
            // trimmed. The same value becomes both the group number and the master waybill's
            // FNUMBER.
            return SqlHelper.ExecuteSQL(sql, GroupParameters(model).Concat(new[] {
                P("@GroupNumber", string.IsNullOrWhiteSpace(model.GroupNumber) ? "PT" + DateTime.Now.ToString("yyyyMMddHHmmssfff") : model.GroupNumber.Trim()),
                P("@CustomerId", model.CustomerId ?? model.CreaterId), P("@CreaterId", model.CreaterId) }).ToArray()) > 0;
        }

        /// <summary>
        /// 修改拼团（渠道、目的地、时间、收件信息），主运单同步
        /// </summary>
        public static bool ModifyGroup(GroupModel model)
        {
            // The second update syncs the master waybill by joining on the group's FWAYBILLID. A
            // null opening time keeps the stored value, but a null cutoff clears FCUTOFFTIME,
            // which under OpenGroup leaves the group open with no end.
            string sql = @"update T_SAL_GROUPBUYING set FSHIPPINGCHANNELID=@ShippingChannelId,FPORTID=@PortId,FOPENINGTIME=coalesce(@OpeningTime,FOPENINGTIME),FCUTOFFTIME=@CutOffTime,
                FCONTACT=@Contact,FADDR=@Addr,FTEL=@Tel,FPOSTCODE=@Postcode,FMODIFYDATE=now() where FID=@Id;
                update T_SAL_WAYBILL w set FSHIPPINGCHANNELID=@ShippingChannelId,FPORTID=@PortId,FConsignees=@Contact,FTEL=@Tel,FAddress=@Addr,FPostcode=@Postcode,FMODIFYDATE=now()
                from T_SAL_GROUPBUYING g where g.FID=@Id and w.FID=g.FWAYBILLID";
            return SqlHelper.ExecuteSQL(sql, GroupParameters(model).Concat(new[] { P("@Id", model.Id ?? 0) }).ToArray()) > 0;
        }

        /// <summary>
        /// Add and modify share these eight parameters, so both statements must use exactly these
        /// names.
        /// </summary>
        private static IEnumerable<SqlParameter> GroupParameters(GroupModel model)
        {
            return new[] { P("@ShippingChannelId", model.ShippingChannelId), P("@PortId", model.PortId), P("@OpeningTime", model.OpeningTime), P("@CutOffTime", model.CutOffTime),
                P("@Contact", model.Contact), P("@Addr", model.Addr), P("@Tel", model.Tel), P("@Postcode", model.Postcode) };
        }

        /// <summary>
        /// 设置拼团状态（0 开团中，1 已截团）
        /// </summary>
        public static bool ModifyGroupStatus(GroupModel model)
        {
            // A null Status binds as 0, which reopens the group. CreaterId is recorded as the
            // modifier.
            return SqlHelper.ExecuteSQL("update T_SAL_GROUPBUYING set FSTATUS=@Status,FMODIFIERID=@ModifierId,FMODIFYDATE=now() where FID=@Id",
                P("@Status", model.Status ?? 0), P("@ModifierId", model.CreaterId), P("@Id", model.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 运单参团（并入拼团主运单，客户加入参团客户；只能参加开团中的拼团）或退拼（IsQuit=1）
        /// </summary>
        public static bool JoinWaybillGroup(UserSession userSession, GroupModel model)
        {
            // When quitting, the waybill is unlinked only if it really belongs to this group. The
            // member cleanup runs afterwards, so its not-exists check no longer sees that waybill.
            // It then removes member rows for customers left with no waybill in the group, but
            // never the leader's row.
            string sql = model.IsQuit == 1
                ? @"update T_SAL_WAYBILL set FCOMBINENO=null,FGROUPID=null,FMODIFIERID=@UserId,FMODIFYDATE=now() where FID=@WayBillId and FGROUPID=@Id;
                    delete from T_SAL_GROUPCUSTOMER c where c.FGROUPID=@Id and c.FCUSTOMERID<>(select FCUSTOMERID from T_SAL_GROUPBUYING where FID=@Id)
                    and not exists(select 1 from T_SAL_WAYBILL w where w.FGROUPID=@Id and w.FCUSTOMERID=c.FCUSTOMERID)"
                : @"update T_SAL_WAYBILL w set FCOMBINENO=g.FWAYBILLID::varchar,FGROUPID=g.FID,FMODIFIERID=@UserId,FMODIFYDATE=now()
                    from T_SAL_GROUPBUYING g where g.FID=@Id and w.FID=@WayBillId and w.FID<>g.FWAYBILLID and " + OpenGroup + @";
                    insert into T_SAL_GROUPCUSTOMER(FGROUPID,FCUSTOMERID) select FGROUPID,FCUSTOMERID from T_SAL_WAYBILL w where w.FID=@WayBillId and w.FGROUPID=@Id
                    and w.FCUSTOMERID is not null and not exists(select 1 from T_SAL_GROUPCUSTOMER c where c.FGROUPID=@Id and c.FCUSTOMERID=w.FCUSTOMERID)";
            return SqlHelper.ExecuteSQL(sql, P("@UserId", userSession.UserId), P("@WayBillId", model.JoinWayBillId ?? 0), P("@Id", model.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 删除拼团（连同主运单、参团客户）；已有运单参团的不删
        /// </summary>
        public static bool DelGroup(GroupModel model)
        {
            // All three deletes repeat the same no-joined-waybill guard. Once any waybill is
            // linked, nothing is deleted and the method returns false. The group row goes last
            // because the master-waybill delete reads FWAYBILLID from it. The master itself has no
            // FGROUPID, so it does not block the guard.
            string sql = @"delete from T_SAL_GROUPCUSTOMER where FGROUPID=@Id and not exists(select 1 from T_SAL_WAYBILL where FGROUPID=@Id);
                delete from T_SAL_WAYBILL where FID=(select FWAYBILLID from T_SAL_GROUPBUYING where FID=@Id) and not exists(select 1 from T_SAL_WAYBILL where FGROUPID=@Id);
                delete from T_SAL_GROUPBUYING where FID=@Id and not exists(select 1 from T_SAL_WAYBILL where FGROUPID=@Id)";
            return SqlHelper.ExecuteSQL(sql, P("@Id", model.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 查询拼团（客户为团长或参团客户；业务员只查其客户开的团）
        /// </summary>
        public static List<GroupModel> QueryGroup(GroupModel model)
        {
            StringBuilder sql = new StringBuilder(@"select g.FID Id,g.FGROUPNUMBER GroupNumber,g.FCUSTOMERID CustomerId,c.FNAME CustomerName,g.FWAYBILLID WayBillId,g.FSHIPPINGCHANNELID ShippingChannelId,
                s.FNAME ShippingChannelName,g.FPORTID PortId,g.FOPENINGTIME OpeningTime,g.FCUTOFFTIME CutOffTime,g.FCONTACT Contact,g.FADDR Addr,g.FTEL Tel,g.FPOSTCODE Postcode,g.FSTATUS Status,
                c.FSALERID SalerId,g.FCREATERID CreaterId,g.FCREATEDATE CreateDate,(select count(1) from T_SAL_GROUPCUSTOMER gc where gc.FGROUPID=g.FID) MemberCount
                from T_SAL_GROUPBUYING g left join T_BD_CUSTOMER c on c.FID=g.FCUSTOMERID left join T_BD_SHIPPINGCHANNELENTRY s on s.FID=g.FSHIPPINGCHANNELID where 1=1");
            if (model.Id > 0) sql.Append(" and g.FID=@Id");
            // The number is wrapped in % wildcards, so it matches anywhere in the group number.
            if (!string.IsNullOrWhiteSpace(model.GroupNumber)) sql.Append(" and g.FGROUPNUMBER like @GroupNumber");
            // A customer sees both the groups it leads and the groups it has joined through a
            // member row.
            if (model.CustomerId > 0) sql.Append(" and (g.FCUSTOMERID=@CustomerId or g.FID in (select FGROUPID from T_SAL_GROUPCUSTOMER where FCUSTOMERID=@CustomerId))");
            if (model.SalerId > 0) sql.Append(" and c.FSALERID=@SalerId");
            // Status is filtered only when given, so 0 returns open groups, 1 returns closed
            // groups and null returns both.
            if (model.Status != null) sql.Append(" and g.FSTATUS=@Status");
            sql.Append(" order by g.FID desc");
            return Transformation.DataTableToList<GroupModel>(SqlHelper.Query(sql.ToString(), P("@Id", model.Id ?? 0), P("@GroupNumber", "%" + model.GroupNumber + "%"),
                P("@CustomerId", model.CustomerId ?? 0), P("@SalerId", model.SalerId ?? 0), P("@Status", model.Status ?? 0)).Tables[0]);
        }

        /// <summary>
        /// 拼团的参团运单（可按客户）
        /// </summary>
        public static List<V_WayBillModel> QueryGroupDetails(GroupModel model)
        {
            // Waybills are matched through FCOMBINENO against the master id as text, not through
            // FGROUPID. A CustomerId of 0 or null lists every member's waybills.
            string sql = @"select w.FID Id,w.FNUMBER Number,w.FCUSTOMERID CustomerId,w.FSTATUS Status,w.FGOODSNAME GoodsName,w.FQTY Qty,w.FWEIGHT Weight,w.FVOLUME Volume,w.FCREATEDATE CreateDate
                from T_SAL_WAYBILL w join T_SAL_GROUPBUYING g on w.FCOMBINENO=g.FWAYBILLID::varchar where g.FID=@Id and (@CustomerId=0 or w.FCUSTOMERID=@CustomerId) order by w.FID";
            return Transformation.DataTableToList<V_WayBillModel>(SqlHelper.Query(sql, P("@Id", model.Id ?? 0), P("@CustomerId", model.CustomerId ?? 0)).Tables[0]);
        }
        #endregion

        #region 标签
        /// <summary>
        /// 拣货标签：每票运单一页（运单号、客户、货架、件数、重量、所含快递），按货架排序；返回文件地址
        /// </summary>
        public static string ExportPickingLabel(UserSession userSession, BatchWaybillModel batchWaybillModel)
        {
            // Sorting by shelf number, then id, puts the pages in the order the shelves are
            // walked.
            DataTable dt = LabelWayBills(batchWaybillModel, "w.FSHELFNO,w.FID");
            // Each waybill gives five lines. WriteLabelPdf draws the first one, the PICKING line,
            // large and bold.
            return WriteLabelPdf("PickingLabel", dt.Rows.Cast<DataRow>().Select(r => new[] {
                "PICKING " + r["Number"], "Customer: " + r["CustomerNumber"] + " " + r["CustomerName"], "Shelf: " + r["ShelfNo"],
                "Qty: " + r["Qty"] + "  Weight: " + r["Weight"], "Express: " + r["ExpressNos"] }));
        }

        /// <summary>
        /// 唛头标签（H5）：每票运单按件数每件一页（唛头、运单号、目的地、第几件/共几件）；返回文件地址
        /// </summary>
        public static string PrintMarksLabel_h5(UserSession userSession, BatchWaybillModel batchWaybillModel)
        {
            DataTable dt = LabelWayBills(batchWaybillModel, "w.FID");
            return WriteLabelPdf("MarksLabel", dt.Rows.Cast<DataRow>().SelectMany(r => {
                // The page count comes from Qty, with at least one page. For example, Qty 3 gives
                // pages marked 1/3, 2/3 and 3/3, while a Qty below 1 gives a single page marked
                // 1/1.
                int qty = Math.Max(r["Qty"].ToInt(), 1);
                return Enumerable.Range(1, qty).Select(i => new[] { "" + r["Marks"], "" + r["Number"], "" + r["PortName"], i + "/" + qty });
            }));
        }

        private static DataTable LabelWayBills(BatchWaybillModel batchWaybillModel, string orderBy)
        {
            // A null id list counts as empty. An empty list becomes "in (null)", which matches no
            // row, so WriteLabelPdf gets no labels and returns "".
            string ids = IdList(string.Join(",", batchWaybillModel.WaybillIds ?? new List<string>()));
            // ExpressNos joins every express number packed in the waybill with commas, ordered by
            // express record id.
            return SqlHelper.Query(string.Format(@"select w.FNUMBER Number,c.FNUMBER CustomerNumber,c.FNAME CustomerName,w.FSHELFNO ShelfNo,w.FQTY Qty,w.FWEIGHT Weight,w.FMARKS Marks,p.FNAME PortName,
                (select string_agg(e.FEXPRESSNO,',' order by e.FID) from T_SAL_WAYBILL_E we join T_SAL_DELIVERYEXPRESS e on e.FID=we.FEXPRESSID where we.FWAYBILLID=w.FID) ExpressNos
                from T_SAL_WAYBILL w left join T_BD_CUSTOMER c on c.FID=w.FCUSTOMERID left join T_BD_SUPPORTINFO p on p.FID=w.FPORTID where w.FID in ({0}) order by {1}", ids == "" ? "null" : ids, orderBy)).Tables[0];
        }

        /// <summary>
        /// PDF 字体（含中文与拉丁字形，scripts 安装 fonts-arphic-gbsn00lp）
        /// </summary>
        internal const string PdfFont = "AR PL SungtiL GB";

        /// <summary>
        /// 单页 A4 PDF：每行一段文字，写到 localPath
        /// </summary>
        internal static void WriteTextPdf(string localPath, IEnumerable<string> lines)
        {
            using (PdfDocument document = new PdfDocument())
            {
                XFont font = new XFont(PdfFont, 10);
                using (XGraphics graphics = XGraphics.FromPdfPage(document.AddPage()))
                {
                    // Lines start 40 points from the top and step down 18 points each, all at x=40
                    // on the single page.
                    double y = 40;
                    foreach (string line in lines)
                    {
                        graphics.DrawString(line, font, XBrushes.Black, new XPoint(40, y));
                        y += 18;
                    }
                }
                document.Save(localPath);
            }
        }

        /// <summary>
        /// 标签 PDF（100mm×100mm，每项一页）写入导出目录；无内容时返回空
        /// </summary>
        private static string WriteLabelPdf(string prefix, IEnumerable<string[]> labels)
        {
            PdfDocument document = new PdfDocument();
            XFont font = new XFont(PdfFont, 12);
            foreach (string[] lines in labels)
            {
                // Each label's string array fills exactly one page, and the page is resized to 100
                // mm square before graphics are attached to it.
                PdfPage page = document.AddPage();
                page.Width = XUnit.FromMillimeter(100);
                page.Height = XUnit.FromMillimeter(100);
                using (XGraphics graphics = XGraphics.FromPdfPage(page))
                {
                    for (int i = 0; i < lines.Length; i++)
                    {
                        graphics.DrawString(lines[i], i == 0 ? new XFont(PdfFont, 16, XFontStyle.Bold) : font, XBrushes.Black, new XPoint(12, 30 + i * 24));
                    }
                }
            }
            // When there are no labels, no file is written and an empty string is returned.
            if (document.PageCount == 0)
            {
                return "";
            }
            // The name is the prefix, a millisecond timestamp and six characters of a new GUID, so
            // two exports in the same millisecond still get different files. The URL is returned,
            // and fileoperate.LocalPath maps it to the disk path that is written.
            string url = ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath) + "/" + prefix + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".pdf";
            string path = fileoperate.LocalPath(url);
            // The target directory is created first so that saving to a new export folder does not
            // fail.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            document.Save(path);
            return url;
        }
        #endregion
    }
}
