/*
 * Tests for the warehouse side of containers: loading and unloading scans, storing whole
 * containers or single waybills, shelving, releasing, signing for, syncing and pushing,
 * attachments, cost sharing and payment request cleanup. NewContainer seeds a container whose
 * waybills are already in the loaded status and are numbered insideNO-0, insideNO-1 and so on, so
 * tests address them by suffix. Each step is checked both in the API response and in the FSTATUS,
 * FWAREHOUSESTATUS or other columns, and several steps rely on the status left by the step before.
 * Exports are read back in full through Sheet as a grid of cell strings.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class ContainerWarehouseTests
    {
        /// <summary>
        /// A container with waybills (qty, weight, volume each); the waybill ids in order.
        /// </summary>
        private static long[] NewContainer(string insideNO, params decimal[][] waybills)
        {
            // The lading number is built in SQL as 'LD-' followed by the InsideNO.
            long id = Convert.ToInt64(Sql("insert into T_SAL_CONTAINER(FINSIDENO,FLADINGNO) values(@p0,'LD-'||@p0) returning FID", insideNO).Rows[0][0]);
            // Each array is {qty, weight, volume}. The waybill at index i is numbered insideNO-i,
            // and qty is cast to int.
            return waybills.Select((w, i) =>
            {
                // Every waybill starts in the loaded status with the same consignee and address,
                // which the packing export shows.
                long wayBillId = Convert.ToInt64(Sql("insert into T_SAL_WAYBILL(FNUMBER,FSTATUS,FQTY,FWEIGHT,FVOLUME,FConsignees,FAddress) values(@p0,'已装柜',@p1,@p2,@p3,'张三','Sydney') returning FID",
                    insideNO + "-" + i, (int)w[0], w[1], w[2]).Rows[0][0]);
                // The link row's own FID is the "Id" that the unloading queries return, not the
                // waybill id.
                Sql("insert into T_SAL_CONTAINER_W(FCONTAINERID,FWAYBILLID) values(@p0,@p1)", id, wayBillId);
                return wayBillId;
            }).ToArray();
        }

        /// <summary>
        /// "CT" plus 12 upper-case hex digits from a new GUID.
        /// </summary>
        private static string NewNO() => "CT" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpper();

        private static string Status(long wayBillId) => Sql("select FSTATUS from T_SAL_WAYBILL where FID=@p0", wayBillId).Rows[0][0].ToString();

        /// <summary>
        /// Convert.ToString turns a database null into an empty string.
        /// </summary>
        private static string Column(string insideNO, string column) => Convert.ToString(Sql("select " + column + " from T_SAL_CONTAINER where FINSIDENO=@p0", insideNO).Rows[0][0]);

        private static string[][] Sheet(string url)
        {
            using (FileStream stream = File.OpenRead(Path.Combine(AppRoot, url)))
            {
                ISheet sheet = new XSSFWorkbook(stream).GetSheetAt(0);
                // Rows 0 to LastRowNum are read. Row.Cells lists only defined cells, so an array
                // index equals the column number only when no cell before it is undefined.
                return Enumerable.Range(0, sheet.LastRowNum + 1).Select(i => sheet.GetRow(i).Cells.Select(c => c.ToString()).ToArray()).ToArray();
            }
        }

        [Fact]
        public void LoadingScansCountPiecesUpToTheWaybillQty()
        {
            string no = NewNO();
            NewContainer(no, new[] { 2m, 10m, 1m });
            // Formats each row as number:qty/loaded/unloaded.
            Func<string> check = () => string.Join(",", ((JArray)Post("/api/Container/CheckContainerLoadingInfo", new { Token = Token(), InsideNO = no })["data"]).Select(x => x["WayBillNumber"] + ":" + x["Qty"] + "/" + x["LoadingQty"] + "/" + x["UnLoadingQty"]));
            Assert.Equal(no + "-0:2/0/0", check());
            // With qty 2, the first and second loading scans succeed.
            Assert.Equal("柜子装车扫描成功！", (string)Post("/api/Container/ContainerLoadingScan", new { Token = Token(), InsideNO = no, WayBillNumber = no + "-0", IsLoading = "1" })["msg"]);
            Assert.Equal(0, (int)Post("/api/Container/ContainerLoadingScan", new { Token = Token(), InsideNO = no, WayBillNumber = no + "-0", IsLoading = "1" })["code"]);
            // The third loading scan fails because the loaded count already equals qty 2.
            Assert.Equal(1, (int)Post("/api/Container/ContainerLoadingScan", new { Token = Token(), InsideNO = no, WayBillNumber = no + "-0", IsLoading = "1" })["code"]);
            Assert.Equal("柜子卸车扫描成功！", (string)Post("/api/Container/ContainerLoadingScan", new { Token = Token(), InsideNO = no, WayBillNumber = no + "-0", IsLoading = "2" })["msg"]);
            // One unloading scan leaves 2 loaded and 1 unloaded.
            Assert.Equal(no + "-0:2/2/1", check());

            // A waybill number that is not in the container fails both the scan and the check.
            Assert.Equal(1, (int)Post("/api/Container/ContainerLoadingScan", new { Token = Token(), InsideNO = no, WayBillNumber = "NOT-IN", IsLoading = "1" })["code"]);
            Assert.Equal(1, (int)Post("/api/Container/CheckContainerLoadingInfo", new { Token = Token(), InsideNO = no, WayBillNumber = "NOT-IN" })["code"]);
            Assert.Equal(1, (int)Post("/api/Container/CheckContainerLoadingInfo", new { Token = "bad", InsideNO = no })["code"]);
        }

        [Fact]
        public void WaybillsGoFromStorageThroughUnloadingToSignFor()
        {
            string no = NewNO();
            long[] ids = NewContainer(no, new[] { 2m, 10m, 1m }, new[] { 3m, 20m, 2m });
            JObject waiting = (JObject)Post("/api/Container/QueryContainerStorage", new { Token = Token(), InsideNO = no })["data"].Single();
            // Two waybills are summed: qty 2+3=5, weight 10+20=30 and volume 1+2=3, printed at
            // fixed decimals.
            Assert.Equal("2|5|30.000|3.0000", string.Join("|", waiting["WayBillCount"], waiting["Qty"], ((decimal)waiting["Weight"]).ToString("0.000"), ((decimal)waiting["Volume"]).ToString("0.0000")));
            Assert.Equal("柜子入库成功！", (string)Post("/api/Container/ContainerStorage", new { Token = Token(), InsideNO = no })["msg"]);
            Assert.Equal("已入仓", Column(no, "FWAREHOUSESTATUS"));
            // Storing the same container again fails, and nothing remains waiting to be stored.
            Assert.Equal(1, (int)Post("/api/Container/ContainerStorage", new { Token = Token(), InsideNO = no })["code"]);
            Assert.Empty((JArray)Post("/api/Container/QueryContainerStorage", new { Token = Token(), InsideNO = no })["data"]);

            JArray unloading = (JArray)Post("/api/Container/QueryContainerUnLoadingInfo", new { Token = Token(), InsideNO = no })["data"];
            // These are container-waybill link ids, which the remark, unload and release actions
            // expect.
            string[] cw = unloading.Select(x => (string)x["Id"]).ToArray();
            Assert.Equal(0, (int)Post("/api/Container/BatchModifyCabinetWaybillRemark", new { Token = Token(), IdCollection = new[] { cw[0] }, Remark = "破损" })["code"]);
            // Unloading by a link id moves only that waybill to unloaded, while the container
            // keeps its stored status.
            Assert.Equal(0, (int)Post("/api/Container/ContainerUnLoading", new { Token = Token(), Ids = cw[0] })["code"]);
            Assert.Equal("已卸柜|已装柜|已入仓", Status(ids[0]) + "|" + Status(ids[1]) + "|" + Column(no, "FWAREHOUSESTATUS"));
            Assert.Equal(no + "-1", (string)Post("/api/Container/QueryContainerUnLoadingInfo", new { Token = Token(), InsideNO = no })["data"].Single()["Number"]);
            // Unloading by InsideNO handles the rest and sets the container to its unloaded
            // status.
            Assert.Equal(0, (int)Post("/api/Container/ContainerUnLoading", new { Token = Token(), InsideNO = no })["code"]);
            Assert.Equal("已卸柜|已卸载", Status(ids[1]) + "|" + Column(no, "FWAREHOUSESTATUS"));
            // The remark is stored on the link row, not on the waybill.
            Assert.Equal("破损", Sql("select FREMARK from T_SAL_CONTAINER_W where FID=@p0", long.Parse(cw[0])).Rows[0][0]);

            Assert.Equal(0, (int)Post("/api/Container/ContainerWaybillWarehousing", new { Token = Token(), Number = no + "-0", ShelfNo = "A-01" })["code"]);
            // Warehousing the same number twice fails once it is already shelved.
            Assert.Equal(1, (int)Post("/api/Container/ContainerWaybillWarehousing", new { Token = Token(), Number = no + "-0", ShelfNo = "A-01" })["code"]);
            Assert.Equal("已进仓|A-01", Status(ids[0]) + "|" + Sql("select FSHELFNO from T_SAL_WAYBILL where FID=@p0", ids[0]).Rows[0][0]);
            // Filtering storage by the awaiting-release status lists only the shelved waybill.
            Assert.Single((JArray)Post("/api/Container/QueryContainerStorage", new { Token = Token(), InsideNO = no, Status = "待出仓" })["data"]);
            Assert.Equal(0, (int)Post("/api/Container/ContainerWaybillOutOfWarehouse", new { Token = Token(), Ids = cw[0] })["code"]);
            Assert.Equal("已出仓", Status(ids[0]));
            // ids[1] is still only unloaded, so signing for it fails. Only the released ids[0] can
            // be signed for.
            Assert.Equal(1, (int)Post("/api/Container/ContainerWaybillSignFor", new { Token = Token(), WayBillId = ids[1], FileUrl = "http://oss/s.jpg" })["code"]);
            Assert.Equal(0, (int)Post("/api/Container/ContainerWaybillSignFor", new { Token = Token(), WayBillId = ids[0], FileUrl = "http://oss/s.jpg" })["code"]);
            // The stored file name is the last path segment of FileUrl, kept in T_BD_FILE with
            // type SignFor.
            Assert.Equal("已签收|s.jpg", Status(ids[0]) + "|" + Sql("select FILENAME from T_BD_FILE where TABLEDATAID=@p0 and TYPE='SignFor'", ids[0]).Rows[0][0]);
            // Returning to stock puts the signed waybill back to shelved and leaves the unloaded
            // one as it was.
            Assert.Equal(0, (int)Post("/api/Container/ReturnInStock", new { Token = Token(), IdCollection = new[] { ids[0].ToString(), ids[1].ToString() } })["code"]);
            Assert.Equal("已进仓|已卸柜", Status(ids[0]) + "|" + Status(ids[1]));
            // Sorting by status makes the joined text independent of the order the rows come back
            // in.
            Assert.Equal("已卸柜:1,已进仓:1", string.Join(",", ((JArray)Post("/api/Container/QueryCompletedContainerStatus", new { Token = Token(), InsideNO = no })["data"]).OrderBy(x => (string)x["Status"]).Select(x => x["Status"] + ":" + x["WayBillCount"])));

            Assert.Equal(0, (int)Post("/api/Container/ModifyDeliverInfo", new { Token = Token(), InsideNO = no, DeliverDate = "2026-12-01", DeliverAddress = "Melbourne" })["code"]);
            Assert.Equal("2026-12-01|Melbourne", Convert.ToDateTime(Column(no, "FDELIVERDATE")).ToString("yyyy-MM-dd") + "|" + Column(no, "FDELIVERADDRESS"));
            // An unknown InsideNO fails.
            Assert.Equal(1, (int)Post("/api/Container/ModifyDeliverInfo", new { Token = Token(), InsideNO = "NONE" + no })["code"]);
        }

        [Fact]
        public void WholeContainersAreStoredUnloadedAndListedByStatus()
        {
            string one = NewNO(), two = NewNO();
            long a = NewContainer(one, new[] { 1m, 1m, 1m })[0], b = NewContainer(two, new[] { 1m, 1m, 1m })[0];
            // Unloading a container that has not been stored is refused with the not-stored
            // message.
            Assert.Contains("未入仓", (string)Post("/api/Container/CabinetUnloading", new { Token = Token(), InsideNOCollection = new[] { one } })["msg"]);
            Assert.Equal("柜子入仓成功！", (string)Post("/api/Container/CabinetStorage", new { Token = Token(), InsideNOCollection = new[] { one, two } })["msg"]);
            // ReconciliationStatus filters the completed list by the container's warehouse status.
            Assert.Single((JArray)Post("/api/Container/QueryCompletedContainer", new { Token = Token(), InsideNO = one, ReconciliationStatus = "已入仓" })["data"]);
            Assert.Equal(0, (int)Post("/api/Container/CabinetUnloading", new { Token = Token(), InsideNOCollection = new[] { one } })["code"]);
            // This action unloads container two and marks its waybill signed in one step.
            Assert.Equal(0, (int)Post("/api/Container/YDCabinetUnloadingSige", new { Token = Token(), InsideNOCollection = new[] { two } })["code"]);
            Assert.Equal("已卸柜|已签收", Status(a) + "|" + Status(b));
            JObject listed = (JObject)Post("/api/Container/QueryCompletedContainer", new { Token = Token(), InsideNO = two, ReconciliationStatus = "已卸载" })["data"].Single();
            // Container two shows its warehouse status and one waybill, one unloaded and one
            // signed.
            Assert.Equal("已卸载|1|1|1", string.Join("|", listed["WarehouseStatus"], listed["WayBillCount"], listed["UnLoadingCount"], listed["SignForCount"]));

            // 派送仓只看已同步的柜子；ENT 查已入仓/已卸载时走派送仓的查询
            Assert.Empty((JArray)Post("/api/Container/YDQueryCompletedContainer", new { Token = Token(), InsideNO = two })["data"]);
            Assert.Empty((JArray)Post("/api/Container/QueryCompletedContainer", new { Token = Token(), InsideNO = two, ReconciliationStatus = "已卸载" }, "ent.tenant.test")["data"]);
            // FISSYNC is set directly so both queries return the container without calling the
            // sync action.
            Sql("update T_SAL_CONTAINER set FISSYNC=1 where FINSIDENO=@p0", two);
            Assert.Single((JArray)Post("/api/Container/YDQueryCompletedContainer", new { Token = Token(), InsideNO = two })["data"]);
            Assert.Single((JArray)Post("/api/Container/QueryCompletedContainer", new { Token = Token(), InsideNO = two, ReconciliationStatus = "已卸载" }, "ent.tenant.test")["data"]);
            // 迪派批量改地址在代码中写死为失败
            Assert.Equal(1, (int)Post("/api/Container/BatchModifyDiPaiWayBillAddress", new { Token = Token() })["code"]);
        }

        [Fact]
        public void ContainersAreSyncedAndPushedToTheDeliveryWarehouseAndTT()
        {
            string no = NewNO(), empty = NewNO();
            long wayBillId = NewContainer(no, new[] { 1m, 1m, 1m })[0];
            NewContainer(empty);
            // Syncing a container with waybills sets FISSYNC to 1.
            Assert.Equal("柜子同步成功！", (string)Post("/api/Container/SynchronizingContainerData", new { Token = Token(), InsideNOCollection = new[] { no } })["msg"]);
            Assert.Equal("1", Column(no, "FISSYNC"));
            // A container with no waybills cannot be synced.
            Assert.Contains("柜子没有运单", (string)Post("/api/Container/SynchronizingContainerData", new { Token = Token(), InsideNOCollection = new[] { empty } })["msg"]);
            Assert.Equal(0, (int)Post("/api/Container/UnsynchronizingContainerData", new { Token = Token(), InsideNOCollection = new[] { no } })["code"]);
            Assert.Equal("0", Column(no, "FISSYNC"));
            // Unsyncing a container that is no longer synced fails.
            Assert.Equal(1, (int)Post("/api/Container/UnsynchronizingContainerData", new { Token = Token(), InsideNOCollection = new[] { no } })["code"]);
            // The container row survives this delete, since later steps still read and update it.
            // A second delete fails.
            Assert.Equal(0, (int)Post("/api/Container/DeleteContainerData", new { Token = Token(), InsideNOCollection = new[] { no } })["code"]);
            Assert.Equal(1, (int)Post("/api/Container/DeleteContainerData", new { Token = Token(), InsideNOCollection = new[] { no } })["code"]);

            // This sync assigns an FYHNO starting with "YH".
            Assert.Equal(0, (int)Post("/api/Container/SynchronizingContainerData_YH", new { Token = Token(), InsideNOCollection = new[] { no } })["code"]);
            Assert.StartsWith("YH", Column(no, "FYHNO"));
            // Pushing by waybill id marks the container FISPUSH_TT 1 and gives it an FTTNO
            // starting with "TT".
            Assert.Equal("推送柜子信息到TT成功！", (string)Post("/api/Container/BatchPushContainer_YH", new { Token = Token(), DeclareCollection = new[] { new { WayBillId = wayBillId } } })["msg"]);
            Assert.Equal("1|TT", Column(no, "FISPUSH_TT") + "|" + Column(no, "FTTNO").Substring(0, 2));
            // A waybill id that matches nothing makes the push fail.
            Assert.Equal(1, (int)Post("/api/Container/BatchPushContainer_YH", new { Token = Token(), DeclareCollection = new[] { new { WayBillId = -1 } } })["code"]);
        }

        [Fact]
        public void AttachmentsAreUploadedListedAndZipped()
        {
            string no = NewNO();
            NewContainer(no);
            MultipartFormDataContent form = new MultipartFormDataContent();
            // The multipart form carries the file bytes, the Token and a FileName set to the
            // InsideNO.
            form.Add(new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes("seal photo " + no)), "file", "seal.jpg");
            form.Add(new StringContent(Token()), "Token");
            form.Add(new StringContent(no), "FileName");
            using (HttpClient http = new HttpClient())
            {
                // This endpoint reports success in a "result" field, 0 on success, and returns
                // "fileUrl" instead of code and msg.
                JObject uploaded = JObject.Parse(http.PostAsync(BaseUrl + "/api/Container/UpLoadContainerFile", form).Result.Content.ReadAsStringAsync().Result);
                Assert.Equal(0, (int)uploaded["result"]);
                // Fetching fileUrl returns the uploaded bytes unchanged.
                Assert.Equal("seal photo " + no, http.GetStringAsync((string)uploaded["fileUrl"]).Result);
                // CabinetUploadFile records the uploaded URL against the container under the type
                // Seal.
                Assert.Equal("上传成功！", (string)Post("/api/Container/CabinetUploadFile", new { Token = Token(), InsideNO = no, Type = "Seal", FileUrl = (string)uploaded["fileUrl"] })["msg"]);
                // A form with no Token is refused with result 1.
                Assert.Equal(1, (int)JObject.Parse(http.PostAsync(BaseUrl + "/api/Container/UpLoadContainerFile", new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 1 }), "file", "a.jpg" } }).Result.Content.ReadAsStringAsync().Result)["result"]);
            }
            JObject photo = (JObject)Post("/api/Container/QueryCabinetPhoto", new { Token = Token(), InsideNO = no })["data"].Single();
            Assert.Equal("Seal", (string)photo["Type"]);
            // A query without InsideNO fails.
            Assert.Equal(1, (int)Post("/api/Container/QueryCabinetPhoto", new { Token = Token() })["code"]);

            // msg holds the zip file name, which is found under AppRoot/Files.
            string zip = (string)Post("/api/Container/DownloadCabinetAllFile", new { Token = Token(), InsideNO = no })["msg"];
            using (ZipArchive archive = ZipFile.OpenRead(Path.Combine(AppRoot, "Files", zip)))
            using (StreamReader reader = new StreamReader(archive.Entries.Single().Open()))
            {
                // The zip's single entry holds the uploaded bytes.
                Assert.Equal("seal photo " + no, reader.ReadToEnd());
            }
            // A container with no files gives code 1.
            Assert.Equal(1, (int)Post("/api/Container/DownloadCabinetAllFile", new { Token = Token(), InsideNO = NewNO() })["code"]);
        }

        [Fact]
        public void ContainerCostIsSharedByVolumeAndExported()
        {
            string no = NewNO();
            // Every volume is 1 and the weights are 10, 30 and 60, so sharing by volume and by
            // weight give different splits.
            long[] ids = NewContainer(no, new[] { 1m, 10m, 1m }, new[] { 2m, 30m, 1m }, new[] { 1m, 60m, 1m });
            // Exporting before any distribution is refused.
            Assert.Contains("柜子未分摊", (string)Post("/api/Container/ExportIncoming", new { Token = Token(), InsideNOCollection = new[] { no } })["msg"]);
            // An amount of 0 is refused.
            Assert.Equal(1, (int)Post("/api/Container/StartDistribution", new { Token = Token(), InsideNO = no, Amount = 0 })["code"]);
            Assert.Equal("分摊完成", (string)Post("/api/Container/StartDistribution", new { Token = Token(), InsideNO = no, Amount = 100 })["msg"]);
            Func<string> shares = () => string.Join(",", ((JArray)Post("/api/Container/QueryDistributionList", new { Token = Token(), InsideNO = no })["data"]).Select(x => ((decimal)x["Amount"]).ToString("0.00")));
            // Sharing 100 by volume over three equal volumes gives 33.33 each, and the last
            // waybill takes the rest, 33.34, so the shares add up to 100.
            Assert.Equal("33.33,33.33,33.34", shares());
            Assert.Equal(0, (int)Post("/api/Container/StartDistribution", new { Token = Token(), InsideNO = no, Amount = 50, Way = "重量" })["code"]);
            // 50 is shared by weight out of a total of 100: 10→5, 30→15, 60→30. The new run
            // replaces the earlier shares.
            Assert.Equal("5.00,15.00,30.00", shares());

            string[][] incoming = Sheet((string)Post("/api/Container/ExportIncoming", new { Token = Token(), InsideNOCollection = new[] { no } })["msg"]);
            Assert.Equal(new[] { "柜号", "运单号" }, incoming[0].Take(2));
            // Row 2 belongs to the second waybill: column 4 is its weight 30 and column 6 its
            // share 15.
            Assert.Equal(new[] { "30", "15" }, new[] { incoming[2][4], incoming[2][6] });
            string[][] packing = Sheet((string)Post("/api/Container/ExportPackingIncoming", new { Token = Token(), InsideNOCollection = new[] { no } })["msg"]);
            // Four rows in total, with row 3 holding the third waybill: container, number, qty 1
            // and consignee.
            Assert.Equal(4, packing.Length);
            Assert.Equal(new[] { no, no + "-2", "1", "张三" }, new[] { packing[3][0], packing[3][1], packing[3][3], packing[3][6] });
        }

        [Fact]
        public void DeletingAPaymentRequestReleasesItsFees()
        {
            long request = Convert.ToInt64(Sql("insert into T_BD_PAYMENTREQUEST default values returning FID").Rows[0][0]);
            // The fee row is linked to the payment request through FPAYMENTREQUESTID.
            long fee = Convert.ToInt64(Sql("insert into T_SAL_CONTAINER_FEE(FPAYMENTREQUESTID) values(@p0) returning FID", request).Rows[0][0]);
            Assert.True((bool)Post("/api/Container/DeletePaymentReqyestFeeData", new { Token = Token(), Id = request })["data"]);
            // The fee is released by setting its link to 0, not to null, and the request row is
            // deleted.
            Assert.Equal(0L, Convert.ToInt64(Sql("select FPAYMENTREQUESTID from T_SAL_CONTAINER_FEE where FID=@p0", fee).Rows[0][0]));
            Assert.Equal(0, Sql("select 1 from T_BD_PAYMENTREQUEST where FID=@p0", request).Rows.Count);
            // Deleting the same request again returns false.
            Assert.False((bool)Post("/api/Container/DeletePaymentReqyestFeeData", new { Token = Token(), Id = request })["data"]);
        }
    }
}
