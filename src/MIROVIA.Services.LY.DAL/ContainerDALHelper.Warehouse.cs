/*
 * Handles the destination side of containers: pushing container data to a delivery-warehouse HTTP
 * service and storing the numbers it returns, load and unload scan counts, container warehouse
 * status, and the waybill status chain from unloading through warehousing, outbound and sign-for.
 * It also covers attachments kept in T_BD_FILE with a zip download, splitting an amount across a
 * container's waybills, and Excel export through NPOI. The steps depend on order: a container must
 * be marked '已入仓' before its waybills can be unloaded, and a waybill must be '已卸柜' before it can
 * be warehoused. Most queries share CabinetJoin, and InsideNOList builds the quoted in list used
 * for batches of inside numbers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using MIROVIA.Services.LY.DAL.JYWMS;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 柜子：目的仓装卸扫描、入仓、卸柜、运单进出仓与签收，附件，出口分摊，推送派送仓/TT
    /// </summary>
    public static partial class ContainerDALHelper
    {
        /// <summary>
        /// One HttpClient is shared by every warehouse request, with a 30 second timeout.
        /// </summary>
        private static readonly HttpClient warehouseClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// 柜、柜内运单、运单的连接
        /// </summary>
        private const string CabinetJoin = " from T_SAL_CONTAINER c join T_SAL_CONTAINER_W cw on cw.FCONTAINERID=c.FID join T_SAL_WAYBILL w on w.FID=cw.FWAYBILLID";

        /// <summary>
        /// Id here is the link row's FID (cw.FID), not the waybill id. The Ids passed back into
        /// ContainerUnLoading and ContainerWaybillOutOfWarehouse are these link ids.
        /// </summary>
        private const string CabinetWaybillSelect = @"select cw.FID Id,c.FINSIDENO InsideNO,w.FID WayBillId,w.FNUMBER Number,w.FSTATUS Status,w.FQTY Qty,w.FWEIGHT Weight,w.FVOLUME Volume,
 cw.FREMARK Remark,w.FSHELFNO ShelfNo,cw.FUNLOADINGDATE UnLoadingDate" + CabinetJoin;

        /// <summary>
        /// 柜号列表（in 条件用）
        /// </summary>
        private static string InsideNOList(IEnumerable<string> insideNOs)
        {
            // Blank entries are dropped, the rest are trimmed and single quotes doubled, and each
            // is wrapped in quotes. For example, [" A1 ", "", "B'2"] becomes 'A1','B''2'.
            List<string> list = (insideNOs ?? new string[0]).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => "'" + s.Trim().Replace("'", "''") + "'").ToList();
            // An empty list returns "null", so "in (null)" matches no row instead of producing
            // invalid SQL.
            return list.Count == 0 ? "null" : string.Join(",", list);
        }

        #region 推送派送仓/TT
        /// <summary>
        /// 推送柜子信息到TT：所选运单所在的柜子连同柜内运单，写回TT单号
        /// </summary>
        public static bool BatchPushContainer_YH(BatchWaybillDeclare batchWaybillDeclare)
        {
            // Waybill ids come from DeclareCollection, with a null id counted as 0. Any container
            // holding at least one of them is pushed with all of its waybills.
            string ids = CommonDALHelper.IdList((batchWaybillDeclare.DeclareCollection ?? new List<WayBillDeclareModel>()).Select(d => (d.WayBillId ?? 0).ToString()));
            JObject answer = PostWarehouse("/deliverywarehouse/tt/push", ContainerData(string.Format("exists (select 1 from T_SAL_CONTAINER_W x where x.FCONTAINERID=c.FID and x.FWAYBILLID in ({0}))", ids)));
            // The {0} in the set text is filled with each item's index inside SetContainerNo.
            return SetContainerNo(answer, "FISPUSH_TT=1,FTTNO=@No{0}");
        }

        /// <summary>
        /// 批次同步派送仓：柜子连同柜内运单同步到派送仓，标记已同步
        /// </summary>
        public static bool SynchronizingContainerData(UserSession userSession, InsideNOCollectionModel model)
        {
            // The same list text drives both the push and the local flag, and the flag is written
            // only after PostWarehouse returns without throwing.
            string list = InsideNOList(model.InsideNOCollection);
            PostWarehouse("/deliverywarehouse/container/sync", ContainerData(string.Format("c.FINSIDENO in ({0})", list)));
            return SqlHelper.ExecuteSQL(string.Format("update T_SAL_CONTAINER set FISSYNC=1 where FINSIDENO in ({0})", list)) > 0;
        }

        /// <summary>
        /// 取消同步：派送仓取消该柜，标记未同步
        /// </summary>
        public static bool UnsynchronizingContainerData(UserSession userSession, InsideNOCollectionModel model)
        {
            string list = InsideNOList(model.InsideNOCollection);
            // The raw InsideNOCollection is sent as the body, while the local update uses the
            // cleaned list.
            PostWarehouse("/deliverywarehouse/container/unsync", model.InsideNOCollection);
            return SqlHelper.ExecuteSQL(string.Format("update T_SAL_CONTAINER set FISSYNC=0 where FINSIDENO in ({0})", list)) > 0;
        }

        /// <summary>
        /// 删除派送仓的柜子数据，标记未同步并清空派送仓单号
        /// </summary>
        public static bool DeleteContainerData(UserSession userSession, InsideNOCollectionModel model)
        {
            string list = InsideNOList(model.InsideNOCollection);
            PostWarehouse("/deliverywarehouse/container/delete", model.InsideNOCollection);
            // Clears FYHNO as well, which is the number written back by
            // SynchronizingContainerData_YH.
            return SqlHelper.ExecuteSQL(string.Format("update T_SAL_CONTAINER set FISSYNC=0,FYHNO=null where FINSIDENO in ({0})", list)) > 0;
        }

        /// <summary>
        /// 柜子推送到派送仓，写回派送仓单号
        /// </summary>
        public static bool SynchronizingContainerData_YH(UserSession userSession, InsideNOCollectionModel model)
        {
            // Pushes the named containers with their waybills. Each returned No is stored in
            // FYHNO.
            JObject answer = PostWarehouse("/deliverywarehouse/container/push", ContainerData(string.Format("c.FINSIDENO in ({0})", InsideNOList(model.InsideNOCollection))));
            return SetContainerNo(answer, "FYHNO=@No{0}");
        }

        /// <summary>
        /// 柜子及柜内运单（推送内容）
        /// </summary>
        private static List<object> ContainerData(string where)
        {
            // Left joins keep a container with no waybills as one row with null waybill columns.
            // If no container matches at all, the call throws before any request is sent.
            DataTable dt = SqlHelper.Query(@"select c.FINSIDENO,c.FLADINGNO,w.FNUMBER,w.FQTY,w.FWEIGHT,w.FVOLUME,w.FConsignees,w.FAddress from T_SAL_CONTAINER c
 left join T_SAL_CONTAINER_W cw on cw.FCONTAINERID=c.FID left join T_SAL_WAYBILL w on w.FID=cw.FWAYBILLID where " + where + " order by c.FID,w.FID").Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("没有可推送的柜子");
            }
            // Rows are grouped by inside number, and LadingNO is taken from the group's first row.
            // Rows with a null FNUMBER are dropped, so a container with no waybills is sent with
            // an empty WayBills list.
            return dt.Rows.Cast<DataRow>().GroupBy(r => r["FINSIDENO"].ToString()).Select(g => (object)new
            {
                InsideNO = g.Key,
                LadingNO = g.First()["FLADINGNO"].ToString(),
                WayBills = g.Where(r => r["FNUMBER"] != DBNull.Value).Select(r => new { Number = r["FNUMBER"], Qty = r["FQTY"], Weight = r["FWEIGHT"], Volume = r["FVOLUME"], Consignees = r["FConsignees"], Address = r["FAddress"] })
            }).ToList();
        }

        /// <summary>
        /// 请求派送仓（appSettings DeliveryWarehouse:BaseAddress），code 非 0 时抛出其 msg
        /// </summary>
        private static JObject PostWarehouse(string path, object body)
        {
            // The base address is read from configuration with any trailing slash removed; a
            // missing value leaves just the path.
            string url = (ConfigHelper.GetConfigValue("DeliveryWarehouse:BaseAddress") ?? "").TrimEnd('/') + path;
            // Blocks on .Result until the response arrives or the client timeout ends the call.
            using (HttpResponseMessage response = warehouseClient.PostAsync(url, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")).Result)
            {
                // The body is parsed as JSON whatever the HTTP status is. Success is decided only
                // by its code field being 0.
                JObject answer = JObject.Parse(response.Content.ReadAsStringAsync().Result);
                if (answer.Value<int>("code") != 0)
                {
                    throw new Exception(answer.Value<string>("msg"));
                }
                return answer;
            }
        }

        /// <summary>
        /// 按返回的 [{InsideNO, No}] 写回柜子
        /// </summary>
        private static bool SetContainerNo(JObject answer, string set)
        {
            // Builds one update per element of answer["data"]. Because the set text is part of the
            // format string, its {0} becomes the index. For example, two items give "...FYHNO=@No0
            // where FINSIDENO=@I0;...FYHNO=@No1 where FINSIDENO=@I1;".
            StringBuilder sql = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter>();
            int i = 0;
            foreach (JToken item in answer["data"])
            {
                sql.AppendFormat("update T_SAL_CONTAINER set " + set + " where FINSIDENO=@I{0};", i);
                parameters.Add(new SqlParameter("@No" + i, item.Value<string>("No")));
                parameters.Add(new SqlParameter("@I" + i++, item.Value<string>("InsideNO")));
            }
            // An empty data array returns false without touching the database.
            return i > 0 && SqlHelper.ExecuteSQL(sql.ToString(), parameters.ToArray()) > 0;
        }
        #endregion

        #region 装卸扫描
        /// <summary>
        /// 检查装柜信息：柜内运单的件数及已装车、已卸车扫描件数；传运单号时只查该运单（不在柜内则报错）
        /// </summary>
        public static List<ContainerLoadingModel> CheckContainerLoadingInfo(ContainerLoadingModel model, UserSession userSession)
        {
            // For each linked waybill, the two correlated counts give the scan rows recorded with
            // IsLoading 1 (load) and 2 (unload). The number filter is added only when a number is
            // given, though @Number is always passed.
            string sql = @"select c.FINSIDENO InsideNO,w.FNUMBER WayBillNumber,w.FQTY Qty,
 (select count(1) from T_SAL_CONTAINER_SCAN s where s.ContainerId=c.FID and s.WayBillId=w.FID and s.IsLoading=1) LoadingQty,
 (select count(1) from T_SAL_CONTAINER_SCAN s where s.ContainerId=c.FID and s.WayBillId=w.FID and s.IsLoading=2) UnLoadingQty" + CabinetJoin +
                " where c.FINSIDENO=@InsideNO" + (string.IsNullOrWhiteSpace(model.WayBillNumber) ? "" : " and w.FNUMBER=@Number") + " order by w.FNUMBER";
            List<ContainerLoadingModel> list = Transformation.DataTableToList<ContainerLoadingModel>(SqlHelper.Query(sql,
                new SqlParameter("@InsideNO", model.InsideNO ?? ""), new SqlParameter("@Number", (model.WayBillNumber ?? "").Trim())).Tables[0]);
            // An empty result throws. The message says either that the container has no waybills
            // or that this waybill is not in it.
            if (list.Count == 0)
            {
                throw new Exception(string.IsNullOrWhiteSpace(model.WayBillNumber) ? "柜子不存在或柜内没有运单" : string.Format("运单{0}不在柜子{1}中", model.WayBillNumber, model.InsideNO));
            }
            return list;
        }

        /// <summary>
        /// 装车（IsLoading=1）/卸车（IsLoading=2）扫描：每扫一次记一件，不能超过运单件数
        /// </summary>
        public static bool ContainerLoadingScan(ContainerLoadingModel model, UserSession userSession)
        {
            if (string.IsNullOrWhiteSpace(model.WayBillNumber))
            {
                throw new Exception("运单号不能为空");
            }
            // "2" means unload; any other value, including null, counts as load.
            int isLoading = model.IsLoading == "2" ? 2 : 1;
            // Reuses the check, so an unknown container or a waybill outside it throws here. [0]
            // is the single row for this number.
            ContainerLoadingModel item = CheckContainerLoadingInfo(model, userSession)[0];
            int scanned = (isLoading == 1 ? item.LoadingQty : item.UnLoadingQty) ?? 0;
            // Each scan inserts one row, capped at the waybill's Qty. With Qty 5, a fifth scan is
            // accepted (4 < 5) and a sixth is rejected. A null Qty counts as 0, so every scan is
            // rejected.
            if (scanned >= (item.Qty ?? 0))
            {
                throw new Exception(string.Format("运单{0}已扫描{1}件，已达件数", item.WayBillNumber, scanned));
            }
            // The insert selects the container and waybill ids through CabinetJoin, so it writes
            // nothing when the pair is not linked.
            return SqlHelper.ExecuteSQL("insert into T_SAL_CONTAINER_SCAN(ContainerId,WayBillId,IsLoading,CreaterId) select c.FID,w.FID,@IsLoading,@UserId" + CabinetJoin + " where c.FINSIDENO=@InsideNO and w.FNUMBER=@Number",
                new SqlParameter("@IsLoading", isLoading), new SqlParameter("@UserId", userSession.UserId), new SqlParameter("@InsideNO", model.InsideNO), new SqlParameter("@Number", model.WayBillNumber.Trim())) > 0;
        }
        #endregion

        #region 入仓、卸柜
        /// <summary>
        /// 查询待入库（未入仓）或待出仓（有已进仓运单）的柜子及其运单合计
        /// </summary>
        public static List<ContainerStorageModel> QueryContainerStorage(ContainerStorageModel model, UserSession userSession)
        {
            // The status "待出仓" lists containers holding at least one waybill in '已进仓'. Any other
            // value lists containers whose FWAREHOUSESTATUS is null or empty.
            string where = model.Status == "待出仓"
                ? " where exists (select 1 from T_SAL_CONTAINER_W x join T_SAL_WAYBILL y on y.FID=x.FWAYBILLID where x.FCONTAINERID=c.FID and y.FSTATUS='已进仓')"
                : " where coalesce(c.FWAREHOUSESTATUS,'')=''";
            if (!string.IsNullOrWhiteSpace(model.InsideNO))
            {
                where += " and c.FINSIDENO like @InsideNO";
            }
            // Left joins with group by c.FID keep empty containers, with WayBillCount 0 and null
            // sums.
            string sql = @"select c.FID Id,c.FINSIDENO InsideNO,c.FLADINGNO LadingNO,c.FWAREHOUSESTATUS WarehouseStatus,c.FSTORAGEDATE StorageDate,
 count(w.FID) WayBillCount,sum(w.FQTY) Qty,sum(w.FWEIGHT) Weight,sum(w.FVOLUME) Volume
 from T_SAL_CONTAINER c left join T_SAL_CONTAINER_W cw on cw.FCONTAINERID=c.FID left join T_SAL_WAYBILL w on w.FID=cw.FWAYBILLID" + where + " group by c.FID order by c.FID desc";
            // @InsideNO is always supplied; with no inside number it becomes "%%", which the where
            // clause does not reference.
            return Transformation.DataTableToList<ContainerStorageModel>(SqlHelper.Query(sql, new SqlParameter("@InsideNO", "%" + model.InsideNO + "%")).Tables[0]);
        }

        /// <summary>
        /// 柜子入库
        /// </summary>
        public static bool ContainerStorage(ContainerModel containerModel)
        {
            // Uses the container's CreaterId as the storing user.
            return StoreContainers(new[] { containerModel.InsideNO }, containerModel.CreaterId);
        }

        /// <summary>
        /// 柜子批量入仓
        /// </summary>
        public static bool CabinetStorage(UserSession userSession, InsideNOCollectionModel model)
        {
            return StoreContainers(model.InsideNOCollection, userSession.UserId);
        }

        /// <summary>
        /// 柜子入仓：已入仓的柜子不能再入仓
        /// </summary>
        private static bool StoreContainers(IEnumerable<string> insideNOs, long? userId)
        {
            // If any listed container already has a non-empty warehouse status, the whole batch
            // throws before any update. Otherwise all are set to '已入仓' with the current time and
            // the user.
            string list = InsideNOList(insideNOs);
            DataTable stored = SqlHelper.Query(string.Format("select FINSIDENO from T_SAL_CONTAINER where FINSIDENO in ({0}) and coalesce(FWAREHOUSESTATUS,'')<>''", list)).Tables[0];
            if (stored.Rows.Count > 0)
            {
                throw new Exception("柜子已入仓：" + string.Join(",", stored.Rows.Cast<DataRow>().Select(r => r[0])));
            }
            // With an empty list the in clause is "in (null)", so nothing is updated and the
            // result is false.
            return SqlHelper.ExecuteSQL(string.Format("update T_SAL_CONTAINER set FWAREHOUSESTATUS='已入仓',FSTORAGEDATE=now(),FSTORAGERID=@UserId where FINSIDENO in ({0})", list),
                new SqlParameter("@UserId", userId ?? 0)) > 0;
        }

        /// <summary>
        /// 待卸柜运单：传柜号则为该柜的，否则为所有已入仓柜子的
        /// </summary>
        public static List<CabinetWaybillModel> QueryContainerUnLoadingInfo(CabinetWaybillModel model, UserSession userSession)
        {
            // Only link rows with no unloading date are listed. Without an inside number, this
            // covers every container in '已入仓'; with one, that container regardless of its status.
            string sql = CabinetWaybillSelect + " where cw.FUNLOADINGDATE is null and " + (string.IsNullOrWhiteSpace(model.InsideNO) ? "c.FWAREHOUSESTATUS='已入仓'" : "c.FINSIDENO=@InsideNO") + " order by c.FID,w.FID";
            return Transformation.DataTableToList<CabinetWaybillModel>(SqlHelper.Query(sql, new SqlParameter("@InsideNO", model.InsideNO ?? "")).Tables[0]);
        }

        /// <summary>
        /// 批量修改柜内运单备注
        /// </summary>
        public static bool BatchModifyCabinetWaybillRemark(BatchCabinetWaybill model, UserSession userSession)
        {
            // Writes the same remark to every listed link row; a null remark becomes "".
            return SqlHelper.ExecuteSQL(string.Format("update T_SAL_CONTAINER_W set FREMARK=@Remark where FID in ({0})", CommonDALHelper.IdList(model.IdCollection)),
                new SqlParameter("@Remark", model.Remark ?? "")) > 0;
        }

        /// <summary>
        /// 卸柜：所选柜内运单（Ids），否则整柜
        /// </summary>
        public static bool ContainerUnLoading(CabinetWaybillModel model, UserSession userSession)
        {
            // Ids selects specific link rows; without Ids the whole container named by InsideNO is
            // unloaded.
            return UnloadWaybills(string.IsNullOrWhiteSpace(model.Ids) ? "c.FINSIDENO=@InsideNO" : string.Format("cw.FID in ({0})", CommonDALHelper.IdList(new[] { model.Ids })), "已卸柜", model.InsideNO);
        }

        /// <summary>
        /// 整柜卸载
        /// </summary>
        public static bool CabinetUnloading(UserSession userSession, InsideNOCollectionModel model)
        {
            // Whole containers; waybills become '已卸柜'. No InsideNO parameter is needed because the
            // list is inline.
            return UnloadWaybills(string.Format("c.FINSIDENO in ({0})", InsideNOList(model.InsideNOCollection)), "已卸柜", null);
        }

        /// <summary>
        /// 整柜卸载并签收（派送仓）
        /// </summary>
        public static bool YDCabinetUnloadingSige(UserSession userSession, InsideNOCollectionModel model)
        {
            // Same as CabinetUnloading, except that waybills go straight to '已签收'.
            return UnloadWaybills(string.Format("c.FINSIDENO in ({0})", InsideNOList(model.InsideNOCollection)), "已签收", null);
        }

        /// <summary>
        /// 卸下未卸的柜内运单（柜子须已入仓），运单改为给定状态；柜内运单全部卸完时柜子为已卸载
        /// </summary>
        private static bool UnloadWaybills(string where, string status, string insideNO)
        {
            // Both parameters are always supplied because the where fragment may or may not
            // reference @InsideNO.
            SqlParameter[] parameters = { new SqlParameter("@InsideNO", insideNO ?? ""), new SqlParameter("@Status", status) };
            // Collects the containers that still have links without an unloading date. If there
            // are none, the call throws.
            DataTable dt = SqlHelper.Query("select distinct c.FINSIDENO,c.FWAREHOUSESTATUS" + CabinetJoin + " where cw.FUNLOADINGDATE is null and " + where, parameters).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("没有待卸柜的运单");
            }
            // Any such container not in '已入仓' blocks the whole call and is listed in the error.
            string notStored = string.Join(",", dt.Rows.Cast<DataRow>().Where(r => r["FWAREHOUSESTATUS"].ToString() != "已入仓").Select(r => r["FINSIDENO"]));
            if (notStored != "")
            {
                throw new Exception("柜子未入仓：" + notStored);
            }
            // The waybill status is set first, while FUNLOADINGDATE is still null. The second
            // statement then stamps the date; reversing them would leave the first update matching
            // nothing. The third statement turns every '已入仓' container with no pending links, not
            // only those in this call, into '已卸载'.
            string sql = "update T_SAL_WAYBILL w set FSTATUS=@Status from T_SAL_CONTAINER_W cw join T_SAL_CONTAINER c on c.FID=cw.FCONTAINERID where w.FID=cw.FWAYBILLID and cw.FUNLOADINGDATE is null and " + where + ";"
                + "update T_SAL_CONTAINER_W cw set FUNLOADINGDATE=now() from T_SAL_CONTAINER c where c.FID=cw.FCONTAINERID and cw.FUNLOADINGDATE is null and " + where + ";"
                + "update T_SAL_CONTAINER c set FWAREHOUSESTATUS='已卸载' where c.FWAREHOUSESTATUS='已入仓' and not exists (select 1 from T_SAL_CONTAINER_W x where x.FCONTAINERID=c.FID and x.FUNLOADINGDATE is null);";
            return SqlHelper.ExecuteSQL(sql, parameters) > 0;
        }
        #endregion

        #region 运单进仓、出仓、签收
        /// <summary>
        /// 已卸柜的柜内运单进仓上架
        /// </summary>
        public static bool ContainerWaybillWarehousing(UserSession userSession, OnShelfModel model)
        {
            // Matches by waybill number, and only a waybill in '已卸柜' whose link has an unloading
            // date. It sets '已进仓' and the shelf number.
            int count = SqlHelper.ExecuteSQL(@"update T_SAL_WAYBILL w set FSTATUS='已进仓',FSHELFNO=@ShelfNo,FMODIFIERID=@UserId,FMODIFYDATE=now() from T_SAL_CONTAINER_W cw
 where cw.FWAYBILLID=w.FID and cw.FUNLOADINGDATE is not null and w.FSTATUS='已卸柜' and w.FNUMBER=@Number",
                new SqlParameter("@ShelfNo", model.ShelfNO ?? ""), new SqlParameter("@UserId", userSession.UserId), new SqlParameter("@Number", (model.Number ?? "").Trim()));
            // Zero updated rows means the waybill was not in that state, and this is reported as
            // an error rather than false.
            if (count == 0)
            {
                throw new Exception(string.Format("运单{0}不是已卸柜的柜内运单", model.Number));
            }
            return true;
        }

        /// <summary>
        /// 已进仓的柜内运单（Ids 为柜内运单Id）出仓
        /// </summary>
        public static bool ContainerWaybillOutOfWarehouse(UserSession userSession, CabinetWaybillModel model)
        {
            // Ids and Id are link row ids, merged into one in list. Only waybills in '已进仓' move to
            // '已出仓'.
            return SqlHelper.ExecuteSQL(string.Format(@"update T_SAL_WAYBILL w set FSTATUS='已出仓',FMODIFIERID=@UserId,FMODIFYDATE=now() from T_SAL_CONTAINER_W cw
 where cw.FWAYBILLID=w.FID and w.FSTATUS='已进仓' and cw.FID in ({0})", CommonDALHelper.IdList(new[] { model.Ids, model.Id.ToString() })), new SqlParameter("@UserId", userSession.UserId)) > 0;
        }

        /// <summary>
        /// 已进仓或已出仓的柜内运单签收，签收图片记入 T_BD_FILE（TYPE='SignFor'）
        /// </summary>
        public static bool ContainerWaybillSignFor(UserSession userSession, WaybillPhotoModel model)
        {
            // One parameter array serves both the check and the write; the check uses only @Id.
            SqlParameter[] parameters = { new SqlParameter("@Id", model.WayBillId ?? 0), new SqlParameter("@UserId", userSession.UserId), new SqlParameter("@FileUrl", model.FileUrl ?? "") };
            // The waybill must be linked to some container and be in '已进仓' or '已出仓'.
            if (SqlHelper.Query("select 1 from T_SAL_WAYBILL w join T_SAL_CONTAINER_W cw on cw.FWAYBILLID=w.FID where w.FID=@Id and w.FSTATUS in ('已进仓','已出仓')", parameters).Tables[0].Rows.Count == 0)
            {
                throw new Exception("运单不是已进仓或已出仓的柜内运单");
            }
            // FileUrl is split on commas, empty pieces are skipped, and the file name is the text
            // after the last slash. For example, "a/x.jpg,,b/y.png" adds two rows named x.jpg and
            // y.png.
            return SqlHelper.ExecuteSQL(@"update T_SAL_WAYBILL set FSTATUS='已签收',FMODIFIERID=@UserId,FMODIFYDATE=now() where FID=@Id;
 insert into T_BD_FILE(TABLEDATAID,FORTABLE,TYPE,FILENAME,FILEURL,CREATERID) select @Id,'T_SAL_WAYBILL','SignFor',regexp_replace(u,'^.*/',''),u,@UserId from unnest(string_to_array(@FileUrl,',')) u where u<>'';", parameters) > 0;
        }

        /// <summary>
        /// 运单（IdCollection 为运单Id）从已出仓或已签收返回到已进仓
        /// </summary>
        public static bool ReturnInStock(BatchOperateById model, UserSession userSession)
        {
            // IdCollection holds waybill ids here, not link ids. Waybills in other states are left
            // alone.
            return SqlHelper.ExecuteSQL(string.Format("update T_SAL_WAYBILL set FSTATUS='已进仓',FMODIFIERID=@UserId,FMODIFYDATE=now() where FID in ({0}) and FSTATUS in ('已出仓','已签收')",
                CommonDALHelper.IdList(model.IdCollection)), new SqlParameter("@UserId", userSession.UserId)) > 0;
        }
        #endregion

        #region 已完成柜子、提货信息
        /// <summary>
        /// Ends in "where " so the caller's condition must start without "and". The counts break a
        /// container's links down by unloading date and by waybill status.
        /// </summary>
        private const string CompletedContainerSelect = @"select c.FID Id,c.FINSIDENO InsideNO,c.FLADINGNO LadingNO,c.FLOADINGDATE LoadingDate,c.FWAREHOUSESTATUS WarehouseStatus,c.FSTORAGEDATE StorageDate,c.FISSYNC IsSync,c.FYHNO YHNo,
 (select count(1) from T_SAL_CONTAINER_W x where x.FCONTAINERID=c.FID) WayBillCount,
 (select count(1) from T_SAL_CONTAINER_W x where x.FCONTAINERID=c.FID and x.FUNLOADINGDATE is not null) UnLoadingCount,
 (select count(1) from T_SAL_CONTAINER_W x join T_SAL_WAYBILL y on y.FID=x.FWAYBILLID where x.FCONTAINERID=c.FID and y.FSTATUS='已进仓') InStockCount,
 (select count(1) from T_SAL_CONTAINER_W x join T_SAL_WAYBILL y on y.FID=x.FWAYBILLID where x.FCONTAINERID=c.FID and y.FSTATUS='已出仓') OutStockCount,
 (select count(1) from T_SAL_CONTAINER_W x join T_SAL_WAYBILL y on y.FID=x.FWAYBILLID where x.FCONTAINERID=c.FID and y.FSTATUS='已签收') SignForCount
 from T_SAL_CONTAINER c where ";

        /// <summary>
        /// 已入仓/已卸载的柜子（ReconciliationStatus 为其一时只查该状态）
        /// </summary>
        public static List<ContainerModel> QueryCompletedContainer(ContainerModel model, UserSession userSession)
        {
            // No extra condition, so both synced and unsynced containers are listed.
            return QueryCompleted(model, "");
        }

        /// <summary>
        /// 派送仓：已同步到派送仓的已入仓/已卸载柜子
        /// </summary>
        public static List<ContainerModel> YDQueryCompletedContainer(ContainerModel model, UserSession userSession)
        {
            // Adds FISSYNC=1, so only containers marked synchronized are listed.
            return QueryCompleted(model, " and c.FISSYNC=1");
        }

        /// <summary>
        /// A non-blank ReconciliationStatus is compared exactly with FWAREHOUSESTATUS. Otherwise
        /// '已入仓' and '已卸载' are both listed. The extra condition is appended after that, followed by
        /// an optional inside-number LIKE filter.
        /// </summary>
        private static List<ContainerModel> QueryCompleted(ContainerModel model, string where)
        {
            where = (string.IsNullOrWhiteSpace(model.ReconciliationStatus) ? "c.FWAREHOUSESTATUS in ('已入仓','已卸载')" : "c.FWAREHOUSESTATUS=@Status") + where
                + (string.IsNullOrWhiteSpace(model.InsideNO) ? "" : " and c.FINSIDENO like @InsideNO");
            // Newest storage first, then by descending id.
            return Transformation.DataTableToList<ContainerModel>(SqlHelper.Query(CompletedContainerSelect + where + " order by c.FSTORAGEDATE desc,c.FID desc",
                new SqlParameter("@Status", model.ReconciliationStatus ?? ""), new SqlParameter("@InsideNO", "%" + model.InsideNO + "%")).Tables[0]);
        }

        /// <summary>
        /// 柜内运单按状态计数
        /// </summary>
        public static DataTable QueryCompletedContainerStatus(DeliveryOrderModel model, UserSession userSession)
        {
            if (string.IsNullOrWhiteSpace(model.InsideNO))
            {
                throw new Exception("柜号不能为空");
            }
            // Counts linked waybills per status for one container, matched exactly by inside
            // number.
            return SqlHelper.Query("select w.FSTATUS Status,count(1) WayBillCount" + CabinetJoin + " where c.FINSIDENO=@InsideNO group by w.FSTATUS order by w.FSTATUS",
                new SqlParameter("@InsideNO", model.InsideNO)).Tables[0];
        }

        /// <summary>
        /// 修改柜子提货信息
        /// </summary>
        public static bool ModifyDeliverInfo(DeliverContainerModel model, UserSession userSession)
        {
            // A blank DeliverDate is stored as NULL through nullif; otherwise the database casts
            // the text to a timestamp. The container is matched by inside number.
            return SqlHelper.ExecuteSQL("update T_SAL_CONTAINER set FDELIVERDATE=cast(nullif(@Date,'') as timestamp),FDELIVERADDRESS=@Address,FDELIVERREMARK=@Remark where FINSIDENO=@InsideNO",
                new SqlParameter("@Date", model.DeliverDate ?? ""), new SqlParameter("@Address", model.DeliverAddress ?? ""), new SqlParameter("@Remark", model.DeliverRemark ?? ""),
                new SqlParameter("@InsideNO", model.InsideNO ?? "")) > 0;
        }
        #endregion

        #region 附件
        /// <summary>
        /// 柜子附件列表（柜号必填）
        /// </summary>
        public static List<CabinetPhotoModel> QueryCabinetPhoto(CabinetPhotoModel model)
        {
            if (string.IsNullOrWhiteSpace(model.InsideNO))
            {
                throw new Exception("柜号不能为空");
            }
            // @Type='' disables the type filter, so a blank Type returns every attachment of the
            // container.
            return Transformation.DataTableToList<CabinetPhotoModel>(SqlHelper.Query(@"select f.FID Id,c.FINSIDENO InsideNO,f.TYPE Type,f.FILENAME FileName,f.FILEURL FileUrl,f.CREATEDATE CreateDate
 from T_BD_FILE f join T_SAL_CONTAINER c on c.FID=f.TABLEDATAID where f.FORTABLE='T_SAL_CONTAINER' and c.FINSIDENO=@InsideNO and (@Type='' or f.TYPE=@Type) order by f.FID",
                new SqlParameter("@InsideNO", model.InsideNO), new SqlParameter("@Type", model.Type ?? "")).Tables[0]);
        }

        /// <summary>
        /// 记录柜子附件（FileUrl 逗号分隔）
        /// </summary>
        public static bool CabinetUploadFile(UserSession userSession, CabinetPhotoModel model)
        {
            // Inserts one row per non-empty comma-separated URL. Type defaults to 'File'. A given
            // FileName applies to every URL; otherwise the name is the text after the last slash.
            // An unknown inside number inserts nothing and returns false.
            return SqlHelper.ExecuteSQL(@"insert into T_BD_FILE(TABLEDATAID,FORTABLE,TYPE,FILENAME,FILEURL,CREATERID) select c.FID,'T_SAL_CONTAINER',coalesce(nullif(@Type,''),'File'),
 coalesce(nullif(@FileName,''),regexp_replace(u,'^.*/','')),u,@UserId from T_SAL_CONTAINER c,unnest(string_to_array(@FileUrl,',')) u where c.FINSIDENO=@InsideNO and u<>''",
                new SqlParameter("@Type", model.Type ?? ""), new SqlParameter("@FileName", model.FileName ?? ""), new SqlParameter("@UserId", userSession.UserId),
                new SqlParameter("@FileUrl", model.FileUrl ?? ""), new SqlParameter("@InsideNO", model.InsideNO ?? "")) > 0;
        }

        /// <summary>
        /// 下载柜子全部附件：从 OSS 取回打成 zip 放在导出目录，返回 zip 文件名
        /// </summary>
        public static string DownloadCabinetAllFile(UserSession userSession, ContainerModel model)
        {
            // FileKey is the text after the last slash of the stored URL, and it is the key passed
            // to OSSHelper.GetObject.
            DataTable files = SqlHelper.Query(@"select f.FID,f.FILENAME,regexp_replace(f.FILEURL,'^.*/','') FileKey from T_BD_FILE f join T_SAL_CONTAINER c on c.FID=f.TABLEDATAID
 where f.FORTABLE='T_SAL_CONTAINER' and c.FINSIDENO=@InsideNO order by f.FID", new SqlParameter("@InsideNO", model.InsideNO ?? "")).Tables[0];
            if (files.Rows.Count == 0)
            {
                throw new Exception("柜子没有附件");
            }
            string exportPath = ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath);
            // The zip name is the cleaned inside number plus a millisecond timestamp.
            string fileName = string.Format("CabinetFile_{0}_{1}.zip", FileUploadSecurityHelper.CleanFileName(model.InsideNO), DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            // Files are first placed in a folder named like the zip, without the extension, under
            // the export path.
            string tempDir = fileoperate.LocalPath(string.Format("{0}\\{1}", exportPath, Path.GetFileNameWithoutExtension(fileName)));
            try
            {
                foreach (DataRow row in files.Rows)
                {
                    // Each local file is prefixed with its FID so that attachments sharing a name
                    // do not overwrite each other. Any download that reports false throws, and no
                    // zip is made.
                    if (!OSSHelper.GetObject(row["FileKey"].ToString(), Path.Combine(tempDir, row["FID"] + "_" + FileUploadSecurityHelper.CleanFileName(row["FILENAME"].ToString()))))
                    {
                        throw new Exception(string.Format("文件【{0}】下载失败", row["FILENAME"]));
                    }
                }
                // The zip is created beside the temporary folder, from that folder's contents.
                ZipFile.CreateFromDirectory(tempDir, fileoperate.LocalPath(string.Format("{0}\\{1}", exportPath, fileName)));
            }
            finally
            {
                // The temporary folder is removed on both success and failure.
                if (Directory.Exists(tempDir))
                {
                    Directory.Delete(tempDir, true);
                }
            }
            // Returns only the zip file name; the caller resolves it against the export path.
            return fileName;
        }
        #endregion

        #region 出口分摊
        /// <summary>
        /// 柜子分摊列表
        /// </summary>
        public static List<DistributionModel> QueryDistributionList(UserSession userSession, DistributionModel model)
        {
            // A blank inside number lists the distribution rows of every container.
            return Transformation.DataTableToList<DistributionModel>(SqlHelper.Query(@"select d.Id,c.FINSIDENO InsideNO,d.WayBillId,w.FNUMBER Number,d.Weight,d.Volume,d.Amount,d.CreateDate
 from T_SAL_CONTAINER_DISTRIBUTION d join T_SAL_CONTAINER c on c.FID=d.ContainerId join T_SAL_WAYBILL w on w.FID=d.WayBillId where (@InsideNO='' or c.FINSIDENO=@InsideNO) order by d.Id",
                new SqlParameter("@InsideNO", model.InsideNO ?? "")).Tables[0]);
        }

        /// <summary>
        /// 按体积（或重量）把金额分摊到柜内运单，尾差计入最后一票；重新分摊时替换原分摊
        /// </summary>
        public static bool StartDistribution(UserSession userSession, StartDistributionModel model)
        {
            // A null or non-positive amount is rejected before anything is read.
            decimal amount = model.Amount ?? 0;
            if (amount <= 0)
            {
                throw new Exception("分摊金额必须大于0");
            }
            // "重量" splits by weight; any other value splits by volume.
            string basis = model.Way == "重量" ? "Weight" : "Volume";
            DataTable dt = SqlHelper.Query("select c.FID ContainerId,w.FID WayBillId,coalesce(w.FWEIGHT,0) Weight,coalesce(w.FVOLUME,0) Volume" + CabinetJoin + " where c.FINSIDENO=@InsideNO order by w.FID",
                new SqlParameter("@InsideNO", model.InsideNO ?? "")).Tables[0];
            // Null weights and volumes were turned into 0 in the query. A zero total, which
            // includes a container with no waybills, returns false and leaves existing rows
            // unchanged.
            decimal total = dt.Rows.Cast<DataRow>().Sum(r => Convert.ToDecimal(r[basis]));
            if (total == 0)
            {
                return false;
            }
            // Earlier distribution rows for this container are deleted, using the container id
            // from the first row, so each run replaces the previous result.
            StringBuilder sql = new StringBuilder("delete from T_SAL_CONTAINER_DISTRIBUTION where ContainerId=" + dt.Rows[0]["ContainerId"] + ";");
            decimal rest = amount;
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                DataRow row = dt.Rows[i];
                // Each share is rounded to 2 places, and the last waybill takes what remains, so
                // the shares add up exactly to the amount. For example, 100 over volumes 1, 1, 1
                // gives 33.33, 33.33 and 33.34.
                decimal share = i == dt.Rows.Count - 1 ? rest : Math.Round(amount * Convert.ToDecimal(row[basis]) / total, 2);
                rest -= share;
                // The invariant culture keeps decimals written with "." so the SQL literals parse
                // whatever the server locale is.
                sql.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "insert into T_SAL_CONTAINER_DISTRIBUTION(ContainerId,WayBillId,Weight,Volume,Amount,CreaterId) values({0},{1},{2},{3},{4},{5});",
                    row["ContainerId"], row["WayBillId"], row["Weight"], row["Volume"], share, userSession.UserId);
            }
            // The delete and all inserts run as one batch in a single call.
            return SqlHelper.ExecuteSQL(sql.ToString()) > 0;
        }

        /// <summary>
        /// 导出柜子分摊明细（Excel，导出目录下），返回文件地址
        /// </summary>
        public static string ExportIncoming(UserSession userSession, InsideNOCollectionModel model)
        {
            // Reads stored distribution rows. Containers that were never distributed contribute
            // nothing, and if none were, the call throws.
            DataTable dt = SqlHelper.Query(string.Format(@"select c.FINSIDENO,w.FNUMBER,w.FGOODSNAME,w.FQTY,d.Weight,d.Volume,d.Amount from T_SAL_CONTAINER_DISTRIBUTION d
 join T_SAL_CONTAINER c on c.FID=d.ContainerId join T_SAL_WAYBILL w on w.FID=d.WayBillId where c.FINSIDENO in ({0}) order by c.FINSIDENO,d.Id", InsideNOList(model.InsideNOCollection))).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("柜子未分摊");
            }
            // Uses the string[] overload below, whose seven titles match the seven selected
            // columns.
            return WriteContainerExcel("Incoming", new[] { "柜号", "运单号", "品名", "件数", "重量", "体积", "分摊金额" }, dt);
        }

        /// <summary>
        /// 导出柜子装箱单（Excel，导出目录下），返回文件地址
        /// </summary>
        public static string ExportPackingIncoming(UserSession userSession, InsideNOCollectionModel model)
        {
            // Lists the linked waybills with their own weight and volume, not distributed values.
            DataTable dt = SqlHelper.Query(string.Format("select c.FINSIDENO,w.FNUMBER,w.FGOODSNAME,w.FQTY,w.FWEIGHT,w.FVOLUME,w.FConsignees" + CabinetJoin + " where c.FINSIDENO in ({0}) order by c.FINSIDENO,w.FID",
                InsideNOList(model.InsideNOCollection))).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("柜子没有运单");
            }
            return WriteContainerExcel("PackingIncoming", new[] { "柜号", "运单号", "品名", "件数", "重量", "体积", "收件人" }, dt);
        }

        /// <summary>
        /// Row 0 holds the titles, and the data rows follow. Cells are taken by column position up
        /// to titles.Length, so the query's column order must match the titles. int and decimal
        /// values become numeric cells; everything else is written as text, with DBNull giving "".
        /// </summary>
        private static string WriteContainerExcel(string prefix, string[] titles, DataTable dt)
        {
            IWorkbook workbook = new XSSFWorkbook();
            ISheet sheet = workbook.CreateSheet(prefix);
            for (int i = 0; i <= dt.Rows.Count; i++)
            {
                IRow row = sheet.CreateRow(i);
                for (int j = 0; j < titles.Length; j++)
                {
                    object value = i == 0 ? titles[j] : dt.Rows[i - 1][j];
                    ICell cell = row.CreateCell(j);
                    if (value is int || value is decimal) cell.SetCellValue(Convert.ToDouble(value));
                    else cell.SetCellValue(value.ToString());
                }
            }
            // Unlike the other overload, there is no empty-table check here and no GUID in the
            // name; the callers check for an empty table themselves.
            string url = ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath) + "/" + prefix + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".xlsx";
            string path = fileoperate.LocalPath(url);
            // Creates the export folder if it does not exist before the file is written.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream stream = File.Create(path))
            {
                workbook.Write(stream);
            }
            return url;
        }

        /// <summary>
        /// 删除付款申请：其柜子费用解除申请后删除申请
        /// </summary>
        public static bool DeletePaymentReqyestFeeData(UserSession userSession, PrintRequestPayment model)
        {
            // Fee rows pointing to the request are reset to 0 first, then the request itself is
            // deleted, both in one call.
            return SqlHelper.ExecuteSQL("update T_SAL_CONTAINER_FEE set FPAYMENTREQUESTID=0 where FPAYMENTREQUESTID=@Id; delete from T_BD_PAYMENTREQUEST where FID=@Id;",
                new SqlParameter("@Id", model.Id ?? 0)) > 0;
        }
        #endregion
    }
}
