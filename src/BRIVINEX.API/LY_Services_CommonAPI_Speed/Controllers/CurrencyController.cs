/*
 * Runs a generic, table-driven data API over waybill, container, fee, import and shopping tables.
 * Each action reads a JSON Conditions object from the request. turnConditions resolves its token
 * into a session and, switching on sbcs识别参数, fills in the SQL FROM text, column list, grouping,
 * sort and WHERE fragments. GetPageList, GetDataList and Export run that SQL, MakeData and Delete
 * write through SqlHelper and log the operation, and Import turns an uploaded Excel sheet into
 * rows for the same batch writer. turnWhere turns posted filter values into " and ..." fragments,
 * so the cases that filter depend on its key-matching and quoting rules. Callers without a normal
 * client session get table, fields and conditions only from the switch, never from the request.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.Model.API;
using MIROVIA.Services.LY.Model.BD;
using System.IO;
using System.Web.Configuration;


namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// The actions share one pipeline: turnConditions runs first, then each action checks the
    /// session again. turnConditions records IsClient and IsServer and throws for a missing token,
    /// but it still returns normally when a token fails both validations.
    /// </summary>
    public class CurrencyController : ApiController
    {
        /// <summary>
        /// 解析请求体为查询条件，并按识别参数设置表名、字段和条件
        /// </summary>
        /// <returns></returns>
        public Conditions turnConditions(string requestbody = "")
        {
            // An empty argument means the JSON is read from the request body. Import passes its
            // own decoded query parameter instead, so the body is not read on that path.
            if (requestbody == "")
            {
                requestbody = Request.Content.ReadAsStringAsync().Result;
            }
            // The raw text is parsed first. If that yields no object or no Token, the text is
            // URL-decoded and parsed a second time, so both plain and percent-encoded JSON bodies
            // are accepted.
            Conditions conditions = Transformation.ToObject<Conditions>(requestbody);
            if (conditions == null || string.IsNullOrWhiteSpace(conditions.Token))
            {
                conditions = Transformation.ToObject<Conditions>(HttpContext.Current.Server.UrlDecode(requestbody));
            }
            if (conditions == null || string.IsNullOrWhiteSpace(conditions.Token))
            {
                // Only a missing token throws here. A token that fails validation still produces a
                // Conditions object, with IsClient false and IsServer set by the external check.
                throw new Exception("身份Token未传入，请重新登录！");
            }

            // URL decoding turns a literal '+' into a space, so both characters are mapped to
            // "%2B". A token arriving as "ab c" or as "ab+c" becomes "ab%2Bc" before it is
            // validated.
            conditions.Token = conditions.Token.Replace("+", "%2B").Replace(" ", "%2B");  //AES解密中没有空格，必须替换回去
            UserSession userSession = new UserSession();
            // userSession ends up holding the out value of the last validation that ran. When the
            // client check fails, the external check runs next, and its session is the one kept
            // and attached below.
            conditions.IsClient = CommonFunctionHelper.ValidSession(conditions.Token, out userSession);
            if (!conditions.IsClient)  //如果不是正常登录，那就认为进入外部登录
            {
                conditions.IsServer = CommonFunctionHelper.ExternalValidSession(conditions.Token, out userSession);
            }

            // The reset runs whenever IsClient is false, whether or not the external check passed.
            // The matched case below must therefore supply bm表名 and the other SQL pieces itself.
            // An sbcs识别参数 with no case leaves them null.
            if (!conditions.IsClient)  //外部登录只能按识别参数访问：表名、字段、条件、分组和语句不取前台的，排序只取字段名
            {
                conditions.bm表名 = conditions.SelectField = conditions.ExportSelectField = conditions.fhdtj返回的条件 = conditions.GrouByField = conditions.withTable = conditions.qtyj其它语句 = conditions.ycxbm要查询的表名 = null;
                // sidx survives only if it holds nothing but word characters, dots, commas and
                // spaces. "a.fid desc, t0.FNUMBER" is kept, while "fid;x" or "(fid)" becomes null.
                conditions.sidx = Regex.IsMatch(conditions.sidx ?? "", @"^[\w., ]*$") ? conditions.sidx : null;
            }
            // The session is attached before the switch because several cases read UserId,
            // AllCompany, AllCountry or Stock while they build SQL text.
            conditions.userSession = userSession;
            // LoginCompany is derived from the lowercased request URL, not from the token. The
            // client export case below branches on this value.
            conditions.userSession.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
            string tableName = "";
            ///Condition1: 如果是访问同一个接口，代码太长，为了可读性，通过参数分拣
            ///Condition2: 做兼容，原sbcs 字段因为用错了，为了不改代码，就把原sbcs更正为原bzsb那个，
            ///在把 傻瓜传参的那个设为新的字段sbcs识别参数,以后慢慢都改，改到最后不写原bzsb
            switch (conditions.sbcs识别参数)
            {
                // Each case fills in the pieces that GetPageList splices into SQL text and the
                // other actions pass to SqlHelper. bm表名 is the FROM expression, SelectField or
                // ExportSelectField is the column list, GrouByField is the grouping, withTable is
                // a prefix statement, and fhdtj返回的条件 is a run of " and ..." fragments placed after
                // "where 1=1".
                case "骐盛成本":
                    conditions.bm表名 = $@"T_SAL_WAYBILL t0
left join  T_SAL_WAYBILL_FEE t1 on t0.FID=t1.FWAYBILLID
left join  T_SAL_CONTAINER_W t2 on t0.FID=t2.FWAYBILLID
left join  T_SAL_CONTAINER t3
	on t2.FCONTAINERID=t3.FID
left join  T_SAL_WAYBILL_C t4
	on t4.FWAYBILLID=t0.FID
left join  T_BD_STAFF	   t5
	on t0.FSALERID=t5.FID";
                    // CostFreight rounds unit price times charge volume to two places: 12.5 ×
                    // 3.333 = 41.6625 becomes 41.66. Profit subtracts both t4.FTOTALAMOUNT and
                    // t4.FABROADCOLLECTION from the fee row's actual payment. OrderTotal is an
                    // empty placeholder column.
                    conditions.SelectField = @" to_char(t0.FCREATEDATE,'YYYY-MM-DD') FCREATEDATE,t0.FMARKS,t0.FVOLUME,t1.FCHARGEVOLUME,t0.FACTUALDECLAREDVALUE,t0.FTOTALDECLAREDVALUE,t3.FDESTINATIONPORT,t3.FINSIDENO,t4.FABROADCOLLECTION,t1.FPAYMENTSTATUS,t4.FUNITPRICE,Round((t4.FUNITPRICE*t4.FCHARGEVOLUME),2) CostFreight,t4.FPAYCHARGE,t4.FTAX  ,t4.FEXTRASAMOUNT ,t4.FDELIVERYCHARGE ,t4.FPACKINGCHARGE ,t4.FTOTALAMOUNT,'' OrderTotal,t4.FTOTALAMOUNT-t4.FABROADCOLLECTION ActualPayment,t1.FACTUALPAYMENT FACTUALPAYMENT_FEE,t1.FACTUALPAYMENT-t4.FTOTALAMOUNT-t4.FABROADCOLLECTION Profit,t4.FREMARKS,t0.FREMARKS WaybillRemarks,t0.FBILLREMARKS";
                    // Posted keys choose fragments by substring. A key such as "t0.FCREATEDATE>="
                    // selects only the first fragment here, and "FINSIDENO" selects the LIKE
                    // fragment, which wraps the value in % wildcards.
                    conditions.fhdtj返回的条件 = turnWhere(new string[] {
                      " and t0.FCREATEDATE>='{0}' ",
                      " t0.FCREATEDATE<='{0}' ",
                      " and FMARKS in('{0}')",
                      " and FINSIDENO like '%{0}%' ",
                      " and t0.FSALERID={0} "}, conditions.qttjz前台提交值);
                    // This replace runs over the whole accumulated condition string, not just one
                    // value. Every comma anywhere in it becomes "','", so a value "A,B" becomes
                    // "A','B".
                    conditions.fhdtj返回的条件 = conditions.fhdtj返回的条件.Replace(",", "','");
                    break;
                case "费用统计":
                    // t12 collapses V_SAL_ContrainerEntry to one row per BillId, joining the
                    // inside numbers of all its containers with commas, so that join does not
                    // multiply waybill rows. The t1/t2 container join, by contrast, can repeat a
                    // waybill once per linked container.
                    conditions.bm表名 = @"T_SAL_WAYBILL t0 
left join T_SAL_CONTAINER_W t1 on t0.FID=t1.FWAYBILLID 
left join T_SAL_CONTAINER t2 on t2.FID=t1.FCONTAINERID 
left join T_BD_COMPANY t3 on t0.FCOMPANYID=t3.FID 
left join T_SAL_WAYBILL_FEE t4 on t0.FID=t4.FWAYBILLID 
left join T_SAL_WAYBILL_R t9 on t9.FWAYBILLID=t0.FID
left join T_AR_RECEIPT t5 on t5.FID=t9.FRECEIPTID
left join T_BD_BANKACCOUNT t6 on t5.FACCOUNTID=t6.FID
left join T_BD_CUSTOMER t7 on t7.FID=t0.FCUSTOMERID
left join T_BD_SUPPORTINFO t8 on t8.FID=t0.FSHIPPINGMETHODID
left join T_BD_SUPPORTINFO t10 on t10.FID=t0.FSHIPPINGMETHODID
left join T_BD_SUPPORTINFO t11 on t11.FID=t0.FPORTID
left join (select t3.BillId, max(ContainerId) as ContainerId, (select string_agg(t2.InsideNO,',') from V_SAL_ContrainerEntry t1
                                                left join V_SAL_Container t2 on t1.ContainerId = t2.Id where t1.BillId = t3.BillId) as InsideNO
                                                from V_SAL_ContrainerEntry t3 group by t3.BillId ) t12 on t0.FId = t12.BillId
";
                    conditions.SelectField = "t0.FNUMBER,t2.FINSIDENO,t0.FMARKS,FGOODSNAME,t3.FCOMPANYNAME,t11.FNAME PortName,t10.FNAME ShippingmethodName,t4.FCHARGEVOLUME,t4.FUNITPRICE,t4.FFREIGHT,t4.FTAX,t4.FEXTRASAMOUNT,t4.FDELIVERYCHARGE,t4.FPACKINGCHARGE,t4.FSPECIALOPERATIONFEE,t4.FPAYCHARGE,t4.FFUMIGATIONCOST,t4.FINSURANCECOST,t4.FCUSTOMSCLEARANCEFEE,t4.FCOUPON,t4.FACTUALPAYMENT,t4.FREMARKS,t0.FBILLREMARKS,t6.FBANKNAME,t5.FPAIDDATE,t0.FVOLUME,t0.FWEIGHT,t0.FQTY,t12.InsideNO";
                    // The fragments that test t0.FSHIPPINGMETHODID appear twice, once with "=" and
                    // once with " =". A posted key only picks the ones whose text contains it
                    // exactly.
                    conditions.fhdtj返回的条件 = turnWhere(new string[] {
                                               " and t0.FNUMBER in('{0}') ",
                                               " and t2.FINSIDENO='{0}' ",
                                               " and (t0.FMARKS ='{0}' or t7.FNAME ='{0}')",
                                               " and t0.FCUSTOMERID={0} ",
                                               " and t0.FSHIPPINGMETHODID={0} ",
                                               " and t0.FSTORAGEDATE<='{0}'",
                                               " and t0.FSTORAGEDATE>='{0}'",
                                               " and t0.FSHIPPINGMETHODID ={0}",
                                               " and t0.FPORTID={0}" }, conditions.qttjz前台提交值);
                    conditions.fhdtj返回的条件 = conditions.fhdtj返回的条件.Replace(",", "','");
                    // Fee rows with FPAYMENTSTATUS '待更新运费' are always excluded, whatever filters
                    // are posted. This filter is appended after the comma rewrite, so its quotes
                    // are left untouched.
                    conditions.fhdtj返回的条件 += " and t4.FPAYMENTSTATUS!='待更新运费' ";

                    break;
                case "获取仓库日记账余额":
                    conditions.bm表名 = "T_BD_WAREHOUSEJOURNAL ";
                    // The balance is income minus expenditure, summed per FFORTYPE group. Entries
                    // of +100/−30 and +50/0 give 120. max(FCURRENCY) simply yields one currency
                    // value per group.
                    conditions.SelectField = " sum(FINCOME-FEXPENDITURE) Blance,max(FCURRENCY) FCURRENCY ";
                    conditions.GrouByField = " FFORTYPE ";
                    conditions.fhdtj返回的条件 = turnWhere(new string[] {
                                               " and FHANDLEDBY ={0} ",
                                               " and FFORTYPE={0} "
                    }, conditions.qttjz前台提交值);
                    // sidx is emptied so that no client row order is requested for this grouped
                    // query.
                    conditions.sidx = "";
                    break;
                case "大管家客户端运单导出":   //大管家导出
                    // The client-side export has three layouts, chosen by the login company
                    // derived from the URL. Two company values share this first layout, one value
                    // has the next, and every other value takes the last.
                    if (userSession.LoginCompany == "alrania" || userSession.LoginCompany == "Quasadex")
                    {
                        conditions.bm表名 = $@" T_SAL_WAYBILL a 
    LEFT JOIN T_SAL_WAYBILL_E b ON a.FID = b.FWAYBILLID
    LEFT JOIN T_SAL_DELIVERYEXPRESS c ON c.FID = b.FEXPRESSID
    LEFT JOIN T_SAL_CONTAINER_W d ON d.FWAYBILLID = a.FID
    LEFT JOIN T_SAL_CONTAINER e ON e.FID = d.FCONTAINERID
    LEFT JOIN T_BD_CUSTOMER f ON f.FID = a.FCUSTOMERID";
                        // The "长" column packs each volume row of the waybill into one text. FQTY
                        // 2 with 50.7 × 40 × 30 yields "2件打包50*40*30" followed by CR LF, because
                        // FLOOR drops the fractions. The 宽, 高, 箱数, 材质 and 包装 columns are empty
                        // placeholders.
                        conditions.ExportSelectField = @"  a.FMarks AS ""唛头"",
    e.FINSIDENO AS ""柜号"",
    a.FNUMBER AS ""运单号"",
    c.FEXPRESSNO AS ""快递单号"",
    '' AS ""供应商/快递公司"",
    c.FGOODSNAME AS ""品名"",
    '' AS ""材质"",
    '' AS ""包装"",
 a.FWEIGHT AS ""重量"",
ISNULL(
        (
            SELECT string_agg(
                cast(FLOOR(v.FQTY) as VARCHAR(30)) + '件打包' + 
                cast(FLOOR(v.FLENGTH) as VARCHAR(30)) + '*' + 
                cast(FLOOR(v.FWIDTH) as VARCHAR(30)) + '*' + 
                cast(FLOOR(v.FHEIGHT) as VARCHAR(30)) + chr(13) + chr(10), '') -- 添加换行符
            FROM T_SAL_WAYBILL_V v
            WHERE v.FWAYBILLID = a.FID
        ), 
        ''
    )AS ""长"",
    '' AS ""宽"",
    '' AS ""高"",
    '' AS ""箱数"",
    a.FVOLUME AS ""方数"",
    to_char(c.FSTORAGEDATE,'YYYY-MM-DD')  AS ""快递入库日期"",
     to_char(a.FSTORAGEDATE,'YYYY-MM-DD') AS ""运单入库日期""";
                        // += keeps any condition text already on the object. For a non-client
                        // caller that text was nulled above, and C# string concatenation treats
                        // null as empty.
                        conditions.fhdtj返回的条件 += turnWhere(new string[] {
                                               " and a.FID in('{0}')",
                                               " and a.FCREATEDATE<='{0}'",
                                               " and a.FCREATEDATE>='{0}'",
                                               " and a.FCUSTOMERID = {0}"
                    }, conditions.qttjz前台提交值);
                        conditions.fhdtj返回的条件 = conditions.fhdtj返回的条件.Replace(",", "','");
                        // When the caller is an external session, or the string form of the posted
                        // values does not mention FCUSTOMERID, rows are limited to the session's
                        // UserId. A client session that posts an FCUSTOMERID filter relies on that
                        // filter instead.
                        if (conditions.IsServer || conditions.qttjz前台提交值.ToString().IndexOf("FCUSTOMERID") == -1)
                        {
                            conditions.fhdtj返回的条件 += " and a.FCUSTOMERID=" + userSession.UserId;
                        }
                        // The sort is fixed here, overriding any sidx the client sent or that
                        // survived the external-session check.
                        conditions.sidx = "a.fid desc";
                    }
                    else if (userSession.LoginCompany == "prilazo")
                    {
                        // g counts shipped ('已出货') waybills per phone number and subtracts one. A
                        // phone on four shipped waybills yields 3 in 集运次数. A phone with no shipped
                        // waybill gets no g row, and isnull shows 0.
                        conditions.bm表名 = @"T_SAL_WAYBILL a 
                        left join T_BD_STOCK b on a.FSTOCKID=b.FID
                        left join T_SAL_WAYBILL_STATISTICS c on a.FID=c.FWAYBILLID
                        left join T_SAL_WAYBILL_FEE  d on a.FID=d.FWAYBILLID
                        left join T_BD_SHIPPINGCHANNELENTRY e on a.FSHIPPINGCHANNELID=e.FID
                        left join (select FTEL,(COUNT(FTEL)-1) JYCS from T_SAL_WAYBILL where FSTATUS='已出货' group by FTEL ) g on a.FTEL=g.FTEL";
                        conditions.ExportSelectField = @"
                        isnull( (select string_agg(aa.FINSIDENO,',') from T_SAL_CONTAINER aa left join T_SAL_CONTAINER_W bb on aa.FID=bb.FCONTAINERID   where bb.FWAYBILLID = a.FID),'') ""柜号"",
                        isnull( (select string_agg(t1.FEXPRESSNO,',') from T_SAL_WAYBILL_E t0 left join T_SAL_DELIVERYEXPRESS t1 on t0.FEXPRESSID=t1.FID   where t0.FWAYBILLID = a.FID),'') ""快递单号"",
                        a.FNUMBER 订单号,b.FNAME 仓库,a.FCustNumer 电商平台订单号,a.FMARKS 唛头,a.FTRACKNO 国际单号,a.FSTATUS 状态,a.FGOODSNAME 货物品名,ISNULL(c.FExpressBill,0) 快递件数,ISNULL(a.FQTY,0) 件数,
                        isnull( (select string_agg(t1.FEXPRESSNO,',') from T_SAL_WAYBILL_E t0 left join T_SAL_DELIVERYEXPRESS t1 on t0.FEXPRESSID=t1.FID   where t0.FWAYBILLID = a.FID),'') ""快递信息"",
                        isnull( (select string_agg((CONCAT(cast(tb0.FLENGTH as NUMERIC(10, 2)),'')+'*'+CONCAT(cast(tb0.FWIDTH as NUMERIC(10, 2)),'')+'*'+CONCAT(cast(tb0.FHEIGHT as NUMERIC(10, 2)),'')),',') from T_SAL_WAYBILL_V tb0  where tb0.FWAYBILLID = a.FID),'') ""计费尺寸(长*宽*高)""
                        ,isnull( a.FVOLUME, 0 ) ""仓库体积"",isnull(a.FWEIGHT,0) ""实际重量"",isnull(d.FCHARGEVOLUME,0) ""计费体积/重量"",isnull(d.FACTUALPAYMENT,0) 应收费用,d.FTAX 增值税,a.FActualDeclaredValue 货物价值,isnull(d.fInsuranceCost,0) 保险费,e.FNAME 出货渠道, 	 to_char(a.FCREATEDATE,'YYYY-MM-DD HH24:MI:SS') 订单日期,a.FREMARKS 备注,a.FConsignees 收货人,a.FAddress 地址,a.FTEL 电话,isnull(JYCS,0) 集运次数";
                        conditions.fhdtj返回的条件 += turnWhere(new string[] {
                                               " and a.FID in('{0}')",
                                               " and a.FCREATEDATE<='{0}'",
                                               " and a.FCREATEDATE>='{0}'",
                                               " and a.FCUSTOMERID = {0}"
                    }, conditions.qttjz前台提交值);
                        conditions.fhdtj返回的条件 = conditions.fhdtj返回的条件.Replace(",", "','");
                        // Same customer scoping as the first layout: external sessions, and posts
                        // that never mention FCUSTOMERID, are pinned to the session's own UserId.
                        if (conditions.IsServer || conditions.qttjz前台提交值.ToString().IndexOf("FCUSTOMERID") == -1)
                        {
                            conditions.fhdtj返回的条件 += " and a.FCUSTOMERID=" + userSession.UserId;
                        }
                        conditions.sidx = "a.fid ";

                    }
                    else
                    {
                        // This fallback layout repeats the previous branch except that it has no
                        // 仓库体积 column.
                        conditions.bm表名 = @"T_SAL_WAYBILL a 
left join T_BD_STOCK b on a.FSTOCKID=b.FID
left join T_SAL_WAYBILL_STATISTICS c on a.FID=c.FWAYBILLID
left join T_SAL_WAYBILL_FEE  d on a.FID=d.FWAYBILLID
left join T_BD_SHIPPINGCHANNELENTRY e on a.FSHIPPINGCHANNELID=e.FID
left join (select FTEL,(COUNT(FTEL)-1) JYCS from T_SAL_WAYBILL where FSTATUS='已出货' group by FTEL ) g on a.FTEL=g.FTEL";
                        conditions.ExportSelectField = @"
isnull( (select string_agg(aa.FINSIDENO,',') from T_SAL_CONTAINER aa left join T_SAL_CONTAINER_W bb on aa.FID=bb.FCONTAINERID   where bb.FWAYBILLID = a.FID),'') ""柜号"",
isnull( (select string_agg(t1.FEXPRESSNO,',') from T_SAL_WAYBILL_E t0 left join T_SAL_DELIVERYEXPRESS t1 on t0.FEXPRESSID=t1.FID   where t0.FWAYBILLID = a.FID),'') ""快递单号"",
a.FNUMBER 订单号,b.FNAME 仓库,a.FCustNumer 电商平台订单号,a.FMARKS 唛头,a.FTRACKNO 国际单号,a.FSTATUS 状态,a.FGOODSNAME 货物品名,ISNULL(c.FExpressBill,0) 快递件数,ISNULL(a.FQTY,0) 件数,
isnull( (select string_agg(t1.FEXPRESSNO,',') from T_SAL_WAYBILL_E t0 left join T_SAL_DELIVERYEXPRESS t1 on t0.FEXPRESSID=t1.FID   where t0.FWAYBILLID = a.FID),'') ""快递信息"",
isnull( (select string_agg((CONCAT(cast(tb0.FLENGTH as NUMERIC(10, 2)),'')+'*'+CONCAT(cast(tb0.FWIDTH as NUMERIC(10, 2)),'')+'*'+CONCAT(cast(tb0.FHEIGHT as NUMERIC(10, 2)),'')),',') from T_SAL_WAYBILL_V tb0  where tb0.FWAYBILLID = a.FID),'') ""计费尺寸(长*宽*高)""
,isnull(a.FWEIGHT,0) ""实际重量"",isnull(d.FCHARGEVOLUME,0) ""计费体积/重量"",isnull(d.FACTUALPAYMENT,0) 应收费用,d.FTAX 增值税,a.FActualDeclaredValue 货物价值,isnull(d.fInsuranceCost,0) 保险费,e.FNAME 出货渠道, 	 to_char(a.FCREATEDATE,'YYYY-MM-DD HH24:MI:SS') 订单日期,a.FREMARKS 备注,a.FConsignees 收货人,a.FAddress 地址,a.FTEL 电话,isnull(JYCS,0) 集运次数";
                        conditions.fhdtj返回的条件 += turnWhere(new string[] {
                                               " and a.FID in('{0}')",
                                               " and a.FCREATEDATE<='{0}'",
                                               " and a.FCREATEDATE>='{0}'",
                                               " and a.FCUSTOMERID = {0}"
                    }, conditions.qttjz前台提交值);
                        conditions.fhdtj返回的条件 = conditions.fhdtj返回的条件.Replace(",", "','");
                        if (conditions.IsServer || conditions.qttjz前台提交值.ToString().IndexOf("FCUSTOMERID") == -1)
                        {
                            conditions.fhdtj返回的条件 += " and a.FCUSTOMERID=" + userSession.UserId;
                        }
                        conditions.sidx = "a.fid ";
                    }
                    break;
                case "大管家后台运单导出":   //大管家导出
                    // The back-office export applies no session-based customer filter, unlike the
                    // client export. It adds the destination from h and a full fee breakdown from
                    // d, with missing fees shown as 0 through isnull.
                    conditions.bm表名 = @"T_SAL_WAYBILL a 
left join T_BD_STOCK b on a.FSTOCKID=b.FID
left join T_SAL_WAYBILL_STATISTICS c on a.FID=c.FWAYBILLID
left join T_SAL_WAYBILL_FEE  d on a.FID=d.FWAYBILLID
left join T_BD_SHIPPINGCHANNELENTRY e on a.FSHIPPINGCHANNELID=e.FID
left join (select FTEL,(COUNT(FTEL)-1) JYCS from T_SAL_WAYBILL where FSTATUS='已出货' group by FTEL ) g on a.FTEL=g.FTEL
left join T_BD_SUPPORTINFO h on h.FID = a.FPORTID";
                    conditions.ExportSelectField = @"a.FNUMBER 订单号,b.FNAME 仓库,a.FCustNumer 电商平台订单号,a.FMARKS 唛头,a.FTRACKNO 国际单号,h.FNAME 目的地,a.FSTATUS 状态,a.FGOODSNAME 货物品名,ISNULL(c.FExpressBill,0) 快递件数,ISNULL(a.FQTY,0) 件数,
isnull( (select string_agg((CONCAT(cast(tb0.FLENGTH as NUMERIC(10, 2)),'')+'*'+CONCAT(cast(tb0.FWIDTH as NUMERIC(10, 2)),'')+'*'+CONCAT(cast(tb0.FHEIGHT as NUMERIC(10, 2)),'')),',') from T_SAL_WAYBILL_V tb0  where tb0.FWAYBILLID = a.FID),'') ""计费尺寸(长*宽*高)"",
isnull( (select string_agg(t1.FEXPRESSNO,',') from T_SAL_WAYBILL_E t0 left join T_SAL_DELIVERYEXPRESS t1 on t0.FEXPRESSID=t1.FID   where t0.FWAYBILLID = a.FID),'') ""快递信息""

,isnull(a.FWEIGHT,0) ""实际重量"",isnull(d.FCHARGEVOLUME,0) ""计费体积/重量"",isnull(d.FFREIGHT,0) 运费,isnull(d.FACTUALPAYMENT,0) 应收费用,d.FTAX 增值税,a.FActualDeclaredValue 货物价值,isnull(d.fInsuranceCost,0) 保险费,isnull(d.FPackingCharge ,0) 打包费,isnull(d.FSpecialOperationFee,0)  处理费,isnull(d.FPreferentialAmount,0)  优惠金额
,isnull(d.FCoupon,0)  优惠券,isnull(d.FExtrasAmount,0)  杂费,isnull(d.FCustomsClearanceFee,0)  清关费,isnull(d.FDeliveryCharge,0)  派送费,e.FNAME 出货渠道, 	 to_char(a.FCREATEDATE,'YYYY-MM-DD HH24:MI:SS') 订单日期,a.FREMARKS 备注,a.FConsignees 收货人,a.FAddress 地址,a.FTEL 电话,isnull(JYCS,0) 集运次数";
                    conditions.fhdtj返回的条件 += turnWhere(new string[] {
                                               " and a.FID in('{0}')",
                                               " and a.FCREATEDATE<='{0}'",
                                               " and a.FCREATEDATE>='{0}'",
                                               " and a.FCUSTOMERID = {0}"
                    }, conditions.qttjz前台提交值);
                    conditions.fhdtj返回的条件 = conditions.fhdtj返回的条件.Replace(",", "','");

                    conditions.sidx = "a.fid ";
                    break;
                case "轨迹管理":
                    // The CTEs live in withTable because GetPageList puts withTable in front of
                    // both the page query and the count query, and GetDataList passes it to
                    // SimpleSearch. WAYBILL_T is therefore in scope wherever bm表名 refers to it.
                    // SUPPORTINFO is limited to three support-info type numbers.
                    conditions.withTable = @"WITH SUPPORTINFO AS (
    SELECT
      a.FID, a.FNUMBER,a.FNAME
    FROM 
         T_BD_SUPPORTINFO a 
		 left join T_BD_SUPPORTINFOTYPE b on a.FSUPPORTINFOTYPEID=b.FID where b.FNUMBER in ('YDTYGj','GZTYGJ','ZCGJ')
),
 WAYBILL_T AS (
    SELECT 
       a.FID,a.FLOCATION,a.FWAYBILLID,a.FTRACKID, b.FNUMBER TrackNumber,case when  b.FNAME is null then a.FTRACKNAME else b.FNAME+a.FREMARKS end TrackName,a.FcreateDate TrackTime,
        ROW_NUMBER() OVER (PARTITION BY a.FWAYBILLID ORDER BY a.FcreateDate DESC) AS RowNum
    FROM 
        T_SAL_WAYBILL_T a left join SUPPORTINFO b on a.FTRACKID=b.FID
)";
                    // RowNum = 1 keeps only the newest track row per waybill, because ROW_NUMBER
                    // restarts for each waybill and sorts newest FcreateDate first. Each waybill
                    // therefore appears once. TrackName falls back to FTRACKNAME when no
                    // support-info row matched; otherwise it is the support-info name followed by
                    // the remarks.
                    conditions.bm表名 = $@"T_SAL_WAYBILL a 
left join  WAYBILL_T b on a.FID=b.FWAYBILLID and b.RowNum = 1
left join T_BD_CUSTOMER c on a.FCUSTOMERID=c.FID
left join T_SAL_WAYBILL_STATISTICS d on a.FID=d.FWAYBILLID
left join T_BD_SHIPPINGCHANNELENTRY e on a.FSHIPPINGCHANNELID=e.FID
left join SUPPORTINFO f on a.FPORTID=f.FID
";
                    conditions.SelectField = @"a.FPACKEDDATE,a.FMARKS,a.FID,a.FNUMBER WaybillNumber,a.FTRACKNO,a.FSTATUS WaybillStatus,a.FSTORAGEDATE,a.FCREATEDATE WaybillCreateTime,b.TrackName,b.TrackTime,b.TrackNumber,b.FID TrackID,b.FTRACKID DirFTRACKID ,c.FNUMBER CustomerNumber,c.FNAME CustomerName,d.FINSIDENO,e.FNAME ShippingName,f.FNAME PortName";
                    // FILEURL lists the waybill's sign-for file URLs joined by commas. It is NULL
                    // when there are none.
                    conditions.SelectField += @",(select string_agg(tb1.FILEURL,',') from T_BD_FILE TB1    WHERE a.FID = TB1.TABLEDATAID and TB1.TYPE='SignFor' and TB1.FORTABLE='T_SAL_WAYBILL') FILEURL";
                    // Fragments without {0}, such as " and b.TrackName is null", are appended
                    // unchanged. They are added whenever a non-blank posted value sits under a key
                    // they contain, for example key "b.TrackName is null" with value "1".
                    conditions.fhdtj返回的条件 += turnWhere(new string[] {
                                               " and (a.FNUMBER in('{0}') or (a.FMARKS in('{0}') and a.FMARKS!='') or c.FNUMBER in('{0}') )",
                                               " and a.FSTORAGEDATE<='{0}'",
                                               " and a.FSTORAGEDATE>='{0}'",
                                               " and d.FINSIDENO like '%{0}%'" ,
                                                " and a.FSTATUS='{0}' ",
                                               " and a.FSTATUS<>'{0}' ",
                                               " and b.FTRACKID={0} ",
                                               " and b.TrackName is null",
                                               " and a.FCUSTOMERID = {0}"
                    }, conditions.qttjz前台提交值);
                    // Cancelled and '未到齐' waybills are always excluded. The exclusion is appended
                    // after the comma rewrite, so its quotes stay intact.
                    conditions.fhdtj返回的条件 = conditions.fhdtj返回的条件.Replace(",", "','")
                        + " and a.FSTATUS<>'已取消' and FSTATUS<>'未到齐'";

                    break;
                case "查询运单以及费用":    //运单状态设置那里用到了
                    conditions.bm表名 = "T_SAL_WAYBILL a left join T_SAL_WAYBILL_FEE b on a.FID=b.FWAYBILLID";
                    conditions.SelectField = "a.FID,b.FPAYMENTSTATUS";
                    conditions.fhdtj返回的条件 += turnWhere(new string[] {
                                               " and a.FNUMBER='{0}'",
                    }, conditions.qttjz前台提交值);
                    break;
                case "区域单表":
                    conditions.bm表名 = "T_BD_AREACODE";
                    // GUO, SHENG, SHI and QU hold a value only for rows of FLEVEL 1, 2, 3 and 4
                    // respectively, so a flat area list spreads into per-level columns. Level 1
                    // looks up the support-info name through FPORTID rather than using the row's
                    // own FNAME.
                    conditions.SelectField = "*,case when FLEVEL=1 then (select  FNAME from T_BD_SUPPORTINFO b where FPORTID=b.FID) else '' end GUO,case when FLEVEL=2 then FNAME else '' end SHENG,case when FLEVEL=3 then FNAME else '' end SHI,case when FLEVEL=4 then FNAME else '' end QU";
                    conditions.fhdtj返回的条件 = turnWhere(new string[] {
                                               " and FCODE like '%{0}%' or FNAME like '%{0}%' ",
                                              }, conditions.qttjz前台提交值);
                    // IsHaveGuid is read only by MakeData, which forwards it to
                    // TurnBatchInserOrUpdateSql. Setting it here affects saves made with this
                    // sbcs识别参数, not queries.
                    conditions.IsHaveGuid = "N";
                    break;
                case "自取点单表":
                    // Here withTable is an update statement, not a CTE. When ids is a plain
                    // comma-separated digit list such as "3, 7,12", an update setting
                    // FFORBIDSTATUS=2 on those pickup points' shipping marks is put in front of
                    // the query. Only GetPageList and GetDataList use withTable, and GetPageList
                    // prefixes it to both of its statements. Any other ids text, such as "3,x",
                    // skips the update.
                    if (!string.IsNullOrWhiteSpace(conditions.ids) && Regex.IsMatch(conditions.ids, @"^\s*\d+(\s*,\s*\d+)*\s*$"))
                    {
                        conditions.withTable = "update T_BD_SHIPPINGMARKS set FFORBIDSTATUS=2 where FSELFPICKUPPOINTID in(" + conditions.ids + ");";
                    }
                    conditions.bm表名 = "T_BD_SELFPICKUPPOINT";
                    conditions.IsHaveGuid = "N";
                    conditions.fhdtj返回的条件 = turnWhere(new string[] {
                                               " and FSELFPICKUPPOINT like '%{0}%' ",
                                               " and FDETAILLADDRESS like '%{0}%'  ",
                                               " and FFORAREA like '%{0}%'",
                                               " and FSTATUS ='{0}' "
                                              }, conditions.qttjz前台提交值);
                    break;
                case "会员卡优惠统计":
                    // c joins only the customer's card with the latest FENDDATE. d totals the
                    // waybill count and fee amount for waybills created before that latest end
                    // date.
                    conditions.bm表名 = @"T_BD_CUSTOMER  a
left join T_BD_CUSTOMER_CARD b on a.FID=b.FCUSTOMERID  
left join T_BD_MEMBERCARDINFO c on b.FMEMBERCARDID=c.FID  and b.FENDDATE=(select max(FENDDATE) from T_BD_CUSTOMER_CARD where FCUSTOMERID=a.FID)
left join (select t0.FCUSTOMERID,count(t0.FID) WaybillNum,SUM(t1.FTOTALAMOUNT) TotalAmount from T_SAL_WAYBILL t0 left join T_SAL_WAYBILL_FEE t1 on t0.FID=t1.FWAYBILLID where t0.FCREATEDATE<(select max(FENDDATE) from T_BD_CUSTOMER_CARD where FCUSTOMERID=t0.FCUSTOMERID)  group by t0.FCUSTOMERID) d on d.FCUSTOMERID=a.FID
";
                    conditions.IsHaveGuid = "N";
                    // SaveAmount is TotalAmount × (100 − FDISCOUNT) / 100, so 500 with FDISCOUNT
                    // 90 gives 50. ISNULL turns a missing card or total into 0.
                    conditions.SelectField = @"a.FID CustomerID,a.FNAME CustomerName,a.FNUMBER CustomerNumber,a.FTEL,b.FBEGDATE,b.FENDDATE,c.FNAME MemberCardName,ISNULL(d.WaybillNum,0) WaybillNum,ISNULL(d.TotalAmount,0) TotalAmount,ISNULL(TotalAmount*(100-c.FDISCOUNT)/100,0) SaveAmount";
                    // The fourth fragment has no placeholder. It selects cards whose end date is
                    // after now but less than one month away. Like the two fragments before it, it
                    // is added whenever a posted key it contains carries a non-blank value.
                    conditions.fhdtj返回的条件 += turnWhere(new string[] {
                                               " and c.FID in({0})",
                                               " and b.FENDDATE>GetDate()",
                                               " and b.FENDDATE<getdate()",
                                               "and b.FENDDATE>getdate() and  (b.FENDDATE - interval '1 month')<GETDATE() ",
                                               " and (cast(a.FID as VARCHAR)='{0}' or a.FNAME='{0}' or a.FNUMBER='{0}')",
                                               " and  a.FCOMPANY in({0})",
                                              }, conditions.qttjz前台提交值);
                    // Results are always restricted to the session's AllCompany list, spliced into
                    // in(...), to customers holding a card whose number is neither MBR nor JMBR,
                    // and to positive totals.
                    conditions.fhdtj返回的条件 += " and  a.FCOMPANY in(" + userSession.AllCompany + ") and c.FID is not null and c.FNUMBER not in('MBR','JMBR') and d.TotalAmount>0 ";
                    break;
                case "运单费用表聚合查询":
                    conditions.bm表名 = "T_SAL_WAYBILL_FEE";
                    conditions.IsHaveGuid = "N";
                    // Returns one summed actual payment per customer and payment status. sidx is
                    // cleared, as in the other grouped cases.
                    conditions.SelectField = "ISNULL(SUM(FACTUALPAYMENT),0) FACTUALPAYMENT";
                    conditions.GrouByField = "FCUSTOMERID,FPAYMENTSTATUS";
                    conditions.sidx = "";
                    conditions.fhdtj返回的条件 += turnWhere(new string[] {
                                               " and FCUSTOMERID='{0}'",
                                               " and FPAYMENTSTATUS='{0}'"
                    }, conditions.qttjz前台提交值);
                    break;
                case "快递查询":
                    conditions.bm表名 = " T_SAL_DELIVERYEXPRESS a left join  T_BD_STOCK b on a.FSTOCKID=b.FID ";
                    conditions.SelectField = "a.FID,a.FEXPRESSNO,a.FSTORAGEDATE,b.FNAME StockName,a.FREMARKS ";
                    conditions.IsHaveGuid = "N";
                    conditions.fhdtj返回的条件 += turnWhere(new string[] {
                                               " and a.FCUSTOMERID={0}"
                    }, conditions.qttjz前台提交值);
                    break;
                case "查询分区信息":    //报价管理那用到了
                    // The derived table groups support-info rows of one fixed type id with their
                    // zone links, giving one row per support item and port. FPORTID can then be
                    // filtered directly.
                    conditions.bm表名 = @" (select a.FID,a.FNAME,b.FPORTID from T_BD_SupportInfo a left join T_BD_ZONEINFO b on a.FID=b.FZONEID where FSUPPORTINFOTYPEID=60  group by a.FID,a.FNAME,b.FPORTID )main";
                    conditions.IsHaveGuid = "N";
                    conditions.fhdtj返回的条件 += turnWhere(new string[] {
                                               " and FPORTID={0}"
                    }, conditions.qttjz前台提交值);
                    break;
                // The bag and shipping cases join a header table to its waybill links and
                // waybills. A header therefore appears once per linked waybill, and the left joins
                // keep headers that have no links. StorageDate falls back to the creation date
                // when no storage date is set.
                case "装袋查询":
                    conditions.bm表名 = $@"     T_SAL_BAG a left join T_SAL_BAG_W w on w.FBAGID=a.fid  left join T_SAL_WAYBILL c on w.FWAYBILLID=c.FID left join T_BD_SUPPORTINFO d on c.FGOODSNATUREID=d.FID left join T_BD_SUPPORTINFO e on c.FPORTID=e.FID left join  T_SAL_WAYBILL_STATISTICS f on f.FWAYBILLID=w.FWAYBILLID";
                    conditions.SelectField = @" a.FID,a.FPORTID,	a.FCODE,to_char(a.FDATE,'YYYY-MM-DD') FDATE	,	a.FSTATUS	,a.FSTOCKID	,a.FCOMPANYID	,a.FREMAKE,c.FID WaybillID,c.FNUMBER,FMARKS ,c.FREMARKS,d.FNAME GoodsNatureName,c.FQTY,c.FVOLUME,c.FWEIGHT,ISNULL(c.FSTORAGEDATE,c.FCREATEDATE) StorageDate,e.FNAME WaybillPortName,w.FID BAG_WID,f.FID STATISTICSFID";
                    conditions.fhdtj返回的条件 += turnWhere(new string[] {
                                               " and a.FID='{0}' "
                    }, conditions.qttjz前台提交值);
                    break;
                case "袋子轨迹查询":
                    // The track queries return every track column plus the owning bag or shipping
                    // code and the track's names from support info.
                    conditions.bm表名 = $@"T_SAL_BAG_T a left join T_SAL_BAG b on a.FBAGID=b.FID left join T_BD_SUPPORTINFO c on a.FTRACKID=c.FID";
                    conditions.SelectField = @" a.*,b.FCODE,c.FNAME TrackName,c.FENAME TrackEnName ";
                    conditions.fhdtj返回的条件 += turnWhere(new string[] {
                                               " and a.FBAGID='{0}' "
                    }, conditions.qttjz前台提交值);
                    break;
                case "袋子查询":
                    conditions.bm表名 = $@"T_SAL_BAG a left join T_BD_SUPPORTINFO b on a.FPORTID=b.FID";
                    conditions.SelectField = @"a.*,b.FNAME PORTNAME";
                    conditions.fhdtj返回的条件 += turnWhere(new string[] {
                                               " and a.FCOMPANYID={0} ",
                                               " and a.FDATE<='{0}'",
                                               " and a.FDATE>='{0}'",
                                               " and a.FCODE like '%{0}%'",
                                               " and a.FSTOCKID ='{0}'",
                                               " and a.FID='{0}' ",
                                               " and a.FSTATUS='{0}' "
                    }, conditions.qttjz前台提交值);
                    break;
                case "航运装箱查询":
                    conditions.bm表名 = $@"     T_SAL_SHIPPING a left join T_SAL_SHIPPING_W w on w.FSHIPPINGID=a.fid left join T_BD_SUPPORTINFO b on a.FPORTID=b.FID left join T_SAL_WAYBILL c on w.FWAYBILLID=c.FID left join T_BD_SUPPORTINFO d on c.FGOODSNATUREID=d.FID left join T_BD_SUPPORTINFO e on c.FPORTID=e.FID left join  T_SAL_WAYBILL_STATISTICS f on f.FWAYBILLID=w.FWAYBILLID";
                    conditions.SelectField = $@" a.FID,
	a.FAVIATIONMAINNO,
	a.FPORTID	,a.FAVIATIONCOMPANY	,a.FAVIATIONNO	,a.FBEGINAIRPORT	,a.FENDAIRPORT	,to_char(a.FBEGINTIME,'YYYY-MM-DD') FBEGINTIME	,to_char(a.FENDTIME,'YYYY-MM-DD')	FENDTIME,to_char(a.FSHIPMENTTIME,'YYYY-MM-DD')	FSHIPMENTTIME 	,a.FAGENT	,a.FSTATUS	,a.FSTOCKID	,a.FCOMPANYID	,a.FREMAKE,b.FNAME PORTNAME,c.FID WaybillID,c.FNUMBER,FMARKS ,c.FREMARKS,d.FNAME GoodsNatureName,c.FQTY,c.FVOLUME,c.FWEIGHT,ISNULL(c.FSTORAGEDATE,c.FCREATEDATE) StorageDate,e.FNAME WaybillPortName,w.FID SHIPPING_WID,f.FID STATISTICSFID";
                    conditions.fhdtj返回的条件 += turnWhere(new string[] {
                                               " and a.FID='{0}' "
                    }, conditions.qttjz前台提交值);
                    break;
                case "航运轨迹查询":
                    conditions.bm表名 = $@"T_SAL_SHIPPING_T a left join T_SAL_SHIPPING b on a.FSHIPPINGID=b.FID left join T_BD_SUPPORTINFO c on a.FTRACKID=c.FID";
                    conditions.SelectField = @" a.*,b.FAVIATIONMAINNO,c.FNAME TrackName,c.FENAME TrackEnName ";
                    conditions.fhdtj返回的条件 += turnWhere(new string[] {
                                               " and a.FSHIPPINGID='{0}' "
                    }, conditions.qttjz前台提交值);
                    break;
                case "航运管理查询":
                    conditions.bm表名 = "T_SAL_SHIPPING a left join T_BD_SUPPORTINFO b on a.FPORTID=b.FID  ";
                    conditions.SelectField = @" a.FID,
	a.FAVIATIONMAINNO,
	a.FPORTID	,a.FAVIATIONCOMPANY	,a.FAVIATIONNO	,a.FBEGINAIRPORT	,a.FENDAIRPORT	,to_char(a.FBEGINTIME,'YYYY-MM-DD') FBEGINTIME	,to_char(a.FENDTIME,'YYYY-MM-DD')	FENDTIME,to_char(a.FSHIPMENTTIME,'YYYY-MM-DD')	FSHIPMENTTIME 	,a.FAGENT	,a.FSTATUS	,a.FSTOCKID	,a.FCOMPANYID	,a.FREMAKE,b.FNAME PORTNAME";
                    conditions.fhdtj返回的条件 += turnWhere(new string[] {
                                               " and a.FCOMPANYID={0} ",
                                               " and a.FSHIPMENTTIME<='{0}'",
                                               " and a.FSHIPMENTTIME>='{0}'",
                                               " and a.FAVIATIONMAINNO like '%{0}%'",
                                               " and a.FSTOCKID ='{0}'",
                                               " and a.FID='{0}' "
                    }, conditions.qttjz前台提交值);
                    break;
                case "包含代理的运单已付款":
                    conditions.SelectField = @"
t0.FID,t0.FQTY,t0.FTRACKNO,t0.FMARKS,t0.FGOODSNAME,t0.FVOLUME,t0.FWEIGHT,t0.FSTORAGEDATE,t0.FCOMBINENO,t0.FORDERTYPE,t0.FSTATUS,t0.FREMARKS,t0.FPAYMENTMETHOD,t0.FVALUEADDEDSERVICES,t0.FWOVENBAGS,t0.FEXPRESSBAG,t0.FCARTONS,t0.FBILLREMARKS,t0.FCOMPANYID,t0.FSALERID,t0.FNUMBER WAYBILLNUMBER,t0.FACTUALDECLAREDVALUE,t0.FISINSURANCE,
t1.FNAME  CUSTOMERNAME,t1.FNUMBER CUSTOMERNUMBER,
t2.*,
t4.FINSIDENO,
t5.FCOMPANYNAME,
t6.FNAME   SHIPPINGCHANNELNAME,
t7.PAIDAMOUNT,
t8.FNAME SHIPPINGMETHODNAME,
t9.FNAME SALERNAME,
t11.FNAME GOODSNATURENAME
";
                    // t2 stacks fee rows from T_SAL_WayBill_Fee and T_SAL_WayBill_Fee_A with union
                    // all, so a waybill with fee rows in both tables appears once per fee row. t7
                    // reduces express links to one row per waybill, with the express count, total
                    // pieces and summed paid amount.
                    conditions.bm表名 = $@"

T_SAL_WAYBILL t0 
left join T_BD_CUSTOMER t1 on t0.FCUSTOMERID=t1.FId
-----费用表开始
left join (

select a.FID FEEID, a.FWAYBILLID,a.FPAYMENTSTATUS,to_char(a.FCREATEDATE,'YYYY-MM-DD HH24:MI:SS') FEECREATEDATE,a.FTOTALAMOUNT,a.FCHARGEVOLUME,a.FFREIGHT,a.FTAX,a.FEXTRASAMOUNT,a.FDELIVERYCHARGE,a.FPACKINGCHARGE,a.FSPECIALOPERATIONFEE,a.FPAYCHARGE,a.FFUMIGATIONCOST,a.FINSURANCECOST,a.FCUSTOMSCLEARANCEFEE,a.FPREFERENTIALAMOUNT,a.FCOSTFREIGHT,a.FACTUALPAYMENT,FUNITPRICE,a.FCOUPON from T_SAL_WayBill_Fee a
union all
select a.FID FEEID,a.FWAYBILLID,a.FPAYMENTSTATUS ,to_char(a.FCREATEDATE,'YYYY-MM-DD HH24:MI:SS') FEECREATEDATE,a.FTOTALAMOUNT,a.FCHARGEVOLUME,a.FFREIGHT,a.FTAX,a.FEXTRASAMOUNT,a.FDELIVERYCHARGE,a.FPACKINGCHARGE,a.FSPECIALOPERATIONFEE,a.FPAYCHARGE,a.FFUMIGATIONCOST,a.FINSURANCECOST,a.FCUSTOMSCLEARANCEFEE,a.FPREFERENTIALAMOUNT,a.FCOSTFREIGHT,a.FACTUALPAYMENT,a.FUNITPRICE,a.FCOUPON from T_SAL_WayBill_Fee_A a

) t2 on t0.FID=t2.FWAYBILLID
-----费用表结束
left join T_SAL_CONTAINER_W t3 on t0.FID=t3.FWAYBILLID
left join T_SAL_CONTAINER t4 on t3.FCONTAINERID=t4.FID
left join T_BD_COMPANY t5 on t0.FCOMPANYID=t5.FID
left join  T_BD_SHIPPINGCHANNELENTRY t6 on t0.FSHIPPINGCHANNELID=t6.FID
------运单快递表开始
 left join (

 select count(FEXPRESSID) as EXPRESSBILL ,FWAYBILLID ,sum(b.FPCS) as ExpressQTY,sum(isnull(FPaidAmount,0)) as PAIDAMOUNT from 
 T_SAL_WayBill_E a 
 left join T_SAL_DeliveryExpress b  on a.FEXPRESSID=b.FId group by FWAYBILLID 
 ) t7 on t0.FID= t7.FWAYBILLID  

---运单快递表结束
left join T_BD_SUPPORTINFO t8 on t0.FSHIPPINGMETHODID=t8.FID
left join T_BD_STAFF t9 on t0.FSALERID=t9.FID

left join T_BD_SUPPORTINFO t11 on t0.FGOODSNATUREID=t11.FID


";
                    // The two storage-date fragments use strict < and >, so the bound dates
                    // themselves are excluded, unlike the >= and <= used by most other cases.
                    conditions.fhdtj返回的条件 += turnWhere(new string[] {
                                              " and t0.FCOMPANYID in('{0}') ",
                                               " and t0.FSTATUS in('{0}')",
                                               " and t0.FSALERID={0} ",
                                               " and t0.FSTORAGEDATE<'{0}'",
                                               " and t0.FSTORAGEDATE>'{0}'",
                                                " and  (t0.FNUMBER like '%{0}%'  or t1.FNAME like '%{0}%'  or t0.FMARKS like '%{0}%'  )",
                                               " and t4.FINSIDENO like '%{0}%'",
                                               " and t2.FPAYMENTSTATUS ='{0}'" }, conditions.qttjz前台提交值);
                    conditions.fhdtj返回的条件 = conditions.fhdtj返回的条件.Replace(",", "','");
                    break;
                case "客户查询货物":
                    // The customer filter is built into the derived table from the session UserId,
                    // so only the logged-in customer's waybills come back, whatever is posted. c1
                    // keeps the smallest container id per waybill and h the largest image URI, so
                    // neither join repeats rows. For one shipping method id the displayed date is
                    // FDELIVERYDATE; otherwise it is the storage date, falling back to the
                    // creation date.
                    conditions.bm表名 = String.Format(@"(select  a.FMARKS,a.FID,a.FNUMBER,case when a.FShippingMethodId=16 then a.FDELIVERYDATE else isnull(a.FSTORAGEDATE,a.FCREATEDATE) end  FSTORAGEDATE,a.FSTATUS,a.FQTY,a.FVOLUME,a.FWEIGHT,a.FAddress,'' MARKS,a.FGOODSNAME
					,  d.FINSIDENO ,a.FShippingMethodId ShippingMethodId ,d.FID CONTAINERID
				   ,case when (a.FSTOCKID=8 and a.FShippingMethodId=14) or a.FShippingMethodId=16 then a.FRemarks else   a.FDELIVERYEXPRESSNO end FEXPRESSNO
                    ,f.FNAME as ShippingChannelName,a.FISCOMPLETE IsComplete
					,g.FPAYMENTSTATUS,g.FCHARGEVOLUME,g.FUNITPRICE,g.FTOTALAMOUNT
					,ISNULL(h.ImageId,'0') ImageId
from T_SAL_WAYBILL a
				
					left join (select min(w.FCONTAINERID) minFcontainerID,FWAYBILLID from T_SAL_CONTAINER_W w group by  FWAYBILLID) c1 on a.FID=c1.FWAYBILLID
					left join T_SAL_CONTAINER d on c1.minFcontainerID=d.FID
                    left join T_BD_SHIPPINGCHANNELENTRY f on a.FSHIPPINGCHANNELID=f.FID
					left join T_SAL_WAYBILL_FEE g on g.FWAYBILLID=a.FID
					left join (select FWAYBILLID,max(FIMAGEURI) ImageId from T_SAL_WAYBILL_I group by FWAYBILLID) h on a.FID=h.FWAYBILLID
                   
					where 1=1  and  a.FCUSTOMERID={0}
)main
", userSession.UserId);
                    // main.FSTORAGEDATE is the value computed in the subquery, so the date
                    // fragments filter on that derived date rather than on the raw column.
                    conditions.fhdtj返回的条件 += turnWhere(new string[] {
                                               " and (main.FINSIDENO like '%{0}%' or main.FNUMBER like '%{0}%')",
                                               " and (main.FNUMBER like '%{0}%' or main.FMARKS like '%{0}%')",
                                                " and main.FSTORAGEDATE<'{0}'",
                                                " and main.FSTORAGEDATE>'{0}'",
                                                " and main.FSTATUS in('{0}')",
                                                " and main.FPAYMENTSTATUS ='{0}'",
                                                " and  main.FEXPRESSNO like '%{0}%'"}, conditions.qttjz前台提交值);
                    conditions.fhdtj返回的条件 = conditions.fhdtj返回的条件.Replace(",", "','");
                    break;
                case "物流对接":
                    // The shipping-integration view is joined to its channel supplier.
                    conditions.bm表名 = $@" V_SAL_WayBill a left join V_BD_Channel_supplier b on a.ChannelSupplierId=b.Id ";
                    conditions.SelectField = $@"a.orderid, '' kws,a.Id,a.Number,CustomerNumber,a.CustomerName,a.QTY,a.Weight,CombineNO,CustomerId,ActualDeclaredValue
                                                ,a.Volume,a.GoodsName,ShippingMethodNumber,ShippingMethodName,ShippingMethodId,a.GoodsNatureName,a.Status,a.Remarks
                                                ,a.GoodsNatureId,IsCombine,a.CreateDate,ShippingChannelId,ShippingChannelNumber,ShippingChannelName
                                                ,WriteOffStatus,WriteOffAmount,Freight,Tax,ExtrasAmount,PrintFormatId,PrintFormatName
                                                ,DeliveryCharge,PackingCharge,SpecialOperationFee,PayCharge,TotalAmount,ChannelRemark,ChannelSupplierRemark                                                            
                                                ,CustomerVolume,UnitPrice,PreferentialAmount,a.ChargeVolume,a.TrackNo,a.CostFreight,ChannelSupplierId 
                                                ,Postcode,Address,Tel,a.Marks,Consignees,a.PortId ,a.SalerName,a.SalerId,OrderType,a.PackedDate,a.DeliveryDate,CustNumer
                                                ,SupplierCode ,Account,PrintCount,PortName";
                    // Fragments without a placeholder, such as the print-count and track-number
                    // tests, are switched on by any non-blank posted value under a key they
                    // contain. "PrintCount>0" and "PrintCount=0" need distinct keys to be chosen
                    // separately.
                    conditions.fhdtj返回的条件 += turnWhere(new string[] {
                        " and  a.Id={0} "," and a.CreateDate<='{0}' ",
                        " and a.CreateDate>='{0}' "," and  PrintCount>0 "," and  PrintCount=0 "," and (a.TrackNo='' or a.TrackNo is null ) "," and (a.TrackNo<>'' and a.TrackNo is not null ) ",
                        " and supplierCode='{0}'"," and (a.Number like '%{0}%' or a.Marks like '%{0}%'  or a.TrackNo like '%{0}%' or a.CustomerName like '%{0}%' or kws='kws') " }, conditions.qttjz前台提交值);
                    break;
                case "查询好线鹿的投诉建议":
                    // Each recommendation row carries the creator's customer name and its attached
                    // file URLs joined by commas.
                    conditions.bm表名 = $@" (select a.*,b.FNAME,(select string_agg(tb1.FILEURL,',') from T_BD_FILE TB1    WHERE a.FID = TB1.TABLEDATAID and TB1.FORTABLE='T_BD_Recommendation') FILEURL  from T_BD_Recommendation a left join T_BD_CUSTOMER b on a.FCreateID=b.FID ) main";
                    conditions.fhdtj返回的条件 += turnWhere(new string[] { " "}, conditions.qttjz前台提交值);
                    break;
                case "好线鹿客户端的订单查询":
                    // d and f pre-aggregate express numbers and image URIs with max per waybill,
                    // so each waybill stays a single row in main.
                    conditions.bm表名 = @"(select a.FID YSSYDFID,a.FORDERID,a.FID,a.FNUMBER,a.FMARKS,a.FGOODSNAME,a.FQTY,a.FWEIGHT,a.FVOLUME,a.FAddress,a.FSTATUS,a.FREMARKS,a.FSTORAGEDATE,FPORTID,a.FCUSTOMERID,a.FTRACKNO,a.FPAYMENTMETHOD,a.FDELIVERYDATE,a.FConsignees
,b.FCHARGEVOLUME,b.FTOTALAMOUNT,b.FPaymentStatus
,c.FNAME ShippingChannelName,FTIMELINESS,
d.FEXPRESSNO,
f.FIMAGEURI,
g.FNAME GOODSNATUREName
from T_SAL_WAYBILL a 
left join  T_SAL_WAYBILL_FEE b on a.FID=b.FWAYBILLID
left join T_BD_SHIPPINGCHANNELENTRY c on c.FID=a.FShippingChannelId
left join (select FWAYBILLID,max(FEXPRESSNO) FEXPRESSNO from T_SAL_WAYBILL_E a left join T_SAL_DELIVERYEXPRESS b on a.FEXPRESSID=b.FID group by  FWAYBILLID) d on d.FWAYBILLID=a.FID 
--left join T_SAL_DELIVERYEXPRESS e  on e.FID=d.FEXPRESSID 
left join (select FWAYBILLID,max(FIMAGEURI) FIMAGEURI from T_SAL_WAYBILL_I group by FWAYBILLID) f  on a.FID=f.FWAYBILLID
left join T_BD_SUPPORTINFO g on g.FID=a.FGOODSNATUREID
) main
";
                    // The last fragment applies the same posted text three ways: to express
                    // numbers through a subquery on YSSYDFID, and to the waybill number and the
                    // consignee.
                    conditions.fhdtj返回的条件 += turnWhere(new string[] {
                        " and FPaymentStatus in('{0}')",
                        " and FSTATUS in('{0}')",
                        " and FCUSTOMERID={0}",
                        " and (YSSYDFID in(select FWAYBILLID from T_SAL_WAYBILL_E a left join T_SAL_DELIVERYEXPRESS b on a.FEXPRESSID=b.FID where b.FEXPRESSNO like '%{0}%' group by  FWAYBILLID) or (FNUMBER like '%{0}%' or FConsignees like '%{0}%'))" }, conditions.qttjz前台提交值);
                    conditions.fhdtj返回的条件 = conditions.fhdtj返回的条件.Replace(",", "','");
                    break;
                case "查询图片":
                    conditions.bm表名 = "T_BD_FILE";
                    // = rather than += replaces any condition text the client sent, leaving only
                    // what turnWhere builds.
                    conditions.fhdtj返回的条件 = turnWhere(new string[] {
                                               " and FORTABLE='{0}'",
                                               " and TYPE='{0}'",
                                               " and TABLEDATAID='{0}'" }, conditions.qttjz前台提交值);
                    break;
                case "获取所有线路流水":
                    // c sums weight, volume and cartons per line. For rows whose FDONOTYPE is
                    // 'ENT' the values come from the linked waybill, matched by FDONO against the
                    // waybill id as text; other rows use their own columns. d counts the rows
                    // still at '已安排线路' per line.
                    conditions.bm表名 = @"T_SAL_CABINETLINE a left join T_BD_SUPPORTINFO b on a.FDRIVERID=b.FID 
left join (select FCABINETLINEID,sum(FWEIGHT) FWEIGHT,sum(FCBM) FCBM,sum(FCTN) FCTN from  
(select t0.FCABINETLINEID,case when t0.FDONOTYPE='ENT' then t1.FWEIGHT else t0.FWEIGHTA end  FWEIGHT,case when t0.FDONOTYPE='ENT' then t1.FVolume 
else t0.FCBM end FCBM,case when t0.FDONOTYPE='ENT' then t1.FQTY else t0.FCTN end  FCTN from T_SAL_CABINETWAYBILL t0 left join T_SAL_WAYBILL t1  
on t0.FDONO=cast(t1.FID as varchar(60)) ) chil group by FCABINETLINEID ) c on a.FID=c.FCABINETLINEID
left join (select FCABINETLINEID,count(FSTATUS) UndeliveredCTN  from  T_SAL_CABINETWAYBILL where FSTATUS='已安排线路' group by FCABINETLINEID) d on d.FCABINETLINEID=a.FID";
                    conditions.SelectField = "a.FID,a.FNUMBER,a.FAREA,a.FDELIVERDATE,a.FPICKUPDATE,b.FNAME FDRIVERNAME,c.FCABINETLINEID,c.FCBM,c.FCTN,c.FWEIGHT ,isnull(d.UndeliveredCTN,0) UndeliveredCTN";
                    conditions.sidx = "a.FID desc";
                    conditions.fhdtj返回的条件 = turnWhere(new string[] {
                                    " and a.FNUMBER like '%{0}%'",
                                    " and a.FDRIVERID ='{0}'",
                                                }, conditions.qttjz前台提交值);
                    // A PDA caller additionally sees only lines with at least one such undelivered
                    // row.
                    if (conditions.type == "PDA")
                    {

                        conditions.fhdtj返回的条件 += @"and isnull(d.UndeliveredCTN, 0)>0  ";
                    }
                    break;
                case "装箱单列表":
                    // The first half lists cabinet waybills, taking carton, volume, weight,
                    // address, state, postcode and phone from the linked waybill when FDONOTYPE is
                    // 'ENT'. The second half adds waybills of '已完成' containers created at most 93
                    // days before today that have no cabinet row yet, as FID 0 rows with status
                    // '已预报' and type 'ENT'. union also removes exact duplicate rows.
                    conditions.bm表名 = $@" (select 
 a.FID,a.FDATE,a.FCONTAINERNO,a.FMARKNO,a.FJOBNO,a.FDONO,a.FSTATE,a.FCITY,a.FSHELFNO,a.FLICENSEPLATE,a.FADDRESS,a.FPOSTCODE
 ,a.FCONSIGNEE,a.FPHONE,a.FWEIGHTA,a.FCTN,a.FCOD,a.FGOODSNAME,a.FUNLOADINGCTN,a.FDELIVERYDATE,a.FSIGNINDATE,a.FSTATUS
 ,a.FCBM,a.FREMARKS,a.FCREATERID,a.FCREATEDATE,a.FCHECKINOPERAERID,a.FCHECKINDATE,a.FCHECKOUTOPERAERID,a.FCHECKOUTDATE
 ,a.FMODIFIERID,a.FMODIFYDATE,a.FGUID,a.FCABINETLINEID,a.FDONOTYPE,a.FOUTCTN,a.FCUSTNAME,a.FETADATE,a.FEXTERNALNO,a.FPICKUPDATE,a.FDELIVERYMETHODID
 ,b.FNUMBER XLLS,b.FAREA,b.FDRIVERID SJID,b.FLINEID XLID,c.FNAME XL,d.FNAME SJ,e.TPGS,Keywords,b.FNUMBER XLNO
                                      ,case when a.FDONOTYPE='ENT' then h.FQTY else a.FCTN end CTN
                                      ,case when a.FDONOTYPE='ENT' then h.FVolume else a.FCBM end CBM
                                      ,case when a.FDONOTYPE='ENT' then h.FWeight else a.FWEIGHTA end WEIGHTA
                                      ,case when a.FDONOTYPE='ENT' then h.FAddress else a.FADDRESS end ADDRESS
                                      ,case when a.FDONOTYPE='ENT' then bps.FSTATENAME else a.FSTATE end STATE
                                      ,case when a.FDONOTYPE='ENT' then h.FPOSTCODE else a.FPOSTCODE end POSTCODE
                                      ,case when a.FDONOTYPE='ENT' then h.FTel else a.FPHONE end PHONE
  from T_SAL_CABINETWAYBILL a
 left join T_SAL_CABINETLINE b on a.FCABINETLINEID=b.fid left join T_BD_SUPPORTINFO c on b.FLINEID=c.FID 
                                left join T_BD_SUPPORTINFO d on b.FDRIVERID=d.FID left join ( select count(1) TPGS,'' Keywords,TABLEDATAID from T_BD_FILE  
                                where FORTABLE='T_SAL_CABINETWAYBILL' and TYPE='SignFor' group by TABLEDATAID  ) e on a.FID=e.TABLEDATAID left join T_SAL_WAYBILL h  on 
                                a.FDONO=cast(h.FID as varchar(60))
                                left join T_BD_POSTCODE_STATE bps on bps.FPOSTCODEEND =h.FPOSTCODE
union
select 0 FID,null FDATE,sc.FINSIDENO FCONTAINERNO,sw.FMARKS FMARKNO,
 sc.FJOBNO FJOBNO,sw.FNUMBER FDONO,sw.FSTATE FSTATE,sw.FCITY FCITY,'' FSHELFNO
,'0' FLICENSEPLATE,sw.FADDRESS FADDRESS,sw.FPOSTCODE FPOSTCODE,sw.FConsignees FCONSIGNEE,sw.FTEL FPHONE,scw.FWEIGHT FWEIGHTA,scw.FQTY FCTN,0 FCOD,sw.FGOODSNAME
, 0 FUNLOADINGCTN,null FDELIVERYDATE,null FSIGNINDATE,'已预报' FSTATUS,scw.FVOLUME FCBM,'' FREMARKS
,0 FCREATERID,null FCREATEDATE,0 FCHECKINOPERAERID,null FCHECKINDATE,0 FCHECKOUTOPERAERID,null FCHECKOUTDATE
,0 FMODIFIERID,null FMODIFYDATE,''FGUID,0  FCABINETLINEID,'ENT' FDONOTYPE,0 FOUTCTN,'' FCUSTNAME
,sc.FEstimatedArrivalDate FETADATE,sc.FEXTERNALNO,null FPICKUPDATE,0 FDELIVERYMETHODID
,'' XLLS,'' FAREA,0 SJID,0 XLID,'' XL,'' SJ,0 TPGS, '' Keywords,'' XLNO
,sw.FQTY CTN,sw.FVolume  CBM,sw.FWeight  WEIGHTA ,sw.FAddress ADDRESS,bps.FSTATENAME STATE ,sw.FPOSTCODE POSTCODE,sw.FTel PHONE
 from T_SAL_CONTAINER sc left join T_SAL_CONTAINER_W scw on scw.FCONTAINERID=sc.FID
left join T_SAL_WAYBILL sw on sw.FID=scw.FWAYBILLID 
left join T_SAL_CABINETWAYBILL scwb on scwb.FCONTAINERNO=sc.FINSIDENO and scwb.FDONO=cast(sw.FID as varchar)
left join T_BD_POSTCODE_STATE bps on bps.FPOSTCODEEND =sw.FPOSTCODE 
where sc.FSTATUS='已完成' and scwb.FID is null and (getdate()::date-sc.FCREATEDATE::date)<=93 
 ) a";
                    // Keywords is '' in both halves of the union, so the keyword fragment matches
                    // through its two LIKE tests.
                    conditions.fhdtj返回的条件 = turnWhere(new string[]{
                                    " and a.FMARKNO like '%{0}%'",
                                    " and a.FDONO like'%{0}%'",
                                    " and (a.FADDRESS like '%{0}%')",
                                    " and (a.FPOSTCODE like '%{0}%')",
                                    " and a.FSTATUS='{0}'",
                                    " and FLINEID = '{0}'",
                                    " and FDRIVERID = '{0}'",
                                    " and XLNO = '{0}'",
                                    " and FCABINETLINEID = '{0}'",
                                    " and (FSTATE like'%{0}%' )",
                                    " and (a.FMARKNO like'%{0}%' or a.FDONO like'%{0}%' or Keywords='1') ",
                                    " and a.FCONTAINERNO like '%{0}%'",
                                    " and a.FEXTERNALNO like '%{0}%'" }, conditions.qttjz前台提交值);
                    break;
                case "导入GT装箱单":
                    conditions.bm表名 = "T_SAL_CABINETWAYBILL";
                    // Import keeps only the sheet columns whose header is in drbt导入表头,
                    // Recombination then appends FDONOTYPE, FSTATUS and FSTATE, and every column
                    // is renamed by position to drblzd导入表列字段. The kept sheet columns must
                    // therefore appear in the same order as the leading entries of that list.
                    conditions.drbt导入表头 = new string[] { "顾客简称", "唛头", "内部柜号", "船公司柜号", "件数", "重量", "尺寸", "品名", "立方", "姓名", "电话", "地址", "邮编", "价值", "备注", "所属订单", "FDONOTYPE", "FSTATUS", "FSTATE" };
                    conditions.drblzd导入表列字段 = new string[] { "FCUSTNAME", "FMARKNO", "FCONTAINERNO", "FEXTERNALNO", "FCTN", "FWEIGHTA", "FCBM", "FSIZE", "FGOODSNAME", "FCONSIGNEE", "FPHONE", "FADDRESS", "FPOSTCODE", "FCOD", "FREMARKS", "FDONO", "FDONOTYPE", "FSTATUS", "FSTATE" };
                    // cczd查重字段 drives both the duplicate check within the sheet and the match
                    // against existing T_SAL_CABINETWAYBILL rows. Each cfbc重复报错字段 entry has the
                    // form "column&label" and is used to word the error when an existing row
                    // matches.
                    conditions.cczd查重字段 = new string[] { "FCONTAINERNO", "FMARKNO", "FADDRESS" };
                    conditions.cfbc重复报错字段 = new string[] { "FCONTAINERNO&内部柜号", "FMARKNO&唛头", "FADDRESS&地址" };
                    break;
                case "导入LWYXHE装箱单":
                    conditions.bm表名 = "T_SAL_CABINETWAYBILL";
                    conditions.drbt导入表头 = new string[] { "MARKING", "WEIGHTS", "方数", "CTN", "物品名称", "收件人", "地址", "电话号码", "PostCode", "FCONTAINERNO", "FCUSTNAME", "FEXTERNALNO", "FDONO", "FDONOTYPE", "FSTATUS", "FSTATE" };
                    conditions.drblzd导入表列字段 = new string[] { "FMARKNO", "FWEIGHTA", "FCBM", "FCTN", "FGOODSNAME", "FCONSIGNEE", "FADDRESS", "FPHONE", "FPOSTCODE", "FCONTAINERNO", "FCUSTNAME", "FEXTERNALNO", "FDONO", "FDONOTYPE", "FSTATUS", "FSTATE" };
                    // copyField, rowIndex and setFixedValue are handed only to ReadExcelFileAll,
                    // so they apply to .xlsx uploads. The columns they name (MARKING, FDONO,
                    // FCONTAINERNO, FCUSTNAME, FEXTERNALNO) are all in the header list, so
                    // DeleteColum keeps them.
                    conditions.copyField = "MARKING,FDONO&";
                    conditions.rowIndex = 5;
                    conditions.cczd查重字段 = new string[] { "FCONTAINERNO", "FMARKNO", "FADDRESS" };
                    conditions.cfbc重复报错字段 = new string[] { "FCONTAINERNO&内部柜号", "FMARKNO&唛头", "FADDRESS&地址" };
                    conditions.setFixedValue = "FCONTAINERNO,0,3&FCUSTNAME,0,4&FEXTERNALNO,2,3&";
                    break;
                case "导入Incoming装箱单":
                    conditions.bm表名 = "T_SAL_CABINETWAYBILL";
                    // Recombination adds only FSTATUS for this case, the last entry in both lists.
                    // It also fills a blank State from the PC postcode column.
                    conditions.drbt导入表头 = new string[] { "Cust", "Container", "ETA", "ORDER", "Reference", "Marking", "Qty", "M3", "KGS", "Address", "State", "PC", "Remark", "FSTATUS" };
                    conditions.drblzd导入表列字段 = new string[] { "FCUSTNAME", "FEXTERNALNO", "FETADATE", "FDONO", "FCONTAINERNO", "FMARKNO", "FCTN", "FCBM", "FWEIGHTA", "FADDRESS", "FSTATE", "FPOSTCODE", "FREMARKS", "FSTATUS" };
                    conditions.cczd查重字段 = new string[] { "FCONTAINERNO", "FMARKNO", "FADDRESS", "FDONO" };
                    conditions.cfbc重复报错字段 = new string[] { "FCONTAINERNO&内部柜号", "FMARKNO&唛头", "FADDRESS&地址", "FDONO&Order" };
                    break;
                case "删除装箱单":
                    // Only the table is needed, because Delete builds its statement from ids and
                    // bm表名 alone.
                    conditions.bm表名 = "T_SAL_CABINETWAYBILL";
                    break;
                case "拼团订单列表":
                    string ee = "";
                    string ce = "";
                    // For H5 callers, ee joins the session customer's child waybills by
                    // FCOMBINENO, and ce exposes their volume, weight, express count, customer and
                    // fee total. For other types both strings stay empty and drop out of the
                    // interpolated SQL.
                    if (conditions.type == "H5")
                    {
                        ee = string.Format(@"left join (select h1.FCOMBINENO, h1.FVOLUME ZZTJ,h1.FWEIGHT ZZZL,j.FExpressBill ZKDSL,h1.FCUSTOMERID chilFCUSTOMERID,k.FTOTALAMOUNT ChildTOTALAMOUNT from T_SAL_WAYBILL h1 left join T_SAL_WAYBILL_STATISTICS j on h1.FID=j.FWAYBILLID 
                        left join T_SAL_WAYBILL_FEE k on h1.FID=k.FWAYBILLID
                        where h1.FCUSTOMERID='{0}' ) h      --and  k.FTOTALAMOUNT>0 --计算运费后在显示出来
                        on cast(a.FWAYBILLID as varchar)=h.FCOMBINENO 
                                    ", userSession.UserId);
                        ce = ",h.ZZTJ,h.ZZZL,h.ZKDSL,h.chilFCUSTOMERID,h.ChildTOTALAMOUNT";
                    }

                    // f counts the distinct payment statuses among a group's child waybills. Two
                    // statuses, such as 已付款 and 待付款, give '部分付款'; a single '已付款' gives '已付款';
                    // anything else gives '待付款'; and a group with no qualifying fees falls back to
                    // '待付款' through isnull. j marks a group when any of its express items is still
                    // '待入库'.
                    conditions.bm表名 = $@" (
select 
a.*,
b.FNAME TZ,b.FCURRENCYID,
b1.FNAME BB,
b2.FDOMAINNAME,
c.FSTATUS ZT,c.FVOLUME ZTJ,c.FWEIGHT ZZL,c.FNUMBER TDDH, c.FSALERID XSYID,c.FPORTID MDDID,
d.FCONTAINERID_MAX GH,d.FExpressBill KDSL,
e.PTRS,
isnull(f.FKZT,'待付款') FKZT,ISNULL(f.TOTALAMOUNT,0) TOTALAMOUNT,
t4.FNAME XSQDM,t4.FTIMELINESS WLSX,t4.FMAILLIMIT WLJG,
g.SFYCT
{ce}
,isnull(j.FSTATUS,'') KDZT--只要有待入库的快递单号，那么该团数据就标记为待入库，反之为空
from T_SAL_GROUPBUYING a 
left join T_BD_CUSTOMER b  on a.FCUSTOMERID=b.FID  
left join T_BD_CURRENCY b1 on b.FCURRENCYID=b1.FID 
left join T_BD_COMPANY  b2 on b.FCOMPANY=b2.FID
left join T_SAL_WAYBILL c on a.FWAYBILLID=c.FID
left join T_BD_SHIPPINGCHANNELENTRY t4 on t4.FID=a.FSHIPPINGCHANNELID
left join T_SAL_WAYBILL_STATISTICS d on c.FID=d.FWAYBILLID
left join (select count(1) PTRS,FGROUPID from T_SAL_GROUPCUSTOMER group by FGROUPID) e on a.FID=e.FGROUPID  

left join 
(select FCOMBINENO ZYD,sum(FTOTALAMOUNT) TOTALAMOUNT,case when count(FCOMBINENO)>1 then '部分付款' when count(FCOMBINENO)=1 and max(FPaymentStatus)='已付款' then '已付款' else '待付款' end FKZT  from (
select FCOMBINENO,tb2.FPaymentStatus,sum(ISNULL(tb2.FTOTALAMOUNT,0)) FTOTALAMOUNT from T_SAL_WAYBILL tb1 left join T_SAL_WAYBILL_FEE tb2 on tb1.FID=tb2.FWAYBILLID  where tb1.FCOMBINENO is not null and tb1.FCOMBINENO <>''  and tb2.FPaymentStatus in('待付款','已付款','待更新运费')  group by FCOMBINENO,tb2.FPaymentStatus  ) child 
group by FCOMBINENO ) f on f.ZYD=cast(c.FID as varchar) --ZYD是子运单的父级ID 
left join (select count(1) SFYCT,FCOMBINENO,FCUSTOMERID from T_SAL_WAYBILL where FCOMBINENO<>'' and FCOMBINENO is not null group by FCOMBINENO,FCUSTOMERID ) g on c.FCOMBINENO=g.FCOMBINENO and a.FCUSTOMERID=g.FCUSTOMERID
{ee}
left join (select j2.FCOMBINENO FID,max(j1.FSTATUS) FSTATUS from T_SAL_WAYBILL_E j0 
left join  T_SAL_DELIVERYEXPRESS  j1 on j0.FEXPRESSID=j1.FID 
left join T_SAL_WAYBILL j2 on j2.FID=j0.FWAYBILLID 
where j1.FSTATUS='待入库'   group by j2.FCOMBINENO) j on j.FID=cast(c.FID as varchar)
) main

 ";
                    // Keys match fragments by substring, so a posted "FCUSTOMERID" also hits the
                    // fragment testing chilFCUSTOMERID, whose column exists only when the H5 join
                    // was added. " and TOTALAMOUNT > '{0}' " compares against the quoted value.
                    conditions.fhdtj返回的条件 += turnWhere(new string[] {

                                    " and FID = '{0}'",
                                    " and (ZT in ('{0}') or FKZT in('{0}'))",
                                    " and SFJT = '{0}'",
                                    " and ( TDDH like '%{0}%' or FGROUPNUMBER like '%{0}%' or  cast(FWAYBILLID as varchar) in(select c.FCOMBINENO from T_SAL_DELIVERYEXPRESS a left join T_SAL_WAYBILL_E b on a.FID=b.FEXPRESSID left join T_SAL_WAYBILL c on b.FWAYBILLID=c.FID where a.Fexpressno like '%{0}%') )",
                                    " and FOPENINGTIME>'{0}'",
                                    " and FOPENINGTIME<'{0}'",
                                    " and XSYID='{0}'",
                                    " and MDDID ='{0}' ",
                                    " and FGROUPNUMBER like '%{0}%'",
                                    " and (chilFCUSTOMERID='{0}' or FCUSTOMERID='{0}' )",
                                    " and TOTALAMOUNT > '{0}' "
                }, conditions.qttjz前台提交值);

                    break;
                case "拼团订单详情":
                    // Tax reads the port's support-info Code as a float when it matches an
                    // optional sign, digits and an optional decimal part. " 13.5 " gives 13.5 and
                    // "abc" gives 0.
                    conditions.SelectField = @" 
t0.FCONTACT,t0.FADDR ,t0.FTEL,t0.FPOSTCODE,t0.FPORTID,t0.FCUSTOMERID,t0.FWAYBILLID FJID,t0.FGROUPNUMBER,t0.FID,
(select isnull(case when Code ~ '^\s*[-+]?[0-9]*\.?[0-9]+\s*$' then Code::float end,0) from V_BD_SupportInfo where id = t0.FPORTID) Tax,
t02.FID KHID, t02.FNAME ZYDKHM,t02.FNUMBER ZYDKHDM,
t1.FNAME TZ,t1.FCURRENCYID,t1.FNUMBER FYDKHDM,
t2.FNAME BB,
t3.FNAME GJ,
t4.FNAME XSQDM,t4.FTIMELINESS WLSX,FMAILLIMIT WLJG,
t5.FShippingChannelId,t5.FNUMBER TDDH,t5.FSTATUS FJZT,isnull(t5.FVOLUME,0) FJZTJ ,isnull(t5.FWEIGHT,0) FJZZL,t5.FActualDeclaredValue FJHZ,
t6.FID ZID ,isnull(t6.FNUMBER,'') ZYDH,t6.FSTATUS ZT,isnull(t6.FVOLUME,0) ZTJ ,isnull(t6.FWEIGHT,0) ZZL,isnull(t6.FActualDeclaredValue,0) HZ,isnull(t6.FPACKAGENO, '') FPACKAGENO,t6.FCUSTOMERID ZYDKHID,--运单上的汇总信息
isnull(t61.FExpressBill,0) ExpressBill, 
t7.FWAYBILLID KDYDID,
t8.FEXPRESSNO,t8.FSTATUS KDZT,t8.FGOODSNAME ,t8.FGOODSVALUE ,t8.FID KDID,t8.FCUSTOMERID KDKHID,t8.FSHELFNO HJH,
--isnull(t9.FLENGTH,0) FLENGTH,isnull(t9.FQTY,0) FQTY,isnull(t9.FVOLUME,0) FVOLUME,isnull(t9.FWEIGHT,0) FWEIGHT,isnull(t9.FWIDTH,0) FWIDTH,isnull(t9.FHEIGHT,0) FHEIGHT,--包裹的信息
t10.FPAYMENTSTATUS ZYDFKZT,isnull(t10.FCHARGEVOLUME,0) FCHARGEVOLUME,isnull(t10.FUNITPRICE,0) FUNITPRICE,isnull(t10.FFreight,0) FFreight,isnull(t10.FTax,0) FTax,isnull(t10.FPackingCharge,0) FPackingCharge,isnull(t10.FTOTALAMOUNT,0) FTOTALAMOUNT,t10.FID FEEID,
isnull(t51.FExpressBill,0) FJExpressBill, 
isnull(t12.FKZT,'待付款') FKZT,ISNULL(t12.TOTALAMOUNT,0)  SYBGJEHZ";
                    // t6 joins child waybills whose FCOMBINENO equals the parent waybill id as
                    // text and whose customer is the member, so rows multiply per member, child
                    // waybill and express item. t12 repeats the group payment-state aggregation
                    // used by the list case.
                    conditions.bm表名 = @" T_SAL_GROUPBUYING t0 
left join T_SAL_GROUPCUSTOMER t01 on t01.FGROUPID=t0.FID
left join T_BD_CUSTOMER t02  on t01.FCUSTOMERID=t02.FID  
left join T_BD_CUSTOMER t1  on t0.FCUSTOMERID=t1.FID  
left join T_BD_CURRENCY t2 on t1.FCURRENCYID=t2.FID 
left join T_BD_SUPPORTINFO t3 on t3.FID=t0.FPORTID
left join T_BD_SHIPPINGCHANNELENTRY t4 on t4.FID=t0.FSHIPPINGCHANNELID
left join T_SAL_WAYBILL t5 on t0.FWAYBILLID=t5.FID--父级运单
left join T_SAL_WAYBILL_STATISTICS t51 on t5.FID=t51.FWAYBILLID
left join T_SAL_WAYBILL t6 on cast(t0.FWAYBILLID as varchar)=t6.FCOMBINENO   and t6.FCUSTOMERID=t01.FCUSTOMERID   --子级运单
left join T_SAL_WAYBILL_STATISTICS t61 on t6.FID=t61.FWAYBILLID
left join T_SAL_WAYBILL_E t7 on t6.FID=t7.FWAYBILLID 
left join T_SAL_DELIVERYEXPRESS t8 on t8.FID=t7.FEXPRESSID 
--left join T_SAL_DELIVERYEXPRESS_V t9 on t8.FID=t9.FEXPRESSID
left join T_SAL_WAYBILL_FEE t10 on t10.FWAYBILLID=t6.FID  
left join (select FCOMBINENO ZYD,sum(FTOTALAMOUNT) TOTALAMOUNT,case when count(FCOMBINENO)>1 then '部分付款' when count(FCOMBINENO)=1 and max(FPaymentStatus)='已付款' then '已付款' else '待付款' end FKZT  from (
select FCOMBINENO,tb2.FPaymentStatus,sum(ISNULL(tb2.FTOTALAMOUNT,0)) FTOTALAMOUNT from T_SAL_WAYBILL tb1 left join T_SAL_WAYBILL_FEE tb2 on tb1.FID=tb2.FWAYBILLID  where tb1.FCOMBINENO is not null and tb1.FCOMBINENO <>''  and tb2.FPaymentStatus in('待付款','已付款','待更新运费')  group by FCOMBINENO,tb2.FPaymentStatus  ) child 
group by FCOMBINENO ) t12 on t12.ZYD=cast(t0.FWAYBILLID as varchar) ";
                    // The posted values are serialised first. turnWhere then sees a string and
                    // parses it directly instead of serialising it again.
                    string zdgj = Transformation.ToJson1(conditions.qttjz前台提交值);
                    conditions.fhdtj返回的条件 = turnWhere(new string[] {

                                    " and t0.FID= '{0}'",
                                    " and t0.FCUSTOMERID='{0}'",
                                    " and t5.FSTATUS in('{0}')",
                                    " and (t0.FGROUPNUMBER like '%{0}%' or t5.FNUMBER like '%{0}%')",
                                    " and t0.FID in(select FGROUPID from T_SAL_GROUPCUSTOMER gr where gr.FCUSTOMERID='{0}') "
                                },zdgj);

                    break;
                case "拼团订单详情Speed":
                    // This variant matches the previous case, except that the fee table t10 and
                    // its columns are excluded through SQL comments, so fee columns per child
                    // waybill are absent.
                    conditions.SelectField = @" 
t0.FCONTACT,t0.FADDR ,t0.FTEL,t0.FPOSTCODE,t0.FPORTID,t0.FCUSTOMERID,t0.FWAYBILLID FJID,t0.FGROUPNUMBER,t0.FID,
(select isnull(case when Code ~ '^\s*[-+]?[0-9]*\.?[0-9]+\s*$' then Code::float end,0) from V_BD_SupportInfo where id = t0.FPORTID) Tax,
t02.FID KHID, t02.FNAME ZYDKHM,t02.FNUMBER ZYDKHDM,
t1.FNAME TZ,t1.FCURRENCYID,t1.FNUMBER FYDKHDM,
t2.FNAME BB,
t3.FNAME GJ,
t4.FNAME XSQDM,t4.FTIMELINESS WLSX,FMAILLIMIT WLJG,
t5.FShippingChannelId,t5.FNUMBER TDDH,t5.FSTATUS FJZT,isnull(t5.FVOLUME,0) FJZTJ ,isnull(t5.FWEIGHT,0) FJZZL,t5.FActualDeclaredValue FJHZ,
t6.FID ZID ,isnull(t6.FNUMBER,'') ZYDH,t6.FSTATUS ZT,isnull(t6.FVOLUME,0) ZTJ ,isnull(t6.FWEIGHT,0) ZZL,isnull(t6.FActualDeclaredValue,0) HZ,isnull(t6.FPACKAGENO, '') FPACKAGENO,t6.FCUSTOMERID ZYDKHID,--运单上的汇总信息
isnull(t61.FExpressBill,0) ExpressBill, 
t7.FWAYBILLID KDYDID,
t8.FEXPRESSNO,t8.FSTATUS KDZT,t8.FGOODSNAME ,t8.FGOODSVALUE ,t8.FID KDID,t8.FCUSTOMERID KDKHID,t8.FSHELFNO HJH,
--isnull(t9.FLENGTH,0) FLENGTH,isnull(t9.FQTY,0) FQTY,isnull(t9.FVOLUME,0) FVOLUME,isnull(t9.FWEIGHT,0) FWEIGHT,isnull(t9.FWIDTH,0) FWIDTH,isnull(t9.FHEIGHT,0) FHEIGHT,--包裹的信息
--t10.FPAYMENTSTATUS ZYDFKZT,isnull(t10.FCHARGEVOLUME,0) FCHARGEVOLUME,isnull(t10.FUNITPRICE,0) FUNITPRICE,isnull(t10.FFreight,0) FFreight,isnull(t10.FTax,0) FTax,isnull(t10.FPackingCharge,0) FPackingCharge,isnull(t10.FTOTALAMOUNT,0) FTOTALAMOUNT,t10.FID FEEID,
isnull(t51.FExpressBill,0) FJExpressBill, 
isnull(t12.FKZT,'待付款') FKZT,ISNULL(t12.TOTALAMOUNT,0)  SYBGJEHZ";
                    conditions.bm表名 = @" T_SAL_GROUPBUYING t0 
left join T_SAL_GROUPCUSTOMER t01 on t01.FGROUPID=t0.FID
left join T_BD_CUSTOMER t02  on t01.FCUSTOMERID=t02.FID  
left join T_BD_CUSTOMER t1  on t0.FCUSTOMERID=t1.FID  
left join T_BD_CURRENCY t2 on t1.FCURRENCYID=t2.FID 
left join T_BD_SUPPORTINFO t3 on t3.FID=t0.FPORTID
left join T_BD_SHIPPINGCHANNELENTRY t4 on t4.FID=t0.FSHIPPINGCHANNELID
left join T_SAL_WAYBILL t5 on t0.FWAYBILLID=t5.FID--父级运单
left join T_SAL_WAYBILL_STATISTICS t51 on t5.FID=t51.FWAYBILLID
left join T_SAL_WAYBILL t6 on cast(t0.FWAYBILLID as varchar)=t6.FCOMBINENO   and t6.FCUSTOMERID=t01.FCUSTOMERID   --子级运单
left join T_SAL_WAYBILL_STATISTICS t61 on t6.FID=t61.FWAYBILLID
left join T_SAL_WAYBILL_E t7 on t6.FID=t7.FWAYBILLID 
left join T_SAL_DELIVERYEXPRESS t8 on t8.FID=t7.FEXPRESSID 
--left join T_SAL_DELIVERYEXPRESS_V t9 on t8.FID=t9.FEXPRESSID
--left join T_SAL_WAYBILL_FEE t10 on t10.FWAYBILLID=t6.FID  
left join (select FCOMBINENO ZYD,sum(FTOTALAMOUNT) TOTALAMOUNT,case when count(FCOMBINENO)>1 then '部分付款' when count(FCOMBINENO)=1 and max(FPaymentStatus)='已付款' then '已付款' else '待付款' end FKZT  from (
select FCOMBINENO,tb2.FPaymentStatus,sum(ISNULL(tb2.FTOTALAMOUNT,0)) FTOTALAMOUNT from T_SAL_WAYBILL tb1 left join T_SAL_WAYBILL_FEE tb2 on tb1.FID=tb2.FWAYBILLID  where tb1.FCOMBINENO is not null and tb1.FCOMBINENO <>''  and tb2.FPaymentStatus in('待付款','已付款','待更新运费')  group by FCOMBINENO,tb2.FPaymentStatus  ) child 
group by FCOMBINENO ) t12 on t12.ZYD=cast(t0.FWAYBILLID as varchar) ";
                    string postedJson = Transformation.ToJson1(conditions.qttjz前台提交值);
                    conditions.fhdtj返回的条件 = turnWhere(new string[] {

                                    " and t0.FID= '{0}'",
                                    " and t0.FCUSTOMERID='{0}'",
                                    " and t5.FSTATUS in('{0}')",
                                    " and (t0.FGROUPNUMBER like '%{0}%' or t5.FNUMBER like '%{0}%')",
                                    " and t0.FID in(select FGROUPID from T_SAL_GROUPCUSTOMER gr where gr.FCUSTOMERID='{0}') "
                                },postedJson);

                    break;
                case "SHOPPING":
                    // b reduces cart lines to one row per order and customer, summing quantity and
                    // express fee and keeping the largest product id. That id is then used to join
                    // product details from c.
                    conditions.bm表名 = " 订单表 a left join (select 订单表外键,max(商品Id) 商品Id,sum(数量) 数量,客户Id,sum(商品快递费) 商品快递费 from 购物车信息 group by 订单表外键,客户Id) b on a.FGUID=b.订单表外键 left join 商品信息 c on c.商品Id=b.商品Id left join T_SAL_WAYBILL d on a.运单id=d.fid left join T_BD_CUSTOMER e on b.客户Id=e.FID " +
                  " left join  T_SAL_DELIVERYEXPRESS f on f.订单表GUID=a.FGUID";
                    // The eighth fragment matches orders with no express row, or with only rows
                    // lacking an express number. The ninth matches orders that have at least one
                    // express number. Both are switched on by non-blank values under matching
                    // keys.
                    conditions.fhdtj返回的条件 = turnWhere(new string[] {
                                                " and a.FID = '{0}'",
                                                " and a.状态 = '{0}'",
                                                " and a.创建人 = '{0}'",
                                                " and a.订单号 like '%{0}%'",
                                                " and a.下单时间>'{0}'",
                                                " and a.下单时间<'{0}'",
                                                " and a.FGUID in(select 订单表GUID from T_SAL_DELIVERYEXPRESS kdb where FEXPRESSNO like '%{0}%'  )",
                                                " and (a.FGUID in(select 订单表GUID from T_SAL_DELIVERYEXPRESS kdbNotExists where (FEXPRESSNO is  null or FEXPRESSNO='')) or (select 订单表GUID from T_SAL_DELIVERYEXPRESS kdbNotExists where kdbNotExists.订单表GUID=a.FGUID limit 1) is null) ",
            " and a.FGUID in(select 订单表GUID from T_SAL_DELIVERYEXPRESS kdbExists where (FEXPRESSNO is not null and FEXPRESSNO!='')) "
                    }, conditions.qttjz前台提交值);
                    conditions.SelectField = @" a.*,c.商铺名称,c.商品链接,d.FTRACKNO 国际单号,d.FNUMBER 运单号,e.FNAME 客户名称,c.商品Id, c.商品图片链接,c.商品名称,b.商品快递费,b.数量,case when a.状态='补差价' then a.补差价+a.总费用 else 0 end 补差价后总费用,e.FNUMBER 客户代码,f.FEXPRESSNO";
                    // Each count subquery is correlated on the creator, so every row carries that
                    // creator's totals overall and per status, independent of the filters applied
                    // to the page.
                    conditions.SelectField += @",(select count(1)  from 订单表 f  where f.创建人=a.创建人 ) 全部";
                    conditions.SelectField += @",(select count(1)  from 订单表 f  where 状态='补差价' and f.创建人=a.创建人 ) 补差价行数";
                    conditions.SelectField += @",(select count(1)  from 订单表 f  where 状态='采购中' and f.创建人=a.创建人 ) 采购中";
                    conditions.SelectField += @",(select count(1)  from 订单表 f  where 状态='待审核' and f.创建人=a.创建人 ) 待审核";
                    conditions.SelectField += @",(select count(1)  from 订单表 f  where 状态='已完成' and f.创建人=a.创建人 ) 已完成";

                    break;
                case "GetShopCat":
                    conditions.bm表名 = "购物车信息 a left join 商品信息 b on a.商品id=b.商品id left join T_BD_CUSTOMER c on a.客户Id=c.FID";
                    conditions.SelectField = "a.*,b.商品名称,'false' checked,b.店铺Id,b.商铺名称,c.FNAME 客户名称 ";
                    // The 订单表外键 fragment uses "is {0}", which turnWhere leaves unquoted. A posted
                    // "null" becomes "is null", and "not null" becomes "is not null".
                    conditions.fhdtj返回的条件 = turnWhere(new string[] {
                                                    " and a.客户Id= '{0}'",
                                                    " and a.订单表外键 is {0} ",
                                                    " and b.商铺名称 like '%{0}%'"
                    }, conditions.qttjz前台提交值);

                    break;
                case "详情页查订单信息":
                    conditions.bm表名 = " 订单表 a left join 购物车信息 b on a.FGUID=b.订单表外键 left join 商品信息 c on c.商品Id=b.商品Id " +
                                      "left join T_SAL_WAYBILL d on a.运单id=d.fid " +
                                     "left join T_BD_CUSTOMER e on b.客户Id=e.FID left join T_BD_CURRENCY f on e.FCURRENCYID=f.fid";
                    conditions.fhdtj返回的条件 = turnWhere(new string[] {
                                                    " and a.FID = '{0}'",
                                                    " and a.状态 = '{0}'",
                                                    " and a.创建人 = '{0}'"
                    }, conditions.qttjz前台提交值);
                    conditions.SelectField = " a.*,c.商铺名称,c.商品链接," +
                        "d.FTRACKNO 国际单号,d.FNUMBER 运单号,e.FNAME 客户名称,c.商品Id, c.商品图片链接,c.商品名称," +
                        "b.商品快递费,b.规格图片链接,b.商品具体名称, b.数量,b.商品单价,b.商品规格,f.FNUMBER 币别,e.FNUMBER 客户代码,e.FID 客户ID";
                    conditions.sidx = " a.fid ";
                    break;
                case "代购详情页查询快递单":
                    conditions.bm表名 = "  T_SAL_DELIVERYEXPRESS c left join T_SAL_WAYBILL_E d on c.fid=d.FEXPRESSID left join T_SAL_WAYBILL e on d.FWAYBILLID=e.FID ";
                    conditions.fhdtj返回的条件 = turnWhere(new string[] {" and c.订单表GUID = '{0}'"   }, conditions.qttjz前台提交值);
                    // 快递图片个数 counts the image rows with a non-null URI for each express item.
                    conditions.SelectField = "c.FID, c.FSTATUS 快递状态,c.FEXPRESSNO 快递单号,e.FNUMBER 运单号,E.FID 运单ID," +
                        "(select count(1) from T_SAL_DELIVERYEXPRESS_I f where  c.fid=f.FEXPRESSID and f.FIMAGEURI is not null) 快递图片个数";
                    conditions.sidx = " c.fid ";
                    break;    
                case "获取材料类别列表":
                    // Only rows of the view with ForbidStatus 0 are exposed, with Id renamed to
                    // FID. The results are ordered by Seq instead of any posted sidx.
                    conditions.bm表名 = @" (select Id FID,Number,Name,Remarks,Seq,SupportInfoTypeId,SupporInfoTypeNumber,SupportInfoTypeName,ForbidStatus,ForbidderName,EName,Forbiddate,ModiferName,ModifyDate,CreaterName,CreateDate,CompanyId,CompanyName,IsDefault,Code from V_BD_SupportInfo   where ForbidStatus=0   ) main";
                    conditions.fhdtj返回的条件 = turnWhere(new string[] {
                                                    " and Name like '%{0}%'",
                                                    " and SupporInfoTypeNumber='{0}'",
                                                    " and SupporInfoTypeNumber in('{0}')",
                                                    " and Code='{0}'"
                                                }, conditions.qttjz前台提交值);
                    conditions.sidx = " Seq ";
                    break;
                case "获取客户积分":
                    conditions.bm表名 = "T_BD_POINTSRECORD ";
                    // Sums all point records per customer. sidx is cleared so that the grouped
                    // query has no order clause.
                    conditions.SelectField = " sum(FINTEGRAL) FINTEGRAL ";
                    conditions.GrouByField = " FCUSTOMERID ";
                    conditions.fhdtj返回的条件 = turnWhere(new string[] {
                                                    " and FCUSTOMERID ='{0}'  "
                                                }, conditions.qttjz前台提交值);
                    conditions.sidx = "";
                    break;
                case "客户积分单表":
                    // Number looks up the waybill number for each point record and shows '' when
                    // the record has no waybill.
                    conditions.SelectField = " *, isnull((select FNumber from T_sal_waybill a where a.FID=FWayBillId),'') Number ";
                    conditions.bm表名 = "T_BD_POINTSRECORD ";
                    conditions.fhdtj返回的条件 = turnWhere(new string[] {
                                                    " and FCUSTOMERID ='{0}'  "
                                                }, conditions.qttjz前台提交值);

                    break;
                case "请款单费用查询":
                    // Payment requests are grouped together with supplier, currency and service,
                    // so one request can yield one row per distinct combination. FPAYSTATUS is
                    // '已付款' when a supplier id above 0 exists, '未付款' when fee rows exist with
                    // supplier id 0, and empty when no fee row matched.
                    conditions.bm表名 = $@" 
                    (select  MAX(a.FID) as FID,	a.FNUMBER,	a.FPAYTIME,	a.FPAYAMOUNT,	a.FSTAFFID,	a.FREMAKE,	a.FCREATEDATE
                    ,case when MAX(b.FSUPPLIERID)>0 then '已付款' when MAX(b.FID)>0 and MAX(b.FSUPPLIERID)=0 then '未付款' else '' end  FPAYSTATUS,MAX(b.FCURRENCYID) as FCURRENCYID,b.FSERVIECEID,a.FMODE
                    ,d.FNAME as CURRENCYNAME ,e.FNAME SERVIECENAME 
                    from  T_BD_PAYMENTREQUEST a
                    left join T_SAL_CONTAINER_FEE b on a.FID = b.FPAYMENTREQUESTID
                    left join T_SAL_CONTAINER c on c.FID = b.FCONTAINERID
                    left join T_BD_Currency d on d.FID = b.FCURRENCYID
                    left join T_BD_SUPPORTINFO e on b.FSERVIECEID=e.FID
                    group by  a.FID, a.FNUMBER,a.FPAYTIME,a.FPAYAMOUNT,a.FSTAFFID,a.FREMAKE,a.FCREATEDATE,b.FSUPPLIERID,d.FNAME,b.FCURRENCYID,e.FNAME,b.FSERVIECEID,a.FMODE
                     ) a
                ";
                    conditions.SelectField = @" a.FID, a.FNUMBER,a.FPAYTIME,a.FPAYAMOUNT,a.FSTAFFID,a.FREMAKE,a.FCREATEDATE
					,a.FPAYSTATUS,a.FCURRENCYID,a.CURRENCYNAME, a.SERVIECENAME ,a.FSERVIECEID
                ";
                    conditions.sidx = " a.FID desc ";
                    conditions.fhdtj返回的条件 = turnWhere(new string[] {
                                                    " and a.FID = {0}",
                                                    " and a.FNUMBER like '%{0}%'",
                                                    " and a.FSERVIECEID={0}",
                                                    " and a.FPAYSTATUS = '{0}'",
                                                    " and a.FMODE = '{0}' "
                                                }, conditions.qttjz前台提交值);
                    conditions.fhdtj返回的条件 += " ";
                    break;
                case "柜子费用查询":
                    // withTable holds an update that turns exchange rates of 0 into 1 before the
                    // select runs. Only GetPageList and GetDataList pass withTable, so Export
                    // reads the rates as stored.
                    conditions.withTable = "update T_SAL_CONTAINER_FEE set FEXCHANGERATE=1 where FEXCHANGERATE=0;";
                    string vv = "";
                    // vv narrows the fee join by mode when the string form of the posted values
                    // contains "FMODE =SK" or "FMODE =FK", with exactly one space before '='.
                    // Because the test sits in the ON clause, containers without matching fees
                    // still appear, with empty fee columns.
                    if (conditions.qttjz前台提交值.ToString().IndexOf("FMODE =SK") != -1)
                    {
                        vv = "and  b.FMODE = 'SK'";
                    }
                    else if (conditions.qttjz前台提交值.ToString().IndexOf("FMODE =FK") != -1)
                    {
                        vv = "and  b.FMODE = 'FK'";
                    }
                    conditions.bm表名 = String.Format(@" T_SAL_CONTAINER a
	                left join T_SAL_CONTAINER_FEE b on a.FID=b.FCONTAINERID {0}
	                left join T_BD_SUPPORTINFO c on b.FFEETYPEID=c.FID
	                left join T_BD_Currency d on b.FCURRENCYID=d.FID
	                left join T_BD_SUPPORTINFO e on b.FSERVIECEID=e.FID
                    left join T_BD_SUPPLIER f on b.FSUPPLIERID=f.FID
                    left join T_BD_PAYMENTREQUEST g on b.FPAYMENTREQUESTID=g.FID
                    left join (select FCONTAINERFEEID from T_BD_DISTRIBUTION group by FCONTAINERFEEID  ) h on b.FID=h.FCONTAINERFEEID  ",vv
                    );
                    // Total is ROUND(FAMOUNT × FEXCHANGERATE, 2), while the export's 人民币金额 divides
                    // instead. Amount 100 at rate 7.1 gives a Total of 710.00 and 14.08 in the
                    // export.
                    conditions.SelectField = @"a.FID,to_char(a.FLOADINGDATE,'YYYY-MM-DD') FLOADINGDATE,a.FINSIDENO,a.FEXTERNALNO,a.FCOMPANYID,b.FFEETYPEID
                    ,b.FID FEEID,b.FAMOUNT,b.FEXCHANGERATE,b.FCURRENCYID,b.FSERVIECEID,b.FREMARKS,ROUND(b.FAMOUNT*b.FEXCHANGERATE,2) Total, b.FSUPPLIERID
                    ,case when b.FSUPPLIERID>0 then '已付款' when b.FID>0 and b.FSUPPLIERID=0 then '未付款' else '' end  FPAYSTATUS,b.FPAYMENTREQUESTID,b.FMODE
                    ,c.FNAME FEETYPENAME
                    ,d.FNAME CURRENCYNAME
                    ,e.FNAME SERVIECENAME
                    ,f.FACCOUNT,f.FPAYTIME,f.FPAYAMOUNT,f.FCURRENCYID SERVICECURRENCYID,f.FEXCHANGERATE   SERVICEEXCHANGERATE,f.FCONVERSIONAMOUNT,f.FREMAKE,f.FIMGURL,f.FFLOWSHEET,f.FCREATEDATE,f.FMODE as SMODE
                    ,g.FNUMBER,g.FMODE as PMODE
                    ,h.FCONTAINERFEEID
";
                    conditions.ExportSelectField = @"to_char(a.FLOADINGDATE,'YYYY-MM-DD') 装柜日期,a.FINSIDENO 内部柜号,a.FEXTERNALNO 外部柜号,c.FNAME 收付费用,b.FAMOUNT 金额,d.FNAME 币别,b.FEXCHANGERATE 汇率,ROUND(b.FAMOUNT/b.FEXCHANGERATE,2) 人民币金额,e.FNAME 服务商,case when b.FSUPPLIERID>0 then '已付款' when b.FID>0 and b.FSUPPLIERID=0 then '未付款' else '' end    付款状态 ";
                    // The last fragment opens a parenthesis and leaves the rest to the posted
                    // value. turnWhere inserts that value unquoted because no comparison operator
                    // precedes {0}.
                    conditions.fhdtj返回的条件 = turnWhere(new string[] {
                                                    " and (a.FINSIDENO like '%{0}%' or a.FEXTERNALNO like '%{0}%' ) ",
                                                    " and a.FLOADINGDATE>='{0}' ",
                                                    " and a.FLOADINGDATE<'{0}' ",
                                                    " and b.FSERVIECEID={0}",
                                                    " and b.FSUPPLIERID>0 ",
                                                    " and b.FID>0 and b.FSUPPLIERID=0 ",
                                                    " and a.FID={0} ",
                                                    " and b.FID in({0})",
                                                    " and a.FCOMPANYID ={0} ",
                                                    " and a.FSTOCKID ={0} ",
                                                    " and b.FSERVIECEID is {0} ",
                                                    " and b.FSUPPLIERID={0}",
                                                    " and f.FFLOWSHEET='{0}'",
                                                    " and f.FFLOWSHEET is {0}",
                                                    " and f.FMODE = '{0}'",
                                                    " and g.FNUMBER = '{0}'",
                                                    " and g.FMODE = '{0}'",
                                                    " and (b.FPAYMENTREQUESTID {0}"
                                                }, conditions.qttjz前台提交值);
                    // Non-blank AllCompany, AllCountry and Stock lists from the session are
                    // spliced into in(...) clauses, limiting containers by company, end port and
                    // stock.
                    if (userSession != null && !string.IsNullOrWhiteSpace(userSession.AllCompany))
                    {
                        conditions.fhdtj返回的条件 += " and a.FCOMPANYID in (" + userSession.AllCompany + ") ";
                    }
                    if (userSession != null && !string.IsNullOrWhiteSpace(userSession.AllCountry))
                    {
                        conditions.fhdtj返回的条件 += " and a.FENDPORTID in (" + userSession.AllCountry + ") ";
                    }
                    if (userSession != null && !string.IsNullOrWhiteSpace(userSession.Stock))
                    {
                        conditions.fhdtj返回的条件 += " and a.FSTOCKID in (" + userSession.Stock + ") ";
                    }
                    break;
                case "柜子费用查询_ZT":
                    // This variant returns one row per container with its fee total from a
                    // correlated subquery. The same rate update is prefixed when the query runs
                    // through withTable.
                    conditions.withTable = "update T_SAL_CONTAINER_FEE set FEXCHANGERATE=1 where FEXCHANGERATE=0;";
                    string pp = "";
                    conditions.bm表名 = String.Format(@" T_SAL_CONTAINER a ",pp
                    );
                    conditions.SelectField = @" 
                    a.FID,to_char(a.FLOADINGDATE,'YYYY-MM-DD') FLOADINGDATE,a.FINSIDENO,a.FEXTERNALNO,a.FCOMPANYID
                    ,(select  sum(ROUND(b.FAMOUNT*b.FEXCHANGERATE,2)) from T_SAL_CONTAINER_FEE b where a.FID=b.FCONTAINERID ) ToTal	";
                    conditions.ExportSelectField = @"to_char(a.FLOADINGDATE,'YYYY-MM-DD') 装柜日期,a.FINSIDENO 内部柜号,a.FEXTERNALNO 外部柜号,(select sum(ROUND(b.FAMOUNT*b.FEXCHANGERATE,2)) from T_SAL_CONTAINER_FEE b where a.FID=b.FCONTAINERID) 合计 ";
                    conditions.fhdtj返回的条件 = turnWhere(new string[] {
                                                    " and (a.FINSIDENO like '%{0}%' or a.FEXTERNALNO like '%{0}%' ) ",
                                                    " and a.FLOADINGDATE>='{0}' ",
                                                    " and a.FLOADINGDATE<'{0}' ",
                                                    " and b.FSERVIECEID={0}",
                                                    " and b.FSUPPLIERID>0 ",
                                                    " and b.FID>0 and b.FSUPPLIERID=0 ",
                                                    " and a.FID={0} ",
                                                    " and b.FID in({0})",
                                                    " and a.FCOMPANYID ={0} ",
                                                    " and a.FSTOCKID ={0} ",
                                                    " and b.FSERVIECEID is {0} ",
                                                    " and b.FSUPPLIERID={0}",
                                                    " and f.FFLOWSHEET='{0}'",
                                                    " and f.FFLOWSHEET is {0}",
                                                    " and f.FMODE = '{0}'",
                                                    " and g.FNUMBER = '{0}'",
                                                    " and g.FMODE = '{0}'",
                                                    " and (b.FPAYMENTREQUESTID {0}"
                                                }, conditions.qttjz前台提交值);

                    if (userSession != null && !string.IsNullOrWhiteSpace(userSession.AllCompany))
                    {
                        conditions.fhdtj返回的条件 += " and a.FCOMPANYID in (" + userSession.AllCompany + ") ";
                    }
                    if (userSession != null && !string.IsNullOrWhiteSpace(userSession.AllCountry))
                    {
                        conditions.fhdtj返回的条件 += " and a.FENDPORTID in (" + userSession.AllCountry + ") ";
                    }
                    if (userSession != null && !string.IsNullOrWhiteSpace(userSession.Stock))
                    {
                        conditions.fhdtj返回的条件 += " and a.FSTOCKID in (" + userSession.Stock + ") ";
                    }
                    break;
                case "柜子费用表":
                    conditions.bm表名 = "T_SAL_CONTAINER_FEE ";
                    conditions.IsHaveGuid = "N";
                    break;
                // The remaining short cases mostly set bm表名 and IsHaveGuid for MakeData, Delete
                // and plain listings, with a few equality filters added through turnWhere.
                case "ShopCat":
                    conditions.bm表名 = "购物车信息";
                    break;
                case "Order":
                    conditions.bm表名 = "订单表";
                    conditions.fhdtj返回的条件 = turnWhere(new string[] {
                                               " and Fid = '{0}'"
                    }, conditions.qttjz前台提交值);
                    break;
                case "查询团信息":
                    conditions.bm表名 = " T_SAL_WAYBILL ";
                    conditions.fhdtj返回的条件 = turnWhere(new string[] {
                                                    " and FSTATUS = '{0}'",
                                                    " and FID='{0}'"

                    }, conditions.qttjz前台提交值);
                    break;
                case "运单体积":
                    conditions.bm表名 = "T_SAL_WAYBILL_V";
                    conditions.fhdtj返回的条件 = turnWhere(new string[] {
                    " and FWAYBILLID='{0}'"}, conditions.qttjz前台提交值);
                    break;
                case "快递图片":
                    conditions.bm表名 = "T_SAL_DELIVERYEXPRESS_I";
                    // += keeps any condition text the client sent, whereas cases that use =
                    // replace it.
                    conditions.fhdtj返回的条件 += turnWhere(new string[] {
                    " and FEXPRESSID='{0}'"}, conditions.qttjz前台提交值);
                    break;
                case "快递体积单表":
                    conditions.bm表名 = "T_SAL_DELIVERYEXPRESS_V";
                    // The lowercase-prefixed columns are returned a second time under unprefixed
                    // aliases, alongside every original column.
                    conditions.SelectField = @" *,fIsFullVolume IsFullVolume,fLength Length,fWidth Width,fHeight Height,fQTY QTY,fVolume Volume,fWeight Weight,FID Id ";
                    conditions.IsHaveGuid = "N";
                    conditions.fhdtj返回的条件 += turnWhere(new string[] {
                    " and FEXPRESSID='{0}'"}, conditions.qttjz前台提交值);
                    break;
                case "运单图片":
                    conditions.bm表名 = "T_SAL_WAYBILL_I";
                    conditions.fhdtj返回的条件 += turnWhere(new string[] { " " }, conditions.qttjz前台提交值);
                    conditions.fhdtj返回的条件 += turnWhere(new string[] {
                    " and FWAYBILLID='{0}'"}, conditions.qttjz前台提交值);
                    break;
                case "Express":
                    conditions.bm表名 = "T_SAL_DELIVERYEXPRESS ";
                    conditions.IsHaveGuid = "N";
                    conditions.fhdtj返回的条件 += turnWhere(new string[] {
                    " and FCUSTOMERID ='{0}'"}, conditions.qttjz前台提交值);
                    break;
                case "运单单表":
                    conditions.bm表名 = "T_SAL_WAYBILL";
                    conditions.IsHaveGuid = "N";
                    conditions.fhdtj返回的条件 += turnWhere(new string[] {
                    " and FCUSTOMERID ='{0}'"}, conditions.qttjz前台提交值);
                    break;

                case "装箱单":
                    conditions.bm表名 = "T_SAL_CABINETWAYBILL";
                    break;
                case "获取省市区":
                    conditions.bm表名 = "T_BD_AREACODE";
                    break;
                case "空运箱关联运单表":
                    conditions.bm表名 = "T_SAL_SHIPPING_W";
                    conditions.IsHaveGuid = "N";
                    break;
                case "航运轨迹单表":
                    conditions.bm表名 = "T_SAL_SHIPPING_T";
                    conditions.IsHaveGuid = "N";
                    break;
                case "袋子关联运单表":
                    conditions.bm表名 = "T_SAL_BAG_W";
                    conditions.IsHaveGuid = "N";
                    break;
                case "袋子轨迹单表":
                    conditions.bm表名 = "T_SAL_BAG_T";
                    conditions.IsHaveGuid = "N";
                    break;
                case "分区单表":
                    conditions.bm表名 = "T_BD_ZONEINFO";
                    conditions.IsHaveGuid = "N";
                    // turnWhere quotes both placeholders, so a zone value 7 becomes " and FZONEID
                    // ='7'".
                    conditions.fhdtj返回的条件 += turnWhere(new string[] {
                                               " and FZONEID ={0}",
                                               " and FPORTID={0}"
                    }, conditions.qttjz前台提交值);
                    break;
                case "拦截单表增删查改":
                    conditions.bm表名 = "T_BD_MESSAGEINTERCEPTION";
                    conditions.IsHaveGuid = "N";
                    conditions.fhdtj返回的条件 += turnWhere(new string[] {
                                               " and (FCONTENT like '%{0}%' or FMARKS like '%{0}%') ",
                                               " and FMARKS= '{0}'  ",
                                               " and FSTATUS='{0}'"
                    }, conditions.qttjz前台提交值);

                    break;
                case "材料类别单表":
                    conditions.bm表名 = "T_BD_SUPPORTINFO";
                    conditions.IsHaveGuid = "N";
                    break;
                case "渠道超长费用设置单表":
                    conditions.bm表名 = "T_BD_EXTRALONGFEES";
                    conditions.IsHaveGuid = "N";
                    conditions.fhdtj返回的条件 = turnWhere(new string[] {
                                               " and FCHANNELID='{0}'",
                                               "and FTYPE='{0}'"
                    }, conditions.qttjz前台提交值);
                    break;
                case "附加费单表":
                    conditions.bm表名 = "T_BD_SURCHARGE";
                    conditions.IsHaveGuid = "N";
                    conditions.fhdtj返回的条件 = turnWhere(new string[] {
                                               " and FCHANNELID='{0}'"
                    }, conditions.qttjz前台提交值);
                    break;
                case "客户单表":
                    conditions.bm表名 = "T_BD_CUSTOMER";
                    conditions.IsHaveGuid = "N";
                    conditions.fhdtj返回的条件 += turnWhere(new string[] {
                                               " and FFORBIDSTATUS='{0}' ",
                                               " and FID={0}"
                    }, conditions.qttjz前台提交值);
                    break;
                case "银行单表":
                    conditions.bm表名 = "T_BD_BANKACCOUNT";
                    conditions.IsHaveGuid = "N";
                    conditions.fhdtj返回的条件 += turnWhere(new string[] {
                                               " and FFORBIDSTATUS='{0}' ",
                                               " and FID={0}"
                }, conditions.qttjz前台提交值);
                    break;
                case "配置单表":
                    conditions.bm表名 = "T_BD_ALLOCATION";
                    conditions.IsHaveGuid = "N";
                    // Each "={0}" placeholder is quoted by turnWhere, so key FPARAMETERKEY with
                    // value 5 becomes " and FPARAMETERKEY='5'".
                    conditions.fhdtj返回的条件 += turnWhere(new string[] {
                                               " and FPARAMETERNAME='{0}' ",
                                               " and FPARAMETERKEY={0}",
                                               " and FPARAMETERVALUE={0}",
                                               " and FISSYSTEM={0}",
                                               " and FREMARKS={0}"
                }, conditions.qttjz前台提交值);
                    break;
                case "轨迹单表":
                    conditions.bm表名 = "T_SAL_WAYBILL_T";
                    conditions.IsHaveGuid = "N";
                    break;
                case "客服单表":
                    conditions.bm表名 = "T_BD_CUSTIMERSERVICE";
                    conditions.IsHaveGuid = "N";
                    conditions.fhdtj返回的条件 += turnWhere(new string[] {
                                               " and FNAME like '%{0}%' ",
                                               " and FID={0}"
                    }, conditions.qttjz前台提交值);
                    break;
                case "仓库日记账单表":
                    conditions.bm表名 = "T_BD_WAREHOUSEJOURNAL";
                    // Each name column is a correlated lookup of the support-info or currency row
                    // by id. An id with no row yields NULL.
                    conditions.SelectField = " FID,to_char(FDATE,'YYYY-MM-DD HH24:MI:SS') FDATE,FFORTYPE,FLEVEL1,FLEVEL2,FABSTRACT,FINCOME,FEXPENDITURE,FHANDLEDBY,FCURRENCY,FBALANCE,FCREATEDATE,FREMARKS ";
                    conditions.SelectField += @",(select FNAME from T_BD_SUPPORTINFO a where FID=FFORTYPE) FFORTYPEName";
                    conditions.SelectField += @",(select FNAME from T_BD_SUPPORTINFO a where FID=FLEVEL1) FLEVEL1Name";
                    conditions.SelectField += @",(select FNAME from T_BD_SUPPORTINFO a where FID=FLEVEL2) FLEVEL2Name";
                    conditions.SelectField += @",(select FNAME from T_BD_CURRENCY a where FID=FCURRENCY) CurrencyName";
                    conditions.IsHaveGuid = "N";
                    // " and FFORTYPE={0}" and " and ( FFORTYPE = {0})" both contain "FFORTYPE", so
                    // that bare key appends both. The key "FFORTYPE=" picks only the first,
                    // because the second has a space before '='.
                    conditions.fhdtj返回的条件 += turnWhere(new string[] {
                                               " and FDATE<='{0}' ",
                                               "  and FDATE>='{0}'",
                                               " and FFORTYPE={0}",
                                                " and ( FFORTYPE = {0})",
                                               " and FLEVEL1={0}",
                                               " and FLEVEL2={0}",
                                               " and FHANDLEDBY='{0}'",
                                               " and FID<>{0}",
                    " and FABSTRACT like '%{0}%'"
                    }, conditions.qttjz前台提交值);
                    break;

            }
            // For an sbcs识别参数 with no case, the object is returned with whatever the request, or
            // the non-client reset, left in it.
            return conditions;
        }

        /// <summary>
        /// log4net logger named "logger". Export writes its path-tracing messages here.
        /// </summary>
        private readonly ILog logger = LogManager.GetLogger("logger");
        #region 增删查改


        /// <summary>
        /// 提交数组数据，批量新增
        ///   有ID的查主键，如果有的话改，如果没有的话插
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public Response MakeData()
        {
            string exceptionmsg = "序列化参数异常";
            Response response = new Response();
            try
            {
                /// 验证参数
                UserSession userSession = new UserSession();
                // turnConditions does not reject a token that fails validation, so the session is
                // checked again here. The client session is tried first and the external one
                // second, and the save is refused only if both fail.
                Conditions conditions = turnConditions();
                if (!CommonFunctionHelper.ValidSession(conditions.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(conditions.Token, out userSession))
                {
                    response.code = 1;
                    response.msg = "身份识别错误，请重新登录！";
                    return response;
                }
                /// 开始处理业务
                string jsonStr = Transformation.ToJson1(conditions.tjdsz提交的数组);
                // tjdsz提交的数组 is serialised back to JSON. A missing or empty payload ("{}") ends
                // the call with a message rather than running any SQL.
                if (string.IsNullOrWhiteSpace(jsonStr) || jsonStr == "{}")
                {
                    return response = response.ReturnMsg("提交的是空信息", null, 0);
                }
                DataTable table = Transformation.ToTable(jsonStr);
                // When an allow-list is posted, the first column outside it stops the save before
                // any SQL is built. With allowed {FID, FSTATUS}, a FREMARKS column returns
                // "该字段不能修改！".
                if (conditions.yxczdzd允许操作的字段 != null && conditions.yxczdzd允许操作的字段.Length > 0)
                {
                    foreach (DataColumn item in table.Columns)
                    {
                        if (!conditions.yxczdzd允许操作的字段.Contains(item.ColumnName))
                        {
                            return response = response.ReturnMsg("该字段不能修改！", null, 0);
                        }

                    }
                }
                // TableName tells the SQL builder which table to target. For non-client sessions
                // it comes only from the matched case.
                table.TableName = conditions.bm表名;
                string mutilResAndGuids = "";
                //生成sql  ，针对同时生成修改和插入语句，调用对应的方法即可
                string execludesql = SqlHelper.TurnBatchInserOrUpdateSql(table, ref mutilResAndGuids, conditions.IsHaveGuid);
                conditions.ids = mutilResAndGuids;  //有返回ISDSQQBBCBBQIDLIST，没有返回空
                // qtyj其它语句 is appended to the same batch. It is nulled for non-client sessions, so
                // only client sessions can extend the batch this way.
                if (!string.IsNullOrWhiteSpace(conditions.qtyj其它语句))
                {
                    execludesql += conditions.qtyj其它语句;
                }
                // The whole batch runs in one ExecuteSQL call, and erow is the affected-row count
                // it reports.
                int erow = SqlHelper.ExecuteSQL(execludesql);
                //改的日志
                CommonDALHelper.WriteOperateLog(new OperationLogModel
                {
                    UserId = userSession.UserId,
                    BillId = 0,
                    TableName = conditions.bm表名,
                    OperateDate = DateTime.Now.ToString(),
                    OperateType = "通用编辑",
                    Contents = string.Format("删除的id集合：{0}", conditions.ids),
                    JsonData = JsonConvert.SerializeObject(table)
                });
                // The operation log is written before erow is checked, so saves affecting zero
                // rows are logged too. When erow is 0, the newly constructed Response is returned
                // unchanged.
                if (erow > 0)
                {
                    response = response.ReturnMsg("保存成功", mutilResAndGuids, erow);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including the missing-token one from turnConditions, ends as
                // "保存失败" without the exception details.
                response = response.ReturnMsg("保存失败", null);
            }
            return response;
        }

        /// <summary>
        /// 删除数据,ids批量删除
        /// </summary>
        [HttpPost]
        public Response Delete()
        {
            string exceptionmsg = "序列化参数异常";
            try
            {
                /// 验证参数
                UserSession userSession = new UserSession();
                Conditions conditions = turnConditions();
                if (!CommonFunctionHelper.ValidSession(conditions.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(conditions.Token, out userSession))
                {
                    // Delete, GetDataList and Import write into the instance field r rather than a
                    // local Response.
                    r.code = 1;
                    r.msg = "身份识别错误，请重新登录！";
                    return r;
                }
                /// 开始处理业务
                if (conditions.ids == "0" || String.IsNullOrWhiteSpace(conditions.ids))
                {
                    // An id list that is blank or exactly "0" is refused before any SQL is built,
                    // so it never reaches TurnDeleteData.
                    return r.ReturnMsg("没有提交ids或ids为0");
                }
                // TurnDeleteData builds the statement from the id list and bm表名. For non-client
                // sessions bm表名 is whatever the case set, such as T_SAL_CABINETWAYBILL for 删除装箱单.
                string deletesql = SqlHelper.TurnDeleteData(conditions.ids, conditions.bm表名);
                int erow = SqlHelper.ExecuteSQL(deletesql);

                //删的日志
                CommonDALHelper.WriteOperateLog(new OperationLogModel
                {
                    UserId = userSession.UserId,
                    BillId = 0,
                    TableName = conditions.bm表名,
                    OperateDate = DateTime.Now.ToString(),
                    OperateType = "通用删除",
                    Contents = string.Format("删除的id集合：{0}", conditions.ids),
                    JsonData = ""
                });
                // The delete is logged before erow is checked. With zero affected rows, r is
                // returned as it stood.
                if (erow > 0)
                {
                    r = r.ReturnMsg("删除成功", null, erow);
                }
            }
            catch (Exception ex)
            {
                r = r.ReturnMsg("删除失败");
            }
            return r;
        }


        #endregion  end 提交一个json数组，批量保存
        /// <summary>
        /// This Response is shared by Delete, GetDataList and Import within one controller
        /// instance. Values set by an earlier call on the same instance are still present on the
        /// next one.
        /// </summary>
        private Response r = new Response();

        #region 分页数据增删查改 


        /// <summary>
        /// 获取分页数据
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public Response GetPageList()
        {
            Response response = new Response();
            string exceptionmsg = "序列化参数异常";
            try
            {
                /// 验证参数
                UserSession userSession = new UserSession();
                Conditions conditions = turnConditions();
                if (!CommonFunctionHelper.ValidSession(conditions.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(conditions.Token, out userSession))
                {
                    response.code = 1;
                    response.msg = "身份识别错误，请重新登录！";
                    return response;
                }
                // The page query and the count query go to the database as one batch, each
                // prefixed with withTable. A CTE definition is therefore in scope for both, and an
                // update statement in withTable runs before each of them.
                string sql = conditions.withTable + $"select * from ";
                sql +=
                "(";
                // row_number() orders the whole filtered set by sidx, and the outer query keeps
                // the rows after (page − 1) × limit. Page 3 with limit 20 gives rownumber > 40
                // limit 20, which is rows 41 to 60.
                sql += $@"select row_number() over(order by {conditions.sidx}) as rownumber,{ conditions.SelectField}  from {conditions.bm表名} where 1=1{conditions.fhdtj返回的条件}";
                sql += ") t ";
                sql += $"where rownumber>{(conditions.page - 1) * conditions.limit} limit {conditions.limit};";

                // The count repeats FROM and WHERE but not the column list or grouping, so it
                // counts the rows of the filtered join.
                sql += conditions.withTable + $"SELECT count(1) FROM {conditions.bm表名} where 1=1{conditions.fhdtj返回的条件};";
                DataSet dataSet = SqlHelper.Query(sql);

                DataTable dt = dataSet.Tables[0];
                // Tables[0] holds the page rows and Tables[1] the single count value, which
                // becomes the total in the response.
                int totalrecord = Transformation.ToInt(dataSet.Tables[1].Rows[0][0]);
                // The page is converted through JSON into a plain object before it is placed in
                // the response data.
                object objArr = Transformation.ToObject<object>(Transformation.ToJson1(dt));
                response = response.ReturnMsg("查询成功", objArr, totalrecord);
            }
            catch (Exception ex)
            {
                // On failure the full exception text, rather than a fixed message, is returned
                // with code 1.
                response.msg = ex.ToString();
                response.code = 1;
            }

            return response;
        }


        /// <summary>
        /// 获取数据列表,不带分页的查询
        /// </summary>
        [HttpPost]
        public Response GetDataList()
        {
            string exceptionmsg = "序列化参数异常";
            try
            {
                /// 验证参数
                UserSession userSession = new UserSession();
                Conditions conditions = turnConditions();
                if (!CommonFunctionHelper.ValidSession(conditions.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(conditions.Token, out userSession))
                {
                    r.code = 1;
                    r.msg = "身份识别错误，请重新登录！";
                    return r;
                }
                //表名, 条件, 查询字段, 排序
                string where = conditions.fhdtj返回的条件;
                // SimpleSearch receives every SQL piece, including withTable and GrouByField. No
                // paging is applied, so the total is just the number of rows returned.
                DataTable dt = SqlHelper.SimpleSearch(conditions.bm表名, where, conditions.SelectField, conditions.sidx, conditions.GrouByField, conditions.withTable);
                int totalrecord = dt.Rows.Count;
                object objArr = Transformation.ToObject<object>(Transformation.ToJson1(dt));
                r = r.ReturnMsg("查询成功", objArr, totalrecord);
                return r;
            }
            catch (Exception ex)
            {
                r = r.ReturnMsg("查询进入异常");
                return r;
            }
        }

        #endregion

        /// <summary>
        /// 导出excel ,只需用到条件，不需要分页字段
        /// </summary>
        [HttpPost]
        public string Export()
        {
            try
            {
                /// 验证参数
                UserSession userSession = new UserSession();
                Conditions conditions = turnConditions();
                if (!CommonFunctionHelper.ValidSession(conditions.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(conditions.Token, out userSession))
                {
                    // Unlike the other actions, an invalid session throws here instead of
                    // returning a Response.
                    throw new Exception("身份识别错误，请重新登录!");
                }
                // LoginCompany is set again from the URL because the session object from this
                // second validation replaces the one turnConditions prepared.
                userSession.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                /// 开始修改
                string where = conditions.fhdtj返回的条件;
                // Export selects ExportSelectField and does not pass withTable, so prefix
                // statements and CTEs defined there are not used on this path.
                DataTable dt = SqlHelper.SimpleSearch(conditions.bm表名, where, conditions.ExportSelectField, conditions.sidx, conditions.GrouByField);
                // The name is a 14-digit yyyyMMddHHmmss stamp, an underscore and a 32-character
                // GUID without hyphens. Substring(0, 14) below extracts just the stamp.
                string path = string.Format("{0}_{1}", DateTime.Now.ToString("yyyyMMddHHmmss"), Guid.NewGuid().ToString("N"));
                logger.Info("日志1:");
                string Upath = ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath);
                logger.Info("日志2地址:" + Upath);
                // FilePath is used only by the default branch. The template branch builds its own
                // path with backslashes under the same export root.
                string FilePath = Upath + @"/Export/" + path + @".xlsx";
                // An empty result still gets one row whose first cell is a space, so a file is
                // produced.
                if (dt.Rows.Count == 0)
                {
                    dt.Rows.Add(new object[] { " " });
                }
                logger.Info("日志3地址:"+ FilePath);
                
                // One login company value fills a fixed template found under the export root and
                // writes into the ExportFilePath.ExportPath folder. Every other value goes through
                // ExcelHelper.Export into the Export subfolder.
                if (userSession.LoginCompany == "Quasadex")
                {
                    Upath = ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath);
                    string IExportPath = string.Format(@"{0}\{1}", Upath, ExportFilePath.ExportPath);
                    string Templatepath = string.Format(@"{0}\{1}", Upath, @"Template\wd_pc.xlsx");
                    string filename = string.Format(@"{0}.xlsx", path);
                    ExcelHeper.PrintPC_WD(Templatepath, $@"{IExportPath}\{filename}", dt);
                }
                else
                {
                    ExcelHelper.Export(dt, "", FilePath, path.Substring(0, 14));
                }
                // Only the file name is returned, not the folder it was written to.
                return path + ".xlsx";
            }
            catch (Exception ex)
            {
                // The exception is rethrown carrying only its message, so the original exception
                // type and stack trace are not kept.
                throw new Exception(ex.Message);
            }

        }

        #region 常用查询


        /// <summary>
        /// 上传导入，有关键字段就等于关系，没关联字段就覆盖
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public Response Import(string parameter)
        {
            UserSession userSession = new UserSession();
            try
            {
                /// 验证参数

                parameter = Transformation.ToUrlDecode(parameter);
                // The query-string parameter is URL-decoded before turnConditions parses it.
                // turnConditions decodes it once more only if the first parse finds no token.
                Conditions conditions = turnConditions(parameter);
                if (!CommonFunctionHelper.ValidSession(conditions.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(conditions.Token, out userSession))
                {
                    r.code = 1;
                    r.msg = "身份识别错误，请重新登录！";
                    return r;
                }

                // where, savedIds and the yxzd and ycxbl locals accumulate state for the two
                // duplicate checks and the final save below.
                string where = " 1=1 ";  //关键字段的 条件
                string savedIds = "";
                // yxzd有效字段 starts with the always-false term "fid=0", so each value can be
                // appended as " or column='value'" and the clause is closed later with " )".
                string yxzd有效字段 = " and ( fid=0";
                string ycxbl要查询的表列 = "";
                int yxzdtshshu = 0;
                /// 开始业务
                string currentExcel = GetUploadFile();

                DataTable dataTable = null;
                // .xls files are read with the header count as the column bound. .xlsx files use
                // the case's start row, start column, fixed-value and copy-field settings.
                // GetUploadFile names the saved file with the extension returned by validation.
                if (currentExcel.EndsWith(".xls"))
                {
                    dataTable = ExcelHelper.ImportDataTableFromExcel(currentExcel, 0, 0, conditions.drbt导入表头.Count());
                }
                else if (currentExcel.EndsWith(".xlsx"))
                {
                    dataTable = ExcelHelper.ReadExcelFileAll(currentExcel, conditions.rowIndex, conditions.columIndex, conditions.setFixedValue, conditions.copyField);
                }
                //删除不需要的列
                dataTable = DeleteColum(dataTable, conditions);

                //重组列
                dataTable = Recombination(dataTable, conditions);
                //赋值真正的列名
                for (int i = 0; i < dataTable.Columns.Count; i++)
                {
                    // Renaming is purely positional: column i after DeleteColum and Recombination
                    // takes drblzd导入表列字段[i]. This needs at least as many names as there are
                    // columns.
                    dataTable.Columns[i].ColumnName = conditions.drblzd导入表列字段[i];
                }
                if (conditions.cczd查重字段 != null)
                {
                    //重复检查最好可以优化，能不循环的尽量不要循环
                    for (int i = 0; i < dataTable.Rows.Count; i++)
                    {
                        // Each row builds a DataTable.Select filter requiring equality on every
                        // cczd查重字段 column, with single quotes doubled. A count above 1 means
                        // another row shares the combination. If rows 2 and 5 are identical, both
                        // are reported, as "Excel数据重复行数：2，5，", counting from 1.
                        string duplicateFilter = "( 1=1 ";
                        for (int j = 0; j < conditions.cczd查重字段.Length; j++)
                        {
                            duplicateFilter += $" and {conditions.cczd查重字段[j]} = '{dataTable.Rows[i][conditions.cczd查重字段[j]]?.ToString().Replace("'", "''")}'";
                        }
                        duplicateFilter += ")";
                        int duplicateCount = dataTable.Select(duplicateFilter).Count();
                        if (duplicateCount > 1)
                        {
                            conditions.xxzd消息字段 += (i + 1) + "，";
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(conditions.xxzd消息字段))
                    {
                        r.code = 1;
                        r.msg = "Excel数据重复行数：" + conditions.xxzd消息字段;
                        return r;
                    }
                }



                dataTable.TableName = conditions.bm表名;
                //需要，不然回返回System.InvalidOperationException: 此行是通过 DataSetExtensions DataRow 搜索方法创建的；只有两列的表
                if (dataTable.Rows.Count > 0)
                {
                    //把要查重不导入的行干掉
                    for (int i = 0; i < dataTable.Rows.Count; i++)
                    {
                        // Removes the first schs删除行数 rows. Delete only marks a row, so indices
                        // stay stable until AcceptChanges drops the marked rows. With 5 rows and
                        // schs删除行数 = 2, rows 0 and 1 are marked, and at i = 2 the counter is 0, so
                        // AcceptChanges leaves 3 rows.
                        if (conditions.schs删除行数 == 0)
                        {
                            dataTable.AcceptChanges();
                            break;
                        }
                        dataTable.Rows[i].Delete();
                        conditions.schs删除行数--;
                    }

                    //拿输入框的值和XX列作为条件查询有没有重复
                    if (!string.IsNullOrWhiteSpace(conditions.ycxbm要查询的表名))
                    {
                        // Runs only when ycxbm要查询的表名 is set, which only client sessions can do.
                        // Every non-blank value in the cczd查重字段 columns becomes one " or
                        // column='value'" term, with the column name from conditions.ycxbl要查询的表列
                        // and the cell text in the local variable of the same name.
                        for (int i = 0; i < dataTable.Rows.Count; i++)
                        {
                            for (int j = 0; j < conditions.cczd查重字段.Length; j++)
                            {
                                ycxbl要查询的表列 = dataTable.Rows[i][conditions.cczd查重字段[j]].ToString();
                                if (ycxbl要查询的表列 == "")
                                {
                                    continue;
                                }

                                yxzd有效字段 += " or " + conditions.ycxbl要查询的表列 + "='" + ycxbl要查询的表列.Replace("'", "''") + "'";
                                yxzdtshshu++;
                            }
                        }
                        yxzd有效字段 += " )";
                        DataTable existingRows = SqlHelper.SimpleSearch(conditions.ycxbm要查询的表名, yxzd有效字段, "FID", " FID desc");
                        // Fewer FID rows than terms means some values were not found. Three
                        // non-blank values matching only two rows returns "部分…不存在", using xxzd消息字段
                        // as the noun. Each occurrence of a value adds one term.
                        if (existingRows.Rows.Count < yxzdtshshu)
                        {
                            r.code = 1;
                            r.msg = $"部分{conditions.xxzd消息字段}不存在";
                            return r;
                        }
                    }
                    // FID starts empty on every row and is filled only for rows matched to
                    // existing records below.
                    dataTable.Columns.Add(new DataColumn("FID", typeof(string)));


                    if (conditions.cczd查重字段 != null && conditions.cczd查重字段.Length > 0)
                    {
                        // The whole target table is loaded once, and each sheet row is matched in
                        // memory with the same equality filter used for the in-sheet check.
                        DataTable tp = SqlHelper.SimpleSearch(conditions.bm表名, "", "*", " FID desc");
                        foreach (DataRow dr in dataTable.Rows)
                        {
                            where = " 1=1 ";
                            for (int i = 0; i < conditions.cczd查重字段.Count(); i++)
                            {
                                where += $" and {conditions.cczd查重字段[i]}='{dr[conditions.cczd查重字段[i]]?.ToString().Replace("'", "''")}'";
                            }
                            var preF = tp.Select($"{where}");
                            if (preF.Count() > 0)
                            {
                                // Without cfbc重复报错字段, a match copies the existing FID into the row
                                // for the batch writer. With it, the first match stops the import,
                                // and the message gives a label and stored value for each
                                // "column&label" entry, so "FMARKNO&唛头" contributes "唛头为" plus the
                                // stored mark.
                                if (conditions.cfbc重复报错字段 == null || conditions.cfbc重复报错字段.Length == 0)
                                {
                                    dr["FID"] = preF[0]["FID"];
                                    continue;
                                }
                                else if (conditions.cfbc重复报错字段 != null && conditions.cfbc重复报错字段.Length > 0)
                                {
                                    conditions.xxzd消息字段 = "";
                                    foreach (var item in conditions.cfbc重复报错字段)
                                    {
                                        string[] po = item.Split('&');
                                        conditions.xxzd消息字段 += $"{po[1]}为{preF[0][po[0]]?.ToString()}";
                                    }
                                    r.code = 1;
                                    r.msg = $"系统数据已有：{conditions.xxzd消息字段}";
                                    return r;
                                }

                            }
                        }
                    }

                    // Import always passes "Y" as IsHaveGuid, whatever the case set.
                    var sql = SqlHelper.TurnBatchInserOrUpdateSql(dataTable, ref savedIds, "Y");
                    int count = SqlHelper.ExecuteSQL(sql);
                    if (count > 0)
                    {
                        r = r.ReturnMsg("全部导入成功", savedIds, count);
                    }
                    else
                    {
                        // A zero count is reported as "导入失败", together with whatever ids the
                        // builder returned.
                        r = r.ReturnMsg("导入失败", savedIds, count);
                    }
                }
                //删除文件
                File.Delete(currentExcel);
            }
            catch (Exception ex)
            {
                // An exception puts its full text in r.msg and leaves r.code as it was.
                r.msg = ex.ToString();
            }
            return r;
        }
        public string GetUploadFile()
        {
            HttpContext context = System.Web.HttpContext.Current;
            // Sets the content type of the current HTTP response to text/plain.
            context.Response.ContentType = "text/plain";

            // Uploads go under the export root from ConfigHelper, resolved to a local path by
            // fileoperate.LocalPath.
            string filePath = DAL.JYWMS.fileoperate.LocalPath(ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath) + "\\");
            if (context.Request.Files.Count == 0)
            {
                throw new Exception("没有上传文件");
            }

            // Only the first uploaded file is used. Any others in the request are ignored.
            HttpPostedFile file = context.Request.Files[0];

            // ValidateFile checks the file against the "Excel" category and supplies the extension
            // used in the saved name. A failed check throws its ErrorMessage.
            var validationResult = FileUploadSecurityHelper.ValidateFile(file, "Excel");
            if (!validationResult.IsValid)
            {
                // 比如：判断是否真的是excel（不是就报错重来）
                throw new Exception(validationResult.ErrorMessage);
            }

            // 确保上传路径存在
            if (!Directory.Exists(filePath))
            {
                Directory.CreateDirectory(filePath);
            }

            // 保存原始文件
            string originalFileName = DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" + Guid.NewGuid().ToString("N");
            // A millisecond timestamp plus a hyphen-free GUID gives each upload a distinct name.
            // The full path is returned for Import to read and later delete.
            string physicalPath = Path.Combine(filePath, originalFileName + validationResult.FileExtension);
            file.SaveAs(physicalPath);

            return physicalPath;
        }



        #region 将查询字段转译为SQL语句的条件
        /// <summary>
        /// Builds the WHERE tail from the posted values. They become a one-row table, and each
        /// non-blank column is tested against every fragment. A fragment is used whenever its text
        /// contains the column name, so one key can add several fragments and one fragment can be
        /// added by several keys.
        /// </summary>
        public string turnWhere(string[] fields, object webPostValue)
        {
            // Starts as two spaces, which is also the result for null input or when no key
            // matches.
            string where = "  ";
            if (webPostValue == null)
            {
                return where;
            }
            string postedJson = Transformation.ToJson1(webPostValue);
            // A string argument is treated as JSON already; any other value is serialised first.
            if (webPostValue.GetType().Name == "String")
            {
                postedJson = webPostValue.ToString();
            }
            DataTable dt = Transformation.ToTable(postedJson);
            // Only the first row of the converted table is read.
            DataRow dr = dt.Rows[0];
            foreach (DataColumn dc in dt.Columns)
            {
                var value = dr[dc.ColumnName].ToString().Trim();

                //如果没选值或者是全部，则不做条件处理
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }
                // Single quotes are doubled before the value goes into SQL text, so O'Neil becomes
                // O''Neil.
                value = value.Replace("'", "''");
                // LastIndexOf > -1 is a plain substring test. Key "FCREATEDATE>=" picks " and
                // a.FCREATEDATE>='{0}'" but not the <= fragment, while a bare "FCREATEDATE" picks
                // both.
                for (int i = 0; i < fields.Count(); i++)
                {
                    // "a.FCUSTOMERID = {0}" with value 12 becomes "a.FCUSTOMERID = '12'", and
                    // "c.FID in({0})" with "3,4" becomes "c.FID in('3','4')". Placeholders after
                    // "is", "like" or nothing are not touched, and fragments without {0} are
                    // appended unchanged.
                    if (fields[i].LastIndexOf(dc.ColumnName) > -1)
                    {
                        //比较和 in 列表里没加引号的占位符也按字符串值带引号
                        string field = Regex.Replace(fields[i], @"([=<>]\s*)\{0\}", "$1'{0}'").Replace("in({0})", "in('{0}')");
                        where += string.Format(field, field.Contains("in('{0}')") ? value.Replace(",", "','") : value);
                    }

                }


            }

            return where;
        }


        #endregion

        public DataTable DeleteColum(DataTable dataTable, Conditions c)
        {
            // Columns are collected first and removed afterwards, because removing from
            // dataTable.Columns inside the foreach would invalidate the enumeration.
            List<DataColumn> deletlist = new List<DataColumn>();
            foreach (DataColumn item in dataTable.Columns)
            {
                // Headers are compared exactly and case-sensitively against drbt导入表头. Unlisted
                // columns are dropped wherever they sit, and the kept ones keep their sheet order.
                if (!c.drbt导入表头.Contains(item.ColumnName))
                {
                    deletlist.Add(item);
                }
            }
            deletlist.ForEach(col => dataTable.Columns.Remove(col));
            return dataTable;
        }



        public DataTable Recombination(DataTable dataTable, Conditions c)
        {
            var postcodeStates = new List<PostcodeStateModel>();
            // The postcode-to-state list is loaded once per call, before the switch, and reused
            // for every row.
            postcodeStates = WayBillDALHelper.QueryPostcodeState(new PostcodeStateModel());
            switch (c.sbcs识别参数)
            {
                // Appends FDONOTYPE, FSTATUS and FSTATE in the same order as the last three
                // entries of drblzd导入表列字段, so the positional renaming lines them up.
                case "导入GT装箱单":
                    //重组列
                    dataTable.Columns.Add(new DataColumn("FDONOTYPE", typeof(string)));
                    dataTable.Columns.Add(new DataColumn("FSTATUS", typeof(string)));
                    dataTable.Columns.Add(new DataColumn("FSTATE", typeof(string)));
                    int pop = 0;
                    while (pop < dataTable.Rows.Count)
                    {
                        dataTable.Rows[pop]["FDONOTYPE"] = "GT";
                        dataTable.Rows[pop]["FSTATUS"] = "已预报";
                        string pocode = dataTable.Rows[pop]["邮编"].ToString();
                        string nj = "";
                        // FSTATE comes from PostCodeArea with the row's 邮编 value and an empty
                        // state. A 品名 longer than 1000 characters is cut to its first 1000.
                        dataTable.Rows[pop]["FSTATE"] = BaseDataDALHelper.PostCodeArea(pocode, nj, postcodeStates);
                        string pname = dataTable.Rows[pop]["品名"].ToString();
                        if (!string.IsNullOrWhiteSpace(pname))
                        {
                            if (pname.Length > 1000)
                            {
                                dataTable.Rows[pop]["品名"] = pname.Substring(0, 1000);
                            }
                        }
                        pop++;
                    }
                    break;
                // Same steps as the case above, with type "LWYXHE", and reading 物品名称 and PostCode
                // instead of 品名 and 邮编.
                case "导入LWYXHE装箱单":
                    //重组列
                    dataTable.Columns.Add(new DataColumn("FDONOTYPE", typeof(string)));
                    dataTable.Columns.Add(new DataColumn("FSTATUS", typeof(string)));
                    dataTable.Columns.Add(new DataColumn("FSTATE", typeof(string)));
                    int bv = 0;
                    while (bv < dataTable.Rows.Count)
                    {
                        dataTable.Rows[bv]["FDONOTYPE"] = "LWYXHE";
                        dataTable.Rows[bv]["FSTATUS"] = "已预报";
                        string pname = dataTable.Rows[bv]["物品名称"].ToString();
                        if (!string.IsNullOrWhiteSpace(pname))
                        {
                            if (pname.Length > 1000)
                            {
                                dataTable.Rows[bv]["物品名称"] = pname.Substring(0, 1000);
                            }
                        }
                        string pocode = dataTable.Rows[bv]["PostCode"].ToString();
                        string nj = "";
                        dataTable.Rows[bv]["FSTATE"] = BaseDataDALHelper.PostCodeArea(pocode, nj, postcodeStates);
                        bv++;
                    }
                    break;
                case "导入Incoming装箱单":
                    //重组列
                    dataTable.Columns.Add(new DataColumn("FSTATUS", typeof(string)));
                    int nj2 = 0;
                    while (nj2 < dataTable.Rows.Count)
                    {
                        dataTable.Rows[nj2]["FSTATUS"] = "已预报";
                        string pocode = dataTable.Rows[nj2]["PC"].ToString();
                        string state = dataTable.Rows[nj2]["State"].ToString();

                        // The sheet's own State column is kept when it is filled. Only a blank
                        // State is derived from the PC postcode.
                        if (string.IsNullOrWhiteSpace(state))
                            dataTable.Rows[nj2]["State"] = BaseDataDALHelper.PostCodeArea(pocode, state, postcodeStates);
                        nj2++;
                    }
                    break;
            }

            // The same table is returned after modification in place. An sbcs识别参数 with no case
            // passes through unchanged.
            return dataTable;
        }
    }


}
#endregion
