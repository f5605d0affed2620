/*
 * Walks group buying through the /api/Group endpoints: a leader opens a group with a main waybill,
 * customers join and add their parcels as numbered child waybills, and the group is closed,
 * reopened, transferred between, left and exported. Rows are seeded and checked with raw SQL
 * through the helpers from Program, and customer and express numbers carry the per-run suffix u.
 * Group returns both the group FID and the main waybill FID, and most later calls need the pair.
 * Rows reads the Excel file whose relative path an export returns in msg.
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
    public class GroupBuyingTests
    {
        /// <summary>
        /// Eight hex digits shared by every number this class inserts, so repeated runs do not
        /// collide on customer or express numbers.
        /// </summary>
        private static readonly string u = Guid.NewGuid().ToString("N").Substring(0, 8);

        private static long Id(string sql, params object[] args)
        {
            // Appends PostgreSQL's returning FID to an insert and returns the new key as a long.
            return Convert.ToInt64(Sql(sql + " returning FID", args).Rows[0][0]);
        }

        private static object Value(string sql, params object[] args)
        {
            return Sql(sql, args).Rows[0][0];
        }

        private static long Customer(string name)
        {
            // The suffixed name fills both FNUMBER and FNAME.
            return Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME) values(@p0,@p0)", name + u);
        }

        private static long Express(string no, long customerId, string status = "已入库")
        {
            // Parcels default to status 已入库, and the stored express number is no + u, so callers
            // must add u when they refer to it.
            return Id("insert into T_SAL_DELIVERYEXPRESS(FEXPRESSNO,FCUSTOMERID,FSTATUS) values(@p0,@p1,@p2)", no + u, (int)customerId, status);
        }

        /// <summary>
        /// 团长发起拼团，返回拼团 FID，主运单 FID
        /// </summary>
        private static long Group(long leader, out long father)
        {
            Assert.Equal("发起拼团成功！", (string)Post("/api/Group/AddGroup", new { Token = Token((int)leader), CustomerId = leader, Contact = "张三", Addr = "九龙" })["msg"]);
            // Takes the leader's newest group whose main waybill still has status 待成团, which is
            // the one just opened.
            var row = Sql("select g.FID,g.FWAYBILLID from T_SAL_GROUPBUYING g join T_SAL_WAYBILL w on w.FID=g.FWAYBILLID where g.FCUSTOMERID=@p0 and w.FSTATUS='待成团' order by g.FID desc limit 1", (int)leader).Rows[0];
            father = Convert.ToInt64(row[1]);
            return Convert.ToInt64(row[0]);
        }

        private static JObject Add(long group, long father, long customerId, string expressNos)
        {
            // Submits one row under the default token, and expressNos may hold several numbers
            // joined by commas.
            return Post("/api/Group/AddWaybillAndExpress", new { Token = Token(), tjdsz提交的数组 = new[] { new { ChildWAYBILLID = "", FatherFID = father, FatherNumber = "", FEXPRESSNO = expressNos, GroupFID = group, FCUSTOMERID = customerId } } });
        }

        private static object Data(long id, object row)
        {
            // Wraps one row as the submitted array under a token for the given user id.
            return new { Token = Token((int)id), tjdsz提交的数组 = new[] { row } };
        }

        [Fact]
        public void CustomersJoinGroupsAddParcelsAndTheGroupCloses()
        {
            long leader = Customer("L"), a = Customer("A"), b = Customer("B"), father;
            long g = Group(leader, out father);
            Assert.Equal("执行成功条数：1", (string)Post("/api/Group/joinGroup", Data(a, new { TID = g }))["msg"]);
            // Joining the same group a second time executes nothing.
            Assert.Equal("执行成功条数：0", (string)Post("/api/Group/joinGroup", Data(a, new { TID = g }))["msg"]);
            var mine = Post("/api/Group/QueryCustomerGroup", new { Token = Token((int)a) })["data"];
            // The member count is 2, the leader and A, and WayBillId is the main waybill.
            Assert.Equal(g + ":2:" + father, mine[0]["Id"] + ":" + mine[0]["MemberCount"] + ":" + mine[0]["WayBillId"]);

            long e1 = Express("GA1", a), e2 = Express("GA2", a), e3 = Express("GB1", b);
            Assert.Equal("添加成功！", (string)Add(g, father, a, "GA1" + u + ",GA2" + u)["msg"]);
            long childA = Convert.ToInt64(Value("select FWAYBILLID from T_SAL_WAYBILL_E where FEXPRESSID=@p0", (int)e1));
            // A's first child waybill is numbered T plus the main FID plus _1, with FCOMBINENO set
            // to the main FID.
            Assert.Equal("T" + father + "_1:" + a, Value("select FNUMBER||':'||FCUSTOMERID from T_SAL_WAYBILL where FID=@p0 and FCOMBINENO=@p1", (int)childA, father.ToString()));
            Assert.Equal("已下单", Value("select FISORDER from T_SAL_DELIVERYEXPRESS where FID=@p0", (int)e2));
            // The main waybill's statistics count A's two parcels.
            Assert.Equal(2, Convert.ToInt32(Value("select FEXPRESSBILL from T_SAL_WAYBILL_STATISTICS where FWAYBILLID=@p0", father)));
            // A parcel already ordered, or one not belonging to the customer, is refused.
            Assert.Equal("有包裹未预报或已下单！", (string)Add(g, father, a, "GA1" + u)["msg"]);
            Assert.Equal("有包裹非该客户预报的！", (string)Add(g, father, a, "GB1" + u)["msg"]);
            Assert.Equal("添加成功！", (string)Add(g, father, b, "GB1" + u)["msg"]);
            long childB = Convert.ToInt64(Value("select FWAYBILLID from T_SAL_WAYBILL_E where FEXPRESSID=@p0", (int)e3));
            // B's child waybill takes the next sequence number, _2.
            Assert.Equal("T" + father + "_2", Value("select FNUMBER from T_SAL_WAYBILL where FID=@p0", (int)childB));

            Assert.Equal(0, (int)Post("/api/Group/UpdateGroupDataStatus", Data(1, new { ExpressNO = "GB1" + u, CustomerId = b }))["code"]);
            // Code 0 when the parcel belongs to the given customer, and 1 when it does not; the
            // success sets pick status 1 on B's child waybill.
            Assert.Equal(1, (int)Post("/api/Group/UpdateGroupDataStatus", Data(1, new { ExpressNO = "GB1" + u, CustomerId = a }))["code"]);
            Assert.Equal(1, Convert.ToInt32(Value("select FPICKSTATUS from T_SAL_WAYBILL where FID=@p0", (int)childB)));

            var marks = Post("/api/Group/ObtainCornerMarkers", Data(1, new { FCUSTOMERID = a }))["data"][0];
            // Before closing, A shows one under qb, one under DKT and none under DJH.
            Assert.Equal("1:1:0", marks["qb"] + ":" + marks["DKT"] + ":" + marks["DJH"]);

            // type 1 closes the group, setting the main waybill to 待拣货 and stamping FCUTOFFTIME.
            object close = new { Token = Token(), ids = g.ToString(), type = "1", tjdsz提交的数组 = new[] { new { FID = father, FSTATUS = "待拣货" } } };
            Assert.Equal("操作成功！", (string)Post("/api/Group/ModifyGroup", close)["msg"]);
            Assert.NotEqual(DBNull.Value, Value("select FCUTOFFTIME from T_SAL_GROUPBUYING where FID=@p0", (int)g));
            Assert.Empty((JArray)Post("/api/Group/QueryCustomerGroup", new { Token = Token((int)a) })["data"]);
            // The middle figure is written as a literal here, so only qb and DJH are compared: A
            // now has one waiting to be picked.
            Assert.Equal("1:0:1", Post("/api/Group/ObtainCornerMarkers", Data(1, new { FCUSTOMERID = a }))["data"][0]["qb"] + ":0:" + Post("/api/Group/ObtainCornerMarkers", Data(1, new { FCUSTOMERID = a }))["data"][0]["DJH"]);
            Express("GA3", a);
            Assert.Equal("待拣货，不能再添加包裹！", (string)Add(g, father, a, "GA3" + u)["msg"]);

            // 只有团长的快递不能成团；type 2 重开
            long father2, g2 = Group(leader, out father2);
            Express("GL1", leader);
            Assert.Equal("添加成功！", (string)Add(g2, father2, leader, "GL1" + u)["msg"]);
            // A group whose only parcels are the leader's cannot be closed.
            Assert.Equal("该团至少有一个非团长的快递才可成团！", (string)Post("/api/Group/ModifyGroup", new { Token = Token(), ids = g2.ToString(), type = "1", tjdsz提交的数组 = new[] { new { FID = father2, FREMARKS = "x" } } })["msg"]);
            // type 2 reopens the first group with status 待成团, and its cutoff time is cleared.
            Assert.Equal("操作成功！", (string)Post("/api/Group/ModifyGroup", new { Token = Token(), ids = g.ToString(), type = "2", tjdsz提交的数组 = new[] { new { FID = father, FSTATUS = "待成团" } } })["msg"]);
            Assert.Equal(DBNull.Value, Value("select FCUTOFFTIME from T_SAL_GROUPBUYING where FID=@p0", (int)g));

            // 转团：A 的快递 GA2 转入第二个团，A 在该团新建子运单
            Assert.Equal("转团成功!", (string)Post("/api/Group/TransferGroup", Data(1, new { TH = father2, KDID = e2, SourceWaybillFID = childA }))["msg"]);
            // GA2 now sits on a child waybill of the second group that still belongs to A, A is a
            // member of that group, and the pick status is back to 0.
            Assert.Equal(father2 + ":" + a, Value("select w.FCOMBINENO||':'||w.FCUSTOMERID from T_SAL_WAYBILL_E e join T_SAL_WAYBILL w on w.FID=e.FWAYBILLID where e.FEXPRESSID=@p0", (int)e2));
            Assert.Equal(1L, Convert.ToInt64(Value("select count(1) from T_SAL_GROUPCUSTOMER where FGROUPID=@p0 and FCUSTOMERID=@p1", (int)g2, (int)a)));
            Assert.Equal(0, Convert.ToInt32(Value("select FPICKSTATUS from T_SAL_WAYBILL w join T_SAL_WAYBILL_E e on e.FWAYBILLID=w.FID where e.FEXPRESSID=@p0", (int)e2)));

            // 退团：已出货的快递不能退；入库的快递退团后空的子运单删除
            Sql("update T_SAL_DELIVERYEXPRESS set FSTATUS='已出货' where FID=@p0", (int)e3);
            // A shipped parcel cannot leave its group.
            Assert.Equal("退团失败!退团的快递已拣货不可退团", (string)Post("/api/Group/RefundGroup", Data(1, new { childWaybillFID = childB, KDID = e3 }))["msg"]);
            Assert.Equal("退团成功!", (string)Post("/api/Group/RefundGroup", Data(1, new { childWaybillFID = childA, KDID = e1 }))["msg"]);
            // childA held only GA1 after the transfer, so refunding it leaves the child waybill
            // empty and it is deleted; the parcel's order flag is cleared.
            Assert.Equal(0L, Convert.ToInt64(Value("select count(1) from T_SAL_WAYBILL where FID=@p0", (int)childA)));
            Assert.Equal("", Value("select FISORDER from T_SAL_DELIVERYEXPRESS where FID=@p0", (int)e1));
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/Group/joinGroup", new { Token = "x" })["msg"]);
        }

        private static string[] Rows(JObject r)
        {
            Assert.Equal(0, (int)r["code"]);
            // The msg field holds a path relative to AppRoot, and backslashes are turned to
            // slashes before it is joined.
            using (FileStream stream = File.OpenRead(Path.Combine(AppRoot, ((string)r["msg"]).Replace("\\", "/"))))
            {
                ISheet sheet = new XSSFWorkbook(stream).GetSheetAt(0);
                // Reads rows 0 to LastRowNum, joining each row's cells with "|", and a missing row
                // becomes an empty string.
                return Enumerable.Range(0, sheet.LastRowNum + 1).Select(i => sheet.GetRow(i) == null ? "" : string.Join("|", sheet.GetRow(i).Cells.Select(c => c.ToString()))).ToArray();
            }
        }

        [Fact]
        public void GroupBillsAndGoodsValuesAreExported()
        {
            long leader = Customer("EL"), a = Customer("EA"), father;
            long g = Group(leader, out father);
            Express("EX1", a);
            Add(g, father, a, "EX1" + u);
            // The only child waybill of this main waybill is A's.
            long child = Convert.ToInt64(Value("select FID from T_SAL_WAYBILL where FCOMBINENO=@p0", father.ToString()));
            Sql("update T_SAL_WAYBILL set FQTY=3,FWEIGHT=4.5,FTOTALDECLAREDVALUE=88 where FID=@p0", (int)child);
            Sql("update T_SAL_WAYBILL_FEE set FFREIGHT=30,FTOTALAMOUNT=36,FDELIVERYCHARGE=6 where FWAYBILLID=@p0", (int)child);
            long box = Id("insert into T_SAL_CONTAINER(FINSIDENO,FEXTERNALNO) values(@p0,@p1)", "N" + u, "X" + u);
            // The box lines give quantity 2, weight 4 and volume 0.5, which the bill reports
            // instead of the waybill's 3 and 4.5.
            Sql("insert into T_SAL_CONTAINER_W(FCONTAINERID,FWAYBILLID,FQTY,FWEIGHT,FVOLUME) values(@p0,@p1,2,4,0.5)", (int)box, (int)child);

            string[] bill = Rows(Post("/api/Group/ExportGroupbill", Data(1, new { FCOMBINENO = father })));
            // The bill line carries the container's external number, box figures 2, 4 and 0.5,
            // then 0, freight 30, delivery charge 6 and total 36 twice.
            Assert.Contains(bill, l => l.StartsWith("T" + father + "_1|EA" + u + "||X" + u + "|2|4|0.5|0|30|6|36|36|"));
            string[] custom = Rows(Post("/api/Group/ExportGroupbillCustom", Data(1, new { CustomerCode = "KH" + u, FCOMBINENO = father })));
            Assert.Equal("拼团账单 KH" + u, custom[0]);
            // The custom bill uses the waybill's own quantity 3 and weight 4.5 with total 36, and
            // its first row is the title with the customer code.
            Assert.Contains("T" + father + "_1|EA" + u + "|EX1" + u + "|3|4.5|36|待更新运费", custom);
            // A main waybill id of -1 gives code 1.
            Assert.Equal(1, (int)Post("/api/Group/ExportGroupbillCustom", Data(1, new { CustomerCode = "KH", FCOMBINENO = "-1" }))["code"]);

            // The goods value sheet lists the child waybill with declared value 88.
            Assert.Contains("T" + father + "_1|EA" + u + "||1|88", Rows(Post("/api/Group/ExportGroupBuyingGoodsValue", new { Token = Token(), FID = g })));
            Assert.Equal("导出团购订单货值统计表失败：缺少拼团FID！", (string)Post("/api/Group/ExportGroupBuyingGoodsValue", new { Token = Token() })["msg"]);
            // A body whose Id names no group returns the no-data message.
            Assert.Equal("未查询到可导出的拼团订单货值数据！", (string)Post("/api/Group/ExportGroupBuyingGoodsValue", new { Token = Token(), Id = 999999999 })["msg"]);
        }
    }
}
