/*
 * Integration tests that call the Container API through Post and seed or read database rows
 * directly through Sql. The helpers insert customers, containers and waybills whose numbers carry
 * a random suffix, so runs that share a database insert distinct numbers. Each test seeds its
 * rows, calls one or more actions, then checks the returned JSON (code, msg, data, count) and the
 * stored table columns. Export actions return a relative file path in msg, and Sheet opens that
 * workbook under AppRoot and checks single cells.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class ContainerTrackTests
    {
        /// <summary>
        /// Every action lives under /api/Container/; host is passed through to Post, and only the
        /// dwell-time test sets it.
        /// </summary>
        private static JObject Call(string action, object body, string host = null) => Post("/api/Container/" + action, body, host);

        /// <summary>
        /// First 8 hex digits of a new GUID. Prefixes such as CT, CW or NO are added to it to build
        /// unique numbers.
        /// </summary>
        private static string Unique() => Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Adds "returning FID" so the insert's generated key comes back in the first row and
        /// column. The sql must therefore be a single insert with no returning clause of its own.
        /// </summary>
        private static long Id(string sql, params object[] args) => Convert.ToInt64(Sql(sql + " returning FID", args).Rows[0][0]);

        /// <summary>
        /// The same value is bound to both FNUMBER and FNAME.
        /// </summary>
        private static long Customer() => Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME) values(@p0,@p0)", "CT" + Unique());

        private static long Container(string no, object loadingDate = null) => Id("insert into T_SAL_CONTAINER(FINSIDENO,FLOADINGDATE) values(@p0,@p1)", no, loadingDate);

        /// <summary>A stored waybill of the customer (freight 30), loaded into the container when one is given.</summary>
        private static long WayBill(long customerId, long? containerId = null, object storageDate = null)
        {
            // Fixed values reach later assertions: qty 4 appears in the delivery note, and the
            // stored status makes the waybill eligible for shipping.
            long w = Id("insert into T_SAL_WAYBILL(FNUMBER,FCUSTOMERID,FSTATUS,FQTY,FSTORAGEDATE,FTOTALDECLAREDVALUE,FACTUALDECLAREDVALUE) values(@p0,@p1,'已入库',4,@p2,100,50)", "CW" + Unique(), customerId, storageDate);
            // Freight 30 is the amount the account statement shows in column 9.
            Sql("insert into T_SAL_WAYBILL_FEE(FWAYBILLID,FCUSTOMERID,FFREIGHT,FTOTALAMOUNT) values(@p0,@p1,30,30)", w, customerId);
            // Without a container the waybill stays unlinked, which is the state
            // QueryWaitShipWayBill lists.
            if (containerId != null)
            {
                Sql("insert into T_SAL_CONTAINER_W(FCONTAINERID,FWAYBILLID) values(@p0,@p1)", containerId, w);
            }
            return w;
        }

        /// <summary>
        /// Responses identify waybills by number rather than id, so assertions compare against
        /// FNUMBER.
        /// </summary>
        private static string Number(long wayBillId) => (string)Sql("select FNUMBER from T_SAL_WAYBILL where FID=@p0", wayBillId).Rows[0][0];

        /// <summary>
        /// A success code is asserted first, because on failure msg holds an error text instead of
        /// a path.
        /// </summary>
        private static ISheet Sheet(JObject answer)
        {
            Assert.Equal(0, (int)answer["code"]);
            // msg may use backslashes; they are replaced with forward slashes before the path is
            // joined to AppRoot.
            using (FileStream stream = File.OpenRead(Path.Combine(AppRoot, ((string)answer["msg"]).Replace('\\', '/'))))
            {
                return new XSSFWorkbook(stream).GetSheetAt(0);
            }
        }

        /// <summary>
        /// A missing row or cell throws a NullReferenceException rather than failing an assertion.
        /// </summary>
        private static string Cell(ISheet sheet, int row, int column) => sheet.GetRow(row).GetCell(column).ToString();

        [Fact]
        public void ContainersAreAddedModifiedQueriedAndForbidden()
        {
            string no = "NO" + Unique();
            long type = Id("insert into T_BD_SUPPORTINFO(FNUMBER,FNAME) values(@p0,'40HQ')", "CAB" + Unique());
            Assert.Equal(0, (int)Call("AddNewContainer", new { Token = Token(), InsideNO = no, LadingNO = "L1" })["code"]);
            // A second add with the same InsideNO is refused, and its msg carries the "already
            // exists" marker.
            Assert.Contains("已存在", (string)Call("AddNewContainer", new { Token = Token(), InsideNO = no })["msg"]);
            JObject list = Call("QueryContainer", new { Token = Token(), InsideNO = no, page = 1, limit = 10 });
            Assert.Equal(1, (int)list["count"]);
            long id = (long)list["data"][0]["Id"];
            // A newly added container reports the not-yet-loaded status.
            Assert.Equal("未装柜", (string)list["data"][0]["Status"]);
            Assert.Equal(0, (int)Call("ModifyNewContainer", new { Token = Token(), Id = id, InsideNO = no, LadingNO = "L2" })["code"]);
            Assert.Equal(0, (int)Call("ModifyContainerDate", new { Token = Token(), Id = id, LoadingDate = "2026-03-05", ArrivalDate = "2026-04-01" })["code"]);
            // Ids is a comma-separated string of container ids; here it holds just one.
            Assert.Equal(0, (int)Call("BatchModifyCabinetType", new { Token = Token(), Ids = id.ToString(), CabinetType = type })["code"]);
            JToken detail = Call("QueryNewContainerDetail", new { Token = Token(), Id = id.ToString() })["data"];
            // Dates come back with a zero time part appended, for example the date followed by
            // 00:00:00.
            Assert.Equal(new[] { "L2", "40HQ", "2026-03-05 00:00:00" }, new[] { (string)detail["LadingNO"], (string)detail["CabinetTypeName"], (string)detail["LoadingDate"] });
            Assert.Equal("2026-04-01 00:00:00", (string)Call("QueryContainerDetail", new { Token = Token(), Id = id.ToString() })["data"]["ArrivalDate"]);
            Assert.Equal("L2", (string)Call("QueryNewContainer", new { Token = Token(), InsideNO = no })["data"].Single()["LadingNO"]);
            JToken status = Call("QueryContainerStatus", new { Token = Token(), InsideNO = no })["data"].Single();
            // QueryContainerStatus returns one row per status with a count. The unique InsideNO
            // limits it to this container, so the result is the not-loaded status with count 1.
            Assert.Equal("未装柜:1", status["Status"] + ":" + status["ContainerCount"]);
            Assert.Equal(0, (int)Call("ForbiddenContainer", new { Token = Token(), Ids = id.ToString(), ForbidStatus = 1 })["code"]);
            // Forbidding is confirmed by reading FFORBIDSTATUS directly.
            Assert.Equal(1, Convert.ToInt32(Sql("select FFORBIDSTATUS from T_SAL_CONTAINER where FID=@p0", id).Rows[0][0]));
        }

        [Fact]
        public void StoredWayBillsAreLoadedIntoOneContainerOnly()
        {
            // Waybill w is stored but in no container. The signed waybill inserted next belongs to
            // the same customer and must not be listed as waiting to ship.
            long c = Customer(), ct = Container("NO" + Unique()), other = Container("NO" + Unique()), w = WayBill(c);
            Sql("insert into T_SAL_WAYBILL(FNUMBER,FCUSTOMERID,FSTATUS) values(@p0,@p1,'已签收')", "CW" + Unique(), c);
            Assert.Equal(new[] { Number(w) }, Call("QueryWaitShipWayBill", new { Token = Token(), CustomerId = c.ToString() })["data"].Select(x => (string)x["Number"]));
            Assert.Equal(Number(w), (string)Call("QueryWaitLoadingWayBill", new { Token = Token(), Id = w.ToString() })["data"].Single()["Number"]);
            // EstimatedContainer takes waybills as objects with an Id. Afterwards the container
            // moves to the pre-loaded status and w drops out of the waiting list.
            Assert.Equal(0, (int)Call("EstimatedContainer", new { Token = Token(), Id = ct, WayBillCollection = new[] { new { Id = w } } })["code"]);
            Assert.Equal("预装柜", (string)Sql("select FSTATUS from T_SAL_CONTAINER where FID=@p0", ct).Rows[0][0]);
            Assert.Empty(Call("QueryWaitShipWayBill", new { Token = Token(), CustomerId = c.ToString() })["data"]);
            // A waybill already linked to one container is rejected when loaded into another.
            Assert.Contains("已装入其他柜子", (string)Call("EstimatedContainer", new { Token = Token(), Id = other, WayBillCollection = new[] { new { Id = w } } })["msg"]);
            Assert.Equal(Number(w), (string)Call("QueryContainerDetail", new { Token = Token(), Id = ct.ToString() })["data"]["WayBillCollection"].Single()["Number"]);
        }

        [Fact]
        public void ContainersAreConfirmedUnlessForbiddenAndSetBack()
        {
            long a = Container("NO" + Unique()), b = Container("NO" + Unique());
            // b is forbidden before the batch, so confirming a,b still returns code 0 but leaves b
            // unconfirmed.
            Sql("update T_SAL_CONTAINER set FFORBIDSTATUS=1 where FID=@p0", b);
            Assert.Equal(0, (int)Call("BatchConfirmContainer", new { Token = Token(), Ids = a + "," + b })["code"]);
            // Ordering by FID puts a first because a was inserted first, giving "1,0".
            Assert.Equal("1,0", string.Join(",", Sql("select FISCONFIRM from T_SAL_CONTAINER where FID in (@p0,@p1) order by FID", a, b).Rows.Cast<System.Data.DataRow>().Select(r => r[0])));
            Assert.Equal(0, (int)Call("BackConfirmContainer", new { Token = Token(), Ids = a.ToString() })["code"]);
            // Setting a back a second time fails because it is no longer confirmed.
            Assert.NotEqual(0, (int)Call("BackConfirmContainer", new { Token = Token(), Ids = a.ToString() })["code"]);
            Assert.Equal(0, Convert.ToInt32(Sql("select FISCONFIRM from T_SAL_CONTAINER where FID=@p0", a).Rows[0][0]));
        }

        [Fact]
        public void TracksAreAddedToAndRemovedFromTheWayBillsOfContainers()
        {
            string no = "NO" + Unique();
            // The track support row supplies the name that is copied into each waybill track row.
            long w = WayBill(Customer(), Container(no)), track = Id("insert into T_BD_SUPPORTINFO(FNUMBER,FNAME,FENAME) values(@p0,'已到港','ARRIVED')", "TR" + Unique());
            object body = new { Token = Token(), InsideNOCollection = new[] { no }, TrackId = track, Remarks = "港口" };
            Assert.Equal(0, (int)Call("BatchAddContainerTrackByInsideNO", body)["code"]);
            // The track row stores the track name with the request's Remarks, joined here with SQL
            // ||.
            Assert.Equal("已到港 港口", (string)Sql("select FTRACKNAME||' '||FREMARKS from T_SAL_WAYBILL_T where FWAYBILLID=@p0 and FTRACKID=@p1", w, track).Rows[0][0]);
            // An InsideNO that matches no container gives a non-zero code.
            Assert.NotEqual(0, (int)Call("BatchAddContainerTrackByInsideNO", new { Token = Token(), InsideNOCollection = new[] { "NONE" + Unique() }, TrackId = track })["code"]);
            // The same body removes the track again, leaving the waybill with no track rows at
            // all.
            Assert.Equal(0, (int)Call("BatchDelContainerTrackByInsideNO", body)["code"]);
            Assert.Equal(0, Sql("select 1 from T_SAL_WAYBILL_T where FWAYBILLID=@p0", w).Rows.Count);
        }

        [Fact]
        public void ContainerReceivablesAndFreightAreQueriedAndSaved()
        {
            long c = Customer(), ct = Container("NO" + Unique()), w = WayBill(c, ct);
            // The waybill receivable (50, audited) and the container receivable (20) add up to the
            // 70 checked below.
            Sql("insert into T_AR_RECEIVABLE(FWAYBILLID,FCUSTOMERID,FAMOUNT,FAUDITSTATUS) values(@p0,@p1,50,1)", w, c);
            Sql("insert into T_AR_RECEIVABLE(FCONTAINERID,FCUSTOMERID,FAMOUNT) values(@p0,@p1,20)", ct, c);
            Assert.Equal(70m, Call("QueryContainerReceivableById", new { Token = Token(), Id = ct })["data"].Sum(x => (decimal)x["Amount"]));
            // The freight is rewritten from the seeded 30 to 88, which QueryWayBillFreight then
            // reports.
            Assert.Equal(0, (int)Call("BatchModifyReceivableInfo", new { Token = Token(), Receivables = new[] { new { WayBillId = w, Freight = 88 } } })["code"]);
            JObject freight = Call("QueryWayBillFreight", new { Token = Token(), CustomerId = c, page = 1, limit = 5 });
            Assert.Equal("1:88", freight["count"] + ":" + (decimal)freight["data"].Single()["Freight"]);
            JToken count = Call("QueryCustoemrFreightCount", new { Token = Token(), Id = c })["data"].Single();
            // The customer count shows one waybill with a total amount of 50.
            Assert.Equal("1:50", count["WayBillCount"] + ":" + (decimal)count["TotalAmount"]);
        }

        [Fact]
        public void DwellTimeIsCountedAgainstTheCustomersLimit()
        {
            string no = "NO" + Unique();
            long c = Customer();
            // The waybill is stored nine days before the container's loading date.
            WayBill(c, Container(no, new DateTime(2026, 1, 10)), new DateTime(2026, 1, 1));
            // Without LimitDays the modify call is refused.
            Assert.NotEqual(0, (int)Call("ModifyTimeStatistics", new { Token = Token(), CustomerId = c })["code"]);
            Assert.Equal(0, (int)Call("ModifyTimeStatistics", new { Token = Token(), CustomerId = c, LimitDays = 7 })["code"]);
            JToken row = Call("TimeStatistics", new { Token = Token(), CustomerId = c })["data"].Single();
            // Nine days against a limit of 7 gives IsOverdue 1.
            Assert.Equal("9:7:1", row["Days"] + ":" + row["LimitDays"] + ":" + row["IsOverdue"]);
            // The same query on another host returns a per-customer summary (waybill count and
            // maximum days) instead of per-waybill rows.
            JToken sum = Call("TimeStatistics", new { Token = Token(), CustomerId = c }, "weida.tenant.test")["data"].Single();
            Assert.Equal("1:9:1", sum["WayBillCount"] + ":" + sum["MaxDays"] + ":" + sum["IsOverdue"]);
        }

        [Fact]
        public void DeliveryNoteListsTheWayBillsOfTheContainer()
        {
            string no = "NO" + Unique();
            long w = WayBill(Customer(), Container(no));
            ISheet sheet = Sheet(Call("ExportDeliveryNote", new { Token = Token(), InsideNO = no }));
            // Row 2 is the first data row: column 0 holds the waybill number and column 6 the
            // seeded qty 4.
            Assert.Equal(Number(w) + ":4", Cell(sheet, 2, 0) + ":" + Cell(sheet, 2, 6));
            // Exporting for an unknown InsideNO gives a non-zero code.
            Assert.NotEqual(0, (int)Call("ExportDeliveryNote", new { Token = Token(), InsideNO = "NONE" + Unique() })["code"]);
        }

        [Fact]
        public void InvoicesAndFreightStatementsAreExported()
        {
            long ct = Container("NO" + Unique()), w = WayBill(Customer(), ct);
            // One declaration line: qty 2 at unit price 10, amount 20.
            Sql("insert into T_SAL_WAYBILLDECLARE(WayBillId,GoodsName,Qty,UnitPrice,Amount) values(@p0,'灯',2,10,20)", w);
            // These export actions take a JSON array of selections, each carrying its own Token.
            var selected = new[] { new { Token = Token(), Id = w } };
            Assert.Equal("20", Cell(Sheet(Call("ExportInvoice_Quasadex", selected)), 2, 6));
            Assert.Equal("20", Cell(Sheet(Call("ExportInvoice_Pelvolin", selected)), 2, 6));
            // The discount and total invoices show 10 in column 6, while the plain invoices show
            // the amount 20.
            Assert.Equal("10", Cell(Sheet(Call("ExportDiscountInvoice_Pelvolin", selected)), 2, 6));
            Assert.Equal("10", Cell(Sheet(Call("ExportTotalInvoice_Pelvolin", new { Token = Token(), Id = ct })), 2, 6));
            ISheet statement = Sheet(Call("ExportAccountStatement_LuTe_three", new[] { new { Token = Token(), Id = ct } }));
            // The statement row carries the waybill number in column 0 and freight 30 in column 9.
            Assert.Equal(Number(w) + ":30", Cell(statement, 2, 0) + ":" + Cell(statement, 2, 9));
            // An unknown token is refused with the identification-error message.
            Assert.Contains("身份识别错误", (string)Call("BatchConfirmContainer", new { Token = "bad" })["msg"]);
        }
    }
}
