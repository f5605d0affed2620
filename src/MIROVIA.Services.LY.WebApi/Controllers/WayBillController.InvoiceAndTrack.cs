/*
 * Web API actions on the waybill controller. They export delivery invoices by container, list a
 * customer's exportable containers, backfill waybill track rows, and let an external customer
 * token look up express numbers or check itself. The two invoice actions follow one pattern. Each
 * starts from a Fail response, validates the payload and the session (internal check first, then
 * external), sets the session company from the request URL, calls ContainerDALHelper, and switches
 * to Success only at the end. Their exceptions are caught, logged under the action's label and
 * returned as the message. The track and lookup actions build SQL text and run it through
 * SqlHelper.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public partial class WayBillController : ApiController
    {
        /// <summary>
        /// Builds one UPDATE per waybill from four newline-separated lists. The lists are combined
        /// strictly by position, so the i-th line of each list goes into the same statement.
        /// </summary>
        [HttpPost]
        public  void updateDATA()
        {
            string Token
                = "<SESSION_TOKEN>";
       
            // ValidSession fills userSession through its ref parameter, and the company name is
            // set on the session before that call.
            UserSession userSession = new UserSession();
            userSession.LoginCompany = "示例公司";
            bool flag = CommonFunctionHelper.ValidSession(Token,ref userSession);

            string szOld = @"PRINELOR19822
PRINELOR20561
PRINELOR20578
PRINELOR20690
PRINELOR20814
PRINELOR21849
PRINELOR22561
PRINELOR22822
PRINELOR22826
PRINELOR22913
PRINELOR23393
PRINELOR23413
PRINELOR23414
PRINELOR23507
PRINELOR23508
PRINELOR23511
PRINELOR23512
PRINELOR23514
PRINELOR23515
PRINELOR23518
PRINELOR23519
PRINELOR23522
PRINELOR23523
PRINELOR23524
PRINELOR23525
PRINELOR23526
PRINELOR23527
PRINELOR23530
PRINELOR23531
PRINELOR23532
PRINELOR23533
PRINELOR23534
PRINELOR23535
PRINELOR23541
PRINELOR23543
PRINELOR23545
PRINELOR23546
PRINELOR23548
PRINELOR23550
PRINELOR23552
PRINELOR23562
PRINELOR23878
PRINELOR23880
PRINELOR23894
PRINELOR23895
PRINELOR23897
PRINELOR23898
PRINELOR23899
PRINELOR23900
PRINELOR23901
PRINELOR23902
PRINELOR23903
PRINELOR23906
PRINELOR23909
PRINELOR23910
PRINELOR23911
PRINELOR23912
PRINELOR23913
PRINELOR23914
PRINELOR23915
PRINELOR23916
PRINELOR23918
PRINELOR23919
PRINELOR23920
PRINELOR23921
PRINELOR23922
PRINELOR23923
PRINELOR23924
PRINELOR23925
PRINELOR23926
PRINELOR23928
PRINELOR23929
PRINELOR23930
PRINELOR23931
PRINELOR23932
PRINELOR23933
PRINELOR23934
PRINELOR23937
PRINELOR23938
PRINELOR23939
PRINELOR23941
PRINELOR24012
PRINELOR24014
PRINELOR24015
PRINELOR24016
PRINELOR24018
PRINELOR24019
PRINELOR24020
PRINELOR24021
PRINELOR24022
PRINELOR24023
PRINELOR24024
PRINELOR24025
PRINELOR24026
PRINELOR24042
PRINELOR24043
PRINELOR24045
PRINELOR24046
PRINELOR24047
PRINELOR24048
PRINELOR24049
PRINELOR24051
PRINELOR24052
PRINELOR24053
PRINELOR24054
PRINELOR24055
PRINELOR24062
PRINELOR24063
PRINELOR24066
PRINELOR24069
PRINELOR24071
PRINELOR24072
PRINELOR24074
PRINELOR24078
PRINELOR24080
PRINELOR24082
PRINELOR24084
PRINELOR24085
PRINELOR24283
PRINELOR24285
PRINELOR24286
PRINELOR24350
PRINELOR24534
PRINELOR24615
PRINELOR24616
PRINELOR24621
PRINELOR24622
PRINELOR24624
PRINELOR24752
PRINELOR25123
PRINELOR25617
PRINELOR25753
PRINELOR26143
PRINELOR26367
PRINELOR26420
PRINELOR26449
PRINELOR27219
PRINELOR27278
PRINELOR27314
PRINELOR27315
PRINELOR27667
PRINELOR28360
PRINELOR28402
PRINELOR28419
PRINELOR28665";
            string szOldNew = @"240725GR4730B3
240725HD09K91W
240724F7GBHT7Q
2407229DRJS349
240729TP02MFRE
2408015ESR4A4P
24070953TJXKQJ
240711ASW8UF4G
126499368154903
2408015AXYX0WB
240808NPPJB0GC
2407217UJJ772W
240526BQKKJSJ8
240808NTCHXVCX
240808NU2W6D5E
240807NNYVM5NT
240808PXRMFDD9
128241185869069
240808NWCV6QDR
240808PTPX0YS9
240808NT6AJUUX
127059678976591
240807NEWDJK9K
240807N88MBHXQ
240808NQNPXW35
240808NW4YFBNE
128339746496111
240808PQ0TN4HS
240808PS209K85
240808PUMTK5J2
128330950155281
240808PX3K3MEB
128339101972148
240808NRA9VW0K
240807N23W64JK
240808Q8M9S1BK
240808PRA6AG70
240808PCTMMNJU
240808NQ9HUHWS
240807NH29HR1G
240806K0KNN8YD
240804BSNPUQ41
240706USCVNH29
240807NCAR4BEX
128280135523761
240808Q3PG1ME5
240807N94UH51Q
240808PW4TWK7V
240808NRDE04GN
127119409742045
240808Q5CE5H6K
127128434742111
240807NC7RR07F
127107421536725
240808Q4222MNE
128365193528558
240808Q8DUS0AW
240808QDU1H7QA
240808Q8EDV5AC
240809RA5XTUSB
240808Q85FTG0T
240807NA5Y0JC0
240808QGFCGP5T
240808Q9RKB20D
240808QB0GAQJG
240808Q6QYHEF1
240808QH2GRF1X
240808Q70SU6QU
240808QM4Q1JD8
240808QUCX4T17
240808QQNFS773
240808QUHF3MAE
240808QYEAXAP0
240808QU67H8VH
240808QQXX48E0
240808QU49HQ1M
240808QHK120QU
240808QH42BUYS
240808QQCDW4NT
240808R2TQFAVT
240808QX1NEDS0
128391760020295
240809S6TRP9S0
240808NRUQSK3M
240809SH718QAC
240809SCSVKHUQ
240808R3HH0R0T
240808R3VVC8CD
240808R2ECM27P
240808R5RY0F18
240808R51BNQF1
128403342818673
240808R6M5R6RA
128368991808166
240809S7SPN58H
128397103174051
240809S3GSFD29
240809RPD3RUNY
240809SGJSQ4VN
240809SJETC91F
240808R5SRSP93
240809SF05E1VX
240808QUVSEG5F
128369983007537
127138003727224
240809RBEDX1RK
240809ST4BRECW
240809SK79C8G4
2407070KQT5PFA
240808QYKC5N5Y
240808R6T4DFA7
240808Q0NEW4D0
240809S7H40SB7
240809S4JKTVB3
240808R5W1MH90
240808QY08TS94
240808R5E3V5VS
240808QH0X6AY1
128016940057338
24070960XVRQJS
240704QG252TTN
240808QSDDVDS0
240808P51SF9SS
240718VAVNJJFD
240718VNSP22WW
240806HSPUM1FQ
240728SCX8UK9S
2312121UUW1NVH
240729U7MF84P0
240725HD09K91W
23件木桌
H709074036091901
240815AD1TDTYP
240809RXC2F5HX
240815BHCKU9A4
240808Q8K8CJNN
2408147XDGRFCY
240503AR1ETEWY
240715NUQK0KXN
127056785075210
2407301JN66RDS
240821SC9PRRD4
240815AD42VBKN
2407071NFW57D3
240821TXE3U0NE";
            string fGoodsName = @"30
2200
80
1288
65
71
20
20
20
85
87
20
20
99
125
24
321
25
41
46
212
33
116
25
164
25
52
25
56
61
60
104
67
60
44
600
200
72
34
52
20
126
31
113
36
67
167
105
113
38
20
41
96
40
106
42
46
24
74
74
41
86
53
26
16
23
74
174
215
24
114
78
59
231
45
46
142
55
43
71
17
132
43
81
294
98
33
46
15
19
26
43
30
53
48
134
26
17
63
33
40
456
49
54
19
68
98
21
20
35
156
112
97
40
137
167
320
64
247
20
20
510
659
20
20
20
20
20
48
145
1850
20
278
450
424
312
300
20
20
20
235
53
190
20
31";
            string fAct = @"鞋柜
会议桌
展示柜
椅子
鞋柜
洗衣机架
配件
配件
配件
办公桌
展示柜
配件
配件
推车
猫树
鸟笼
五斗柜
置物架
宠物推车
宠物推车
电视柜
置物架
展示柜
鸟笼
橱柜
办公桌
办公桌、升降椅
鞋柜
镜柜
供桌
衣架
展示柜
书架桌
电脑桌
床头柜
衣柜
床垫、围栏
滑板车
收纳架
床头柜
桌椅
鞋柜
配件
餐边柜
置物架
展示柜
橱柜
展示柜
餐边柜
鞋柜
镜柜
书架
床头柜
电视柜
花洒
电视柜
宠物推车
鞋架
椅子
鞋柜
宠物推车
衣柜
茶几
挂篮
台面置物柜
衣柜
鞋柜
展示柜
宠物推车
收纳柜
橱柜
鞋柜
床头柜
电视柜、洗衣机架
沙发
宠物推车
茶几、沙发凳、鞋柜
床头柜
浴室柜
鞋柜
橱柜
升降桌
床
桌椅
宠物推车
电视柜
展示柜
宠物推车
扫把
鞋柜
挂篮
衣柜
鞋架
书桌
折叠桌子
电脑桌
衣柜
儿童沙发
鞋柜
镜柜
衣柜
展示柜
办公桌
衣柜
书架
书桌
猫别墅
鞋架
配件
书桌
桌子
床头柜
升降桌椅
简易衣柜
床头柜
电视柜
公主床
餐边柜
沙发
配件
配件
梳妆台
茶几
配件
配件
配件
配件
配件
衣帽架
办公桌
木桌
配件
衣柜、衣柜
桌椅
餐椅
橱柜
橱柜
配件
配件
配件
电视柜
展示柜
电视柜
配件
猫咪包";
            // Line breaks are turned into commas before splitting, so the split relies on the
            // literals having CRLF line endings; with bare LF each list would stay one element.
            // The prefix is removed from the first list so each entry is a bare number that can be
            // used as fid.
            string[] szs = szOld.Replace("\r\n", ",").Replace("PRINELOR", "").Split(',');
            string[] szsnew = szOldNew.Replace("\r\n", ",").Split(',');
            string[] fGoodsNames = fGoodsName.Replace("\r\n", ",").Split(',');
            string[] fActs = fAct.Replace("\r\n", ",").Split(',');

            string szSql = "";
            // The loop is driven by the length of szs, so each of the other three arrays needs at
            // least as many entries, or indexing throws IndexOutOfRangeException. Example: i = 0
            // takes the first line of all four lists into one UPDATE for that fid.
            for (int i = 0; i < szs.Count(); i++)
            {
                // fActualDeclaredValue is spliced without quotes, so each fGoodsName line must be
                // a numeric literal; the name and number values are quoted.
                szSql += " update T_SAL_WAYBILL set FGOODSNAME='"+ fActs[i] + "',fActualDeclaredValue="+ fGoodsNames[i] + ",fCustNumer='" + szsnew[i] + "' where fid="+szs[i]+";";
            }
        }

        /// <summary>
        /// 根据柜号导派送发票
        /// </summary>
        [HttpPost]
        public IHttpActionResult ExportSendInvoiceByContainer(ContainerModel containerModel)
        {
            // The response starts as Fail. Every early return and the exception path leave it that
            // way; only a non-blank export result turns it into Success.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (containerModel == null)
                {
                    response.msg = "参数不能为空！";
                    return Json(response);
                }
                // The token is accepted if either the internal or the external session check
                // passes, and whichever check succeeds fills userSession through ref.
                if (!CommonFunctionHelper.ValidSession(containerModel.Token, ref userSession) && !CommonFunctionHelper.ExternalValidSession(containerModel.Token, ref userSession))
                {
                    response.msg = "身份识别错误，请重新登录！";
                    return Json(response);
                }
                if (string.IsNullOrWhiteSpace(containerModel.InsideNO))
                {
                    response.msg = "柜号不能为空！";
                    return Json(response);
                }
                if (containerModel.CustomerId == null || containerModel.CustomerId <= 0)
                {
                    response.msg = "客户ID不能为空！";
                    return Json(response);
                }
                // The company name is derived from the full lower-cased request URL and replaces
                // any value the session check put there.
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                List<ContainerModel> invoiceContainer = ContainerDALHelper.QueryInvoiceContainerByCustomer(containerModel);
                // A container can be exported only if it appears in the customer's invoice-ready
                // list; a null list is treated the same as a miss. The message reports the
                // container as holding waybills without invoices.
                if (invoiceContainer == null || !invoiceContainer.Any(i => i.InsideNO == containerModel.InsideNO))
                {
                    response.msg = "该柜子存在未生成发票的运单，不能导出！";
                    return Json(response);
                }

                // A null or empty waybill list ends the request before any export is attempted.
                List<ContainerWaybillModel> waybillCollection = ContainerDALHelper.QuerySendInvoiceWaybillByContainer(containerModel);
                if (waybillCollection == null || waybillCollection.Count <= 0)
                {
                    response.msg = "未查询到该客户在此柜子的运单！";
                    return Json(response);
                }
                // A fresh parameter object carries only the fields the export needs, fixes the
                // format to pdf and attaches the waybills just queried.
                ContainerModel exportPara = new ContainerModel
                {
                    Token = containerModel.Token,
                    CustomerId = containerModel.CustomerId,
                    InsideNO = containerModel.InsideNO,
                    ExportType = "pdf",
                    WayBillCollection = waybillCollection
                };
                // On success the returned GUID is sent back in msg, not in data. A blank result
                // leaves code at Fail with no message.
                string guid = ContainerDALHelper.ExportSendInvoice_DM(userSession, exportPara);
                if (!string.IsNullOrWhiteSpace(guid))
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = guid;
                }
            }
            catch (Exception ex)
            {
                // The caller gets the exception text with a full-width exclamation mark, while the
                // full exception detail goes to the error log under this action's label.
                response.msg = $"{ex.Message}！";
                CommonController.WriteErroLog(userSession, "运单_根据柜号导派送发票", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 查询客户可导出发票柜子
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryInvoiceContainerByCustomer(ContainerModel containerModel)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (containerModel == null)
                {
                    response.msg = "参数不能为空！";
                    return Json(response);
                }
                if (!CommonFunctionHelper.ValidSession(containerModel.Token, ref userSession) && !CommonFunctionHelper.ExternalValidSession(containerModel.Token, ref userSession))
                {
                    response.msg = "身份识别错误，请重新登录！";
                    return Json(response);
                }
                if (containerModel.CustomerId == null || containerModel.CustomerId <= 0)
                {
                    response.msg = "客户ID不能为空！";
                    return Json(response);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // No container-specific check is made here; the whole list is returned, and count
                // falls back to 0 when the DAL returns null.
                List<ContainerModel> containerCollection = ContainerDALHelper.QueryInvoiceContainerByCustomer(containerModel);
                response.code = HttpResponseCode.Success;
                response.data = containerCollection;
                response.count = containerCollection == null ? 0 : containerCollection.Count;

            }
            catch (Exception ex)
            {
                response.msg = $"查询柜子发票失败：{ex.Message}！";
                CommonController.WriteErroLog(userSession, "运单_查询客户可导出发票柜子", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// Backfills track history in two stages: waybills with no track rows get a first row, and
        /// waybills left with exactly one row get two more rows, timed after it.
        /// </summary>
        [HttpPost]
        public void RefreshTrack()
        {
            string Token
                = "<SESSION_TOKEN>";

            UserSession userSession = new UserSession();
            userSession.LoginCompany = "示例公司";
            bool flag = CommonFunctionHelper.ValidSession(Token, ref userSession);


            // First statement: each waybill with no row in T_SAL_WAYBILL_T and a status other than
            // '未到齐' and '已取消' gets a row with track id 42 and creator 1. The row is dated at the
            // waybill's arrival time, or at the current time when that is null.
            string Insert = @"insert into T_SAL_WAYBILL_T(FWAYBILLID,FTRACKID,FCREATERID,FCREATEDATE) select a.FID,42,1,isnull(FARRIVALTIME,GETDATE())  from T_SAL_WAYBILL a left join t_sal_waybill_T b on a.FID=b.fwaybillid where b.FID is null and FSTATUS!='未到齐' and  FSTATUS!='已取消';";
            // The second statement runs in the same batch after the insert. The waybills that just
            // got their first row are therefore counted among those with exactly one track row,
            // and maxDate is that single row's date.
            Insert += @"select FWAYBILLID,max(FCREATEDATE) maxDate from T_SAL_WAYBILL_T  group by FWAYBILLID having count(FWAYBILLID)=1";
                
            // The insert produces no rows, so the first table holds the result of the select.
            DataTable dt =SqlHelper.Query(Insert).Tables[0];

            string szHtml = "";

            // Each selected waybill adds two inserts. Example: maxDate 10:00 gives a 'YFH' track
            // between 12:01 and 12:58 and an 'LKFBZX' track between 14:01 and 14:58, because
            // Random.Next(1, 59) returns 1 to 58.
            for (int i=0;i< dt.Rows.Count; i ++)
            {
                DataRow dr = dt.Rows[i];
                Random rd = new Random();
                // Track ids are looked up by support-info number on every row rather than written
                // as constants.
                long? FSUPPORTINFOID = CommonCache.GetSupportInfoBySupportInfoNumber("YFH").Id;
                szHtml += @"insert into T_SAL_WAYBILL_T(FWAYBILLID,FTRACKID,FCREATERID,FCREATEDATE) values("
                    + dr["FWAYBILLID"]?.ToString() + ","
                    + FSUPPORTINFOID + ",1,'" + Transformation.ToDate( dr["maxDate"]).AddHours(2).AddMinutes(rd.Next(1, 59))
                    + "');";
               FSUPPORTINFOID = CommonCache.GetSupportInfoBySupportInfoNumber("LKFBZX").Id;
                szHtml += @"insert into T_SAL_WAYBILL_T(FWAYBILLID,FTRACKID,FCREATERID,FCREATEDATE) values("
                    + dr["FWAYBILLID"]?.ToString() + ","
                    + FSUPPORTINFOID + ",1,'" + Transformation.ToDate(Transformation.ToDate(dr["maxDate"])).AddHours(4).AddMinutes(rd.Next(1, 59))
                    + "');";
                
            }
            // All generated inserts run as one batch after the loop, so nothing from the second
            // stage is written until every row has been processed.
            SqlHelper.ExecuteSQL(szHtml);

            
        }

        /// <summary>
        /// UserId starts at -1 and is set by ProvingToken from the token. The query filters on it
        /// (using -1 if it is null), and the rows are returned only when it is positive and equals
        /// the CustomerId in the request.
        /// </summary>
        [HttpPost]
        public IHttpActionResult SearchForWaybillNumber(WayBillModel baseModel)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Success;

            long? UserId = -1;
            ExternalDALHelper.ProvingToken(baseModel, out UserId);

            // Number is a comma-separated list that is turned into a quoted IN list: single quotes
            // are doubled first, then each comma becomes ','. Example: "A1,B2" becomes
            // in('A1','B2'). The left joins keep waybills with no express record, which gives a
            // null FEXPRESSNO.
            string sql = @"select c.FEXPRESSNO,a.FNUMBER from T_SAL_WAYBILL a" +
                "   left join T_SAL_WAYBILL_E b on a.fid=b.FWAYBILLID left join T_SAL_DELIVERYEXPRESS c on c.Fid=b.FEXPRESSID " +
                "where  a.FCUSTOMERID=" + (UserId ?? -1) + " and a.FNUMBER in('" + baseModel.Number.Replace("'", "''").Replace(",", "','") + "')";
            DataTable data = SqlHelper.Query(sql).Tables[0];
            
            // A null UserId or a mismatch falls into the else branch; the queried table is not
            // returned and the response becomes Fail.
            if (UserId > 0 && baseModel.CustomerId == UserId)
            {
                response.data = data;
            }
            else
            {
                response.code = HttpResponseCode.Fail;
                response.msg = "Token错误";
            }
            
            return Json(response);

        }

        /// <summary>
        /// Uses the same token test as SearchForWaybillNumber, but code stays Success in both cases
        /// and the verdict is the boolean in data.
        /// </summary>
        [HttpPost]
        public IHttpActionResult CheckToken(WayBillModel baseModel)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Success;
            
            long? UserId = -1;
            ExternalDALHelper.ProvingToken(baseModel,out UserId);

            if (UserId > 0 && baseModel.CustomerId == UserId )
            {
                response.data = true;
            }
            else
            {
                response.data = false;
            }

                return Json(response);

        }
    }
}
