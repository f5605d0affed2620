/*
 * Handles group shipping. A leader's group has a parent waybill; each joining customer gets a
 * child waybill whose FCOMBINENO holds the parent's FID as text, and express parcels hang on the
 * child waybills. AddGroup creates the parent through WayBillDALHelper and marks it as waiting,
 * GetChildWayBill adds children with their fee rows, and InsertFExpressBill and the export methods
 * count or list children by matching FCOMBINENO. Picking status is set on child waybills only, and
 * the Excel exports all go through WriteGroupExcel.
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
    /// 拼团：团长发起拼团（主运单），参团客户各有一张子运单（FCOMBINENO 为主运单 FID），快递挂在子运单下
    /// </summary>
    public static class GroupDALHelper
    {
        /// <summary>
        /// 查询客户（团长或参团客户）参与的未成团（未截团）拼团
        /// </summary>
        public static List<GroupBuyingInfo> QueryCustomerGroup(GroupBuyingInfo groupBuyingInfo, UserSession userSession)
        {
            // Open groups are those with no cut-off time. The session user matches either as the
            // group's leader or through a member row, and MemberCount counts the member rows of
            // each group.
            string sql = @"select g.FID Id,w.FNUMBER GroupNumber,g.FWAYBILLID WayBillId,w.FSTATUS Status,g.FCUSTOMERID CustomerId,c.FNAME CustomerName,g.FCUTOFFTIME CutOffTime,
                (select count(1) from T_SAL_GROUPCUSTOMER m where m.FGROUPID=g.FID) MemberCount
                from T_SAL_GROUPBUYING g join T_SAL_WAYBILL w on w.FID=g.FWAYBILLID left join T_BD_CUSTOMER c on c.FID=g.FCUSTOMERID
                where g.FCUTOFFTIME is null and (g.FCUSTOMERID=@CustomerId or exists(select 1 from T_SAL_GROUPCUSTOMER m where m.FGROUPID=g.FID and m.FCUSTOMERID=@CustomerId))
                order by g.FID desc";
            // The customer filter comes from userSession.UserId.
            return Transformation.DataTableToList<GroupBuyingInfo>(SqlHelper.Query(sql, new SqlParameter("@CustomerId", userSession.UserId)).Tables[0]);
        }

        /// <summary>
        /// 发起拼团：主运单状态为待成团；成功返回 "true"
        /// </summary>
        public static string AddGroup(GroupBuyingModel groupBuyingModel, UserSession userSession)
        {
            // Without a number the group gets "PT" plus a 17-digit yyyyMMddHHmmssfff timestamp; a
            // supplied number is only trimmed.
            groupBuyingModel.GroupNumber = string.IsNullOrWhiteSpace(groupBuyingModel.GroupNumber) ? "PT" + DateTime.Now.ToString("yyyyMMddHHmmssfff") : groupBuyingModel.GroupNumber.Trim();
            groupBuyingModel.CreaterId = userSession.UserId;
            if (!WayBillDALHelper.AddGroup(groupBuyingModel))
            {
                return "发起拼团失败！";
            }
            // Only the parent waybill (FISCOMBINE=1) with this number is set to 待成团 and tied to
            // the session's company. Success is returned as the string "true", not as a bool.
            SqlHelper.ExecuteSQL("update T_SAL_WAYBILL set FSTATUS='待成团',FCOMPANYID=@CompanyId where FNUMBER=@GroupNumber and FISCOMBINE=1",
                new SqlParameter("@CompanyId", userSession.Company), new SqlParameter("@GroupNumber", groupBuyingModel.GroupNumber));
            return "true";
        }

        /// <summary>
        /// 为参团客户新建拼团子运单（运单号待定为空，挂在拼团主运单下）及其应收，返回子运单 FID
        /// </summary>
        public static GroupBuyingModel GetChildWayBill(string groupId, string customerId, UserSession userSession)
        {
            // One statement inserts the child waybill, copying status, channel, port and company
            // from the parent, then inserts its fee row as 待更新运费. The number is left empty, and
            // FCOMBINENO is the parent FID as text.
            DataTable dt = SqlHelper.Query(@"with w as (insert into T_SAL_WAYBILL(FNUMBER,FCUSTOMERID,FCOMBINENO,FSTATUS,FSHIPPINGCHANNELID,FPORTID,FCOMPANYID,FCREATERID,FCREATEDATE)
                select '',@CustomerId,f.FID::text,f.FSTATUS,f.FSHIPPINGCHANNELID,f.FPORTID,f.FCOMPANYID,@UserId,now() from T_SAL_GROUPBUYING g join T_SAL_WAYBILL f on f.FID=g.FWAYBILLID
                where g.FID=@GroupId returning FID),
                fee as (insert into T_SAL_WAYBILL_FEE(FWAYBILLID,FCUSTOMERID,FPAYMENTSTATUS,FCREATERID,FCREATEDATE) select FID,@CustomerId,'待更新运费',@UserId,now() from w)
                select FID from w", new SqlParameter("@CustomerId", customerId.ToLong()), new SqlParameter("@UserId", userSession.UserId),
                new SqlParameter("@GroupId", groupId.ToLong())).Tables[0];
            // When the group id does not exist the join yields no rows, so nothing is inserted and
            // the empty result is turned into an exception.
            if (dt.Rows.Count == 0)
            {
                throw new Exception("拼团不存在");
            }
            return new GroupBuyingModel { Id = groupId.ToLong(), CustomerId = customerId.ToLong(), WaybillId = dt.Rows[0]["FID"].ToLong() };
        }

        /// <summary>
        /// 拼团主运单的快递件数：各子运单所含快递合计
        /// </summary>
        public static void InsertFExpressBill(string fatherId)
        {
            long id = fatherId.ToLong();
            // The statistics row is ensured before the update, which writes only into an existing
            // row.
            WayBillDALHelper.InsertWayBillStatistics(id);
            // The parent's count is the number of parcel links across all its children. For
            // example, two children with 3 and 2 parcels store 5.
            SqlHelper.ExecuteSQL(@"update T_SAL_WAYBILL_STATISTICS set FEXPRESSBILL=(select count(1) from T_SAL_WAYBILL_E e join T_SAL_WAYBILL w on w.FID=e.FWAYBILLID
                where w.FCOMBINENO=@Id::text) where FWAYBILLID=@Id", new SqlParameter("@Id", id));
        }

        /// <summary>
        /// 拣货：快递（快递单号或 FID）所在的拼团子运单改为已拣货（customerId 为该客户）；customerId 为 0 时恢复未拣货
        /// </summary>
        public static HttpResponseModel UpdateGroupDataStatus(string expressNO, long customerId)
        {
            // Only child waybills (non-empty FCOMBINENO) are touched, and the parcel matches
            // either by express number or by its FID as text. customerId > 0 sets status 1 for
            // that customer's child. customerId 0 sets status 0 and, through @CustomerId=0,
            // matches the child of any customer.
            int count = SqlHelper.ExecuteSQL(@"update T_SAL_WAYBILL w set FPICKSTATUS=@Status,FMODIFYDATE=now() from T_SAL_WAYBILL_E e join T_SAL_DELIVERYEXPRESS d on d.FID=e.FEXPRESSID
                where e.FWAYBILLID=w.FID and isnull(w.FCOMBINENO,'')<>'' and (d.FEXPRESSNO=@No or d.FID::text=@No) and (@CustomerId=0 or w.FCUSTOMERID=@CustomerId)",
                new SqlParameter("@Status", customerId > 0 ? 1 : 0), new SqlParameter("@No", expressNO ?? ""), new SqlParameter("@CustomerId", customerId));
            return new HttpResponseModel { code = count > 0 ? HttpResponseCode.Success : HttpResponseCode.Fail, msg = count > 0 ? "修改拣货状态成功！" : "未找到该客户的拼团快递！" };
        }

        /// <summary>
        /// 导出拼团账单（各子运单的件数、重量、体积、费用、柜号），返回文件路径
        /// </summary>
        public static string ExportGroupBill(DataTable dtWayBillList, UserSession userSession)
        {
            // The 13 columns are copied in this order and then renamed by position from titles, so
            // both lists must change together.
            DataTable dt = dtWayBillList.DefaultView.ToTable(false, "Number", "CustomerName", "InsideNO", "ExternalNO", "QTY", "Weight", "Volume", "UnitPrice", "Freight", "OtherTotalCost", "TotalAmount", "Arrears", "PaymentStatus");
            string[] titles = { "运单号", "客户", "内部单号", "柜号", "件数", "重量", "体积", "单价", "运费", "其他费用", "合计", "欠款", "付款状态" };
            for (int i = 0; i < titles.Length; i++)
            {
                dt.Columns[i].ColumnName = titles[i];
            }
            // The title takes the parent number from the input table's fatherNumber column, not
            // from the copied columns, and falls back to an empty string when there are no rows.
            string fatherNumber = dtWayBillList.Rows.Count > 0 ? dtWayBillList.Rows[0]["fatherNumber"].ToString() : "";
            return WriteGroupExcel("拼团账单", "拼团账单 " + fatherNumber, dt, userSession);
        }

        /// <summary>
        /// 导出拼团账单（租户或客户的格式：每张子运单的客户、快递单号、件数、重量、应收）；无运单时返回空
        /// </summary>
        public static string ExportGroupBillCustom(string customerCode, string combineNo, UserSession userSession)
        {
            // combineNo is compared with FCOMBINENO, so it must be the parent FID as text. Express
            // numbers of each child are joined with commas in parcel FID order.
            DataTable dt = SqlHelper.Query(@"select w.FNUMBER 运单号,c.FNAME 客户,(select string_agg(d.FEXPRESSNO,',' order by d.FID) from T_SAL_WAYBILL_E e join T_SAL_DELIVERYEXPRESS d on d.FID=e.FEXPRESSID where e.FWAYBILLID=w.FID) 快递单号,
                w.FQTY 件数,w.FWEIGHT 重量,f.FTOTALAMOUNT 应收,f.FPAYMENTSTATUS 付款状态
                from T_SAL_WAYBILL w left join T_BD_CUSTOMER c on c.FID=w.FCUSTOMERID left join T_SAL_WAYBILL_FEE f on f.FWAYBILLID=w.FID
                where w.FCOMBINENO=@CombineNo order by w.FNUMBER", new SqlParameter("@CombineNo", combineNo ?? "")).Tables[0];
            // Special characters in the customer code are replaced by "_" in the file name only;
            // the sheet title keeps the raw code.
            return dt.Rows.Count == 0 ? "" : WriteGroupExcel("拼团账单_" + ExcelHeper.RemoveSpecialCharacter(customerCode ?? "", "_"), "拼团账单 " + customerCode, dt, userSession);
        }

        /// <summary>
        /// 导出团购订单货值统计表（拼团各子运单的申报货值、快递数）；无运单时返回空
        /// </summary>
        public static string ExportGroupBuyingGoodsValue(long groupFId, UserSession userSession)
        {
            // The group FID leads to the parent waybill, whose FID as text finds the children. A
            // missing declared value is reported as 0.
            DataTable dt = SqlHelper.Query(@"select w.FNUMBER 运单号,c.FNAME 客户,w.FGOODSNAME 品名,(select count(1) from T_SAL_WAYBILL_E e where e.FWAYBILLID=w.FID) 快递数,
                isnull(w.FTOTALDECLAREDVALUE,0) 货值 from T_SAL_GROUPBUYING g join T_SAL_WAYBILL w on w.FCOMBINENO=g.FWAYBILLID::text
                left join T_BD_CUSTOMER c on c.FID=w.FCUSTOMERID where g.FID=@Id order by w.FNUMBER", new SqlParameter("@Id", groupFId)).Tables[0];
            return dt.Rows.Count == 0 ? "" : WriteGroupExcel("团购订单货值统计表", "团购订单货值统计表", dt, userSession);
        }

        /// <summary>
        /// 写 Excel 到导出目录（标题、表头、明细、合计），返回其路径
        /// </summary>
        private static string WriteGroupExcel(string name, string title, DataTable dt, UserSession userSession)
        {
            // The file name is name_userId_timestamp.xlsx under the configured export folder,
            // joined with a backslash.
            string path = string.Format(@"{0}\{1}_{2}_{3}.xlsx", ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath), name, userSession.UserId, DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            // The workbook is written to fileoperate.LocalPath(path), but the method returns path
            // itself.
            ExcelHeper.ExportAccountStatement(fileoperate.LocalPath(path), title, dt, new List<string>());
            return path;
        }
    }
}
