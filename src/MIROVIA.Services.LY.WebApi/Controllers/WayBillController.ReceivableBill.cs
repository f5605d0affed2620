/*
 * Exports receivable statements to a downloadable Excel or PDF file and returns the file name in
 * the JSON response. The single action checks the token, resolves the login company from the
 * request URL, and expands each incoming id through the statement query into waybill, receivable
 * and bank-account id lists. The CalculateValue string then picks one of four export families:
 * waybill statements, container receivables, full-container bills, or loose-cargo bills. The
 * company value chooses the template and, in some cases, a separate export routine. Every failure,
 * thrown or not, ends as a Fail response carrying a message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Web.Http.Results;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.Model.WayBill;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public partial class WayBillController : ApiController
    {
        /// <summary>
        /// The response's msg field carries either the generated file name or an error text.
        /// Callers must check code before treating msg as a file name.
        /// </summary>
        [HttpPost]
        public IHttpActionResult ExportReceivableBill(BatchReceivables v_Bill)
        {
            // The response starts as Fail and becomes Success only after an export routine reports
            // a file. Early returns and the catch block therefore report failure without setting
            // the code again.
            HttpResponseModel m_Response = new HttpResponseModel
            {
                code = HttpResponseCode.Fail
            };
            // The session helpers fill this object by ref. It is created before the try block so
            // the catch block can pass it to the error log even when validation threw.
            var currentUser = new UserSession();
            try
            {
                // The internal session check runs first, and the external check runs only when it
                // fails. The request is rejected only if both checks fail.
                if (!CommonFunctionHelper.ValidSession(v_Bill.Token, ref currentUser) && !CommonFunctionHelper.ExternalValidSession(v_Bill.Token, ref currentUser))
                {
                    m_Response.msg = $"身份识别错误，请重新登录！";
                    return Json(m_Response);
                }
                // LoginCompany is looked up from the lower-cased request URL and overrides
                // whatever the session supplied. Every template and branch choice below depends on
                // this value.
                currentUser.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // A null or empty id list throws here. The catch block turns the message into the
                // response text, so the client still gets a Fail JSON result.
                if (v_Bill.WaybillIds == null || v_Bill.WaybillIds.Count == 0)
                {
                    throw new Exception("请选择账单");
                }
                // These three lists collect ids across every requested statement. The branches
                // below use them in different ways: waybill ids for the waybill and loose-cargo
                // exports, receivable ids for container and full-container exports, and bank
                // account ids everywhere.
                List<string> waybillIds = new List<string>(), receivableIds = new List<string>(), bankAccountIds = new List<string>();
                foreach (var id in v_Bill.WaybillIds)
                {
                    // Each incoming id is passed to the statement query. The same ids are later
                    // used as statement FIDs in SQL, so they are statement ids even though the
                    // property is named WaybillIds.
                    var waybillReceivableDetails = WayBillDALHelper.QueryWayBillStatementById(currentUser, StringHelper.ToStr(id));
                    if (waybillReceivableDetails.ReceivableList != null)
                    {
                        // Only receivables whose WayBillId converts to a value above zero add a
                        // waybill id. A statement made only of such zero-id receivables leaves
                        // waybillIds empty while receivableIds still fills.
                        waybillIds.AddRange(waybillReceivableDetails.ReceivableList.Where(r => r.WayBillId.ToLong() > 0).Select(r => r.WayBillId.ToStr()).ToList());
                    }
                    if (waybillReceivableDetails.ReceivableList != null)
                    {
                        receivableIds.AddRange(waybillReceivableDetails.ReceivableList.Select(r => r.Id.ToStr()).ToList());
                    }
                    if (waybillReceivableDetails.BankAccountList != null)
                    {
                        // Bank account ids are de-duplicated within one statement here. They are
                        // de-duplicated again across statements further down, but only when
                        // waybill ids were found.
                        bankAccountIds.AddRange(waybillReceivableDetails.BankAccountList.Select(r => r.Id.ToStr()).Distinct().ToList());
                    }
                }
                // De-duplication of all three lists happens only when at least one waybill id was
                // collected. Otherwise receivableIds and bankAccountIds stay as gathered and can
                // repeat an id shared by two statements.
                if (waybillIds.Count > 0)
                {
                    waybillIds = waybillIds.Distinct().ToList();
                    receivableIds = receivableIds.Distinct().ToList();
                    bankAccountIds = bankAccountIds.Distinct().ToList();
                }

                // Five CalculateValue strings share the waybill-statement export. They differ only
                // in language selection and in whether the result is converted to PDF.
                if (v_Bill.CalculateValue == "ExportWaybill" || v_Bill.CalculateValue == "ExportWaybill_PDF" || v_Bill.CalculateValue == "ExportWaybill_CN" || v_Bill.CalculateValue == "ExportWaybill_EN" || v_Bill.CalculateValue == "ExportWaybill_YueJie")
                {
                    // This export works from waybill ids, so statements with no positive WayBillId
                    // on any receivable cannot be exported this way.
                    if (waybillIds.Count == 0)
                    {
                        throw new Exception("未找到运单信息");
                    }
                    
                    // Bank account ids are joined with commas, so ["3","7"] becomes "3,7". That
                    // joined string is the Ids filter for the bank-account query below.
                    BatchWaybillModel batchWaybillModel = new BatchWaybillModel()
                    {
                        FormNO = "dzd",
                        Token = v_Bill.Token,
                        WaybillIds = waybillIds,
                        BankAccountIds = string.Join(",", bankAccountIds)
                    };
                    // LanguageNumber is set only for the CN, EN and YueJie variants. The plain and
                    // PDF variants leave it at the model's default.
                    if (v_Bill.CalculateValue == "ExportWaybill_CN")
                        batchWaybillModel.LanguageNumber = "CN";
                    else if (v_Bill.CalculateValue == "ExportWaybill_EN")
                        batchWaybillModel.LanguageNumber = "EN";
                    else if (v_Bill.CalculateValue == "ExportWaybill_YueJie")
                        batchWaybillModel.LanguageNumber = "YueJie";
                    // An empty file name after the export call means no file was produced.
                    var FileName = "";

                    //银行信息
                    BankAccountModel bankAccountModel = new BankAccountModel
                    {
                        Ids = batchWaybillModel.BankAccountIds
                    };
                    // The bank account list is fetched for every company but is passed only to the
                    // general export routine. The routine chosen for one specific company receives
                    // just the batch model.
                    var bankAccountList = ReceiptDALHelper.QueryBankAccount(bankAccountModel, currentUser);
                    //导出
                    if (currentUser.LoginCompany == "东马")
                    {
                        // This company has its own export routine with no bank-account argument.
                        FileName = WayBillDALHelper.ExportReceivableWaybill_Dongma(currentUser, batchWaybillModel);
                    }
                    else {
                        FileName = WayBillDALHelper.ExportReceivableWaybill(currentUser, batchWaybillModel, bankAccountList);
                    }
                    
                    // When the export returns an empty or whitespace name, the code stays Fail and
                    // msg stays unset. The client then gets a failure with no message.
                    if (!string.IsNullOrWhiteSpace(FileName))
                    {
                        m_Response.code = HttpResponseCode.Success;
                        // PDF conversion is skipped for the company with its own routine. For that
                        // company the PDF variant still returns the Excel file name.
                        if (v_Bill.CalculateValue == "ExportWaybill_PDF" && currentUser.LoginCompany != "东马")
                        {
                            //将Excel改为PDF
                            var uploadFileUrl = ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath);

                            // The export directory is the configured root plus the
                            // ExportFilePath.ExportPath sub-folder, joined with a backslash. The
                            // same composition recurs in every branch.
                            var ExportPath = $"{uploadFileUrl}\\{ExportFilePath.ExportPath}";
                            // This conversion uses the fit-page variant, unlike the bill branches
                            // further down, which call TranferExcelToPDF.
                            var filePath = ExcelHeper.TranferExcelToPDFFitPage($"{ExportPath}\\{FileName}");
                            // Only the part after the last backslash is kept. For example,
                            // "root\\Export\\A-1.pdf" becomes "A-1.pdf". If there is no backslash,
                            // LastIndexOf gives -1, the substring starts at 0, and the whole path
                            // is kept.
                            FileName = filePath.Substring(filePath.LastIndexOf("\\") + 1);
                        }
                        m_Response.msg = FileName;
                    }

                    // The waybill-statement branch always returns here, whether or not a file was
                    // produced.
                    return Json(m_Response);
                }
                else if (v_Bill.CalculateValue == "ExportContainerWaybill")
                {
                    // The container export passes receivable ids, not waybill ids, through the
                    // WaybillIds property. It therefore works even when no positive WayBillId was
                    // found, and it has no empty-list check of its own.
                    BatchWaybillModel batchWaybillModel = new BatchWaybillModel()
                    {
                        FormNO = "dzd",
                        Token = v_Bill.Token,
                        WaybillIds = receivableIds,
                        BankAccountIds = string.Join(",", bankAccountIds)
                    };

                    var FileName = "";

                    //银行信息
                    BankAccountModel bankAccountModel = new BankAccountModel
                    {
                        Ids = batchWaybillModel.BankAccountIds
                    };
                    // Bank accounts are queried with the same comma-joined id filter as the
                    // waybill branch.
                    var bankAccountList = ReceiptDALHelper.QueryBankAccount(bankAccountModel, currentUser);

                    //导出
                    FileName = WayBillDALHelper.ExportContainerReceivable(currentUser, batchWaybillModel, bankAccountList);
                    // As in the waybill branch, an empty name leaves the response at Fail with no
                    // message.
                    if (!string.IsNullOrWhiteSpace(FileName))
                    {
                        m_Response.code = HttpResponseCode.Success;
                        m_Response.msg = FileName;
                    }
                    return Json(m_Response);
                }
                else if (v_Bill.CalculateValue == "ExportBill" || v_Bill.CalculateValue == "ExportBill_PDF")
                {
                    // One company gets a multi-row full-container export covering every collected
                    // receivable. All other companies fall to a single-container path that reads
                    // only the first receivable.
                    if (currentUser.LoginCompany == "威达")
                    {
                        #region  导出账单明细-威达赣州
                        // FrecIds lists every collected receivable id for the IN clause. StmtIds
                        // converts each incoming statement id with StringHelper.ToLong, so
                        // ["12","15"] becomes "12,15".
                        string FrecIds = string.Join(",", receivableIds);
                        string StmtIds = string.Join(",", v_Bill.WaybillIds.Select(id => StringHelper.ToLong(id)));
                        List<V_WayBillModel> data = new List<V_WayBillModel>();
                        // The inner joins keep only receivables tied to both a container and a
                        // statement. A receivable with neither link yields no row, and the
                        // customer, support-info and warehouse joins only add display names.
                        string sql = @"SELECT
                                    receive.fid,
                                    to_char(ct.FLOADINGDATE, 'YYYY-MM-DD') AS LoadingDate,
                                    ct.FINSIDENO,
                                    s.FNAME AS ShippingChannelName,
                                    cus.fnumber AS CustomerCode,
                                    cus.FNAME AS CustomerName,
                                    cus.fid AS CustomerId,
                                    sta.FREMARKS AS BillRemarks,
                                    ct.FLADINGNO AS LadingNo,
                                    extend.FGOODSQTY as QTY,
                                    extend.FGOODSNAME as GoodsName,
                                    extend.FCONTAINERLOADINGADDRESS as ContainerAdress,
                                    extend.FCONSIGNEEADDRESS as WaybillAdress,
                                    k.FName AS ShipmentName,
                                    ct.FCMHC AS CMHC,
                                    sta.FID as StatementId,
                                    j.FNAME as PortName,
                                    ct.FDESTINATIONPORT AS DestinationPortName,
                                    n.FNAME AS CabinetTypeName,
                                    to_char(ct.FSTARTDATE, 'YYYY-MM-DD') AS StartDate,
                                    ct.FEXTERNALNO AS ExternalNO,
                                    h.FNAME as StockName,
                                    ct.FINSIDENO AS InsideNO,
                                    to_char(ct.FESTIMATEDARRIVALDATE, 'YYYY-MM-DD') AS EstimatedArrivalDate 
                                     
                                      

                                FROM
                                    T_SAL_CONTAINER ct
                                    INNER JOIN T_AR_RECEIVABLE receive ON receive.FCONTAINERID = ct.FID
                                    INNER JOIN T_AR_STATEMENTRECEIVABLE staD ON staD.FRECEIVABLEID = receive.FID
                                    INNER JOIN T_AR_STATEMENT sta ON sta.fid= stad.FSTATEMENTID
                                    left join T_SAL_CONTAINER_ZG_EXTEND extend on extend.FCONTAINERID = ct.fid
                                    LEFT JOIN T_BD_CUSTOMER cus ON cus.fid = sta.FCUSTOMERID
                                    LEFT JOIN T_BD_SUPPORTINFO n ON n.FID= ct.FCabinetType
                                    LEFT JOIN T_BD_SUPPORTINFO k ON k.fid= ct.FFROMPORTID
                                    LEFT JOIN T_BD_SUPPORTINFO s ON s.fid= ct.FSHIPPINGMETHODID 
                                    LEFT JOIN T_BD_WAREHOUSE h ON h.fid= ct.FSTOCKID 
                                    LEFT JOIN T_BD_SUPPORTINFO j ON j.fid= ct.FEndPortId 
                                where receive.fid in (" + FrecIds + ") ";
                        // A result with no tables is treated as an empty table, so the zero-row
                        // check below covers it.
                        DataSet ds = SqlHelper.Query(sql);
                        DataTable dtData = ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable();
                        // Zero rows means none of the selected receivables belongs to a container,
                        // so the bill is rejected as not full-container.
                        if (dtData.Rows.Count == 0)
                        {
                            throw new Exception("不是整柜账单,请检查");
                        }
                        else
                        {
                            // Each joined row becomes one model. Marks takes the customer code,
                            // Address takes the container loading address, and WaybillAdress takes
                            // the consignee address. StatementId and InsideNO are kept because the
                            // fee grouping below matches on them.
                            foreach (DataRow row in dtData.Rows)
                            {
                                V_WayBillModel wayBill = new V_WayBillModel();
                                wayBill.PortName = row["PortName"].ToString();
                                wayBill.STOCKNAME = row["STOCKNAME"].ToString();
                                wayBill.CustomerId = row["CustomerId"].ToString();
                                wayBill.ShippingChannelName = row["ShippingChannelName"].ToString();
                                wayBill.LoadingDate = row["LoadingDate"].ToString();
                                wayBill.Marks = row["CustomerCode"].ToString();
                                wayBill.CustomerName = row["CustomerName"].ToString();
                                wayBill.BillRemarks = row["BillRemarks"].ToString();
                                // StatementId is parsed to a long so it compares equal to the
                                // grouping key built from the second query.
                                wayBill.StatementId = row["StatementId"].ToString().ToLong();
                                wayBill.LadingNo = row["LadingNo"].ToString();
                                wayBill.ShipmentName = row["ShipmentName"].ToString();
                                wayBill.InsideNO = row["InsideNO"].ToString();
                                wayBill.CMHC = row["CMHC"].ToString();
                                wayBill.CabinetTypeName = row["CabinetTypeName"].ToString();
                                wayBill.StartDate = row["StartDate"].ToString();
                                wayBill.ExternalNO = row["ExternalNO"].ToString();
                                wayBill.EstimatedArrivalDate = row["EstimatedArrivalDate"].ToString();
                                wayBill.GoodsName = row["GoodsName"].ToString();
                                // QTY is parsed from text. An empty extension value comes through
                                // as an empty string before ToInt is applied.
                                wayBill.QTY = row["QTY"].ToString().ToInt();
                                wayBill.WaybillAdress = row["WaybillAdress"].ToString();
                                wayBill.Address = row["ContainerAdress"].ToString();
                                data.Add(wayBill);
                            }
                        }
                            

                        //文件
                        var uploadFileUrl = ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath);
                        // Output goes to the export sub-folder under the configured root. The
                        // template path below is resolved against the same root.
                        var ExportPath = $"{uploadFileUrl}\\{ExportFilePath.ExportPath}";
                        //清除文件
                        FileHelper.DeleteSpecialDirectoryData(ExportPath, 5);
                        // The file name is built from the first row only. Its customer code is
                        // passed through RemoveSpecialCharacter with "-" as the replacement
                        // argument.
                        var WaybillNo = ExcelHeper.RemoveSpecialCharacter(data[0].Marks, "-");
                        //客户简称+-+运单系統編號
                        if (!WaybillNo.LastOrDefault().Equals('-'))
                        {
                            // A trailing dash is added unless one is already there, so "ABC"
                            // becomes "ABC-" and "ABC-" stays as it is. An empty string has
                            // LastOrDefault '\0' and becomes "-".
                            WaybillNo += "-";
                        }
                        // The name is the prefix, the first row's Number, an underscore, and a
                        // 14-digit yyyyMMddHHmmss timestamp with an .xlsx extension. The timestamp
                        // keeps repeated exports from sharing a name.
                        var FileName = WaybillNo + data[0].Number + "_" + $"{DateTime.Now:yyyyMMddHHmmss}.xlsx";
                        CustomerModel customerModel = new CustomerModel();
                        // The customer id must parse as an int. An empty value from a row with no
                        // customer throws a FormatException, which the catch block reports.
                        customerModel.Id = Convert.ToInt32(data[0].CustomerId);
                        var CustomerList = CustomerDALHelper.QueryCustomer(customerModel);
                        //时间格式化
                        if (!string.IsNullOrWhiteSpace(data[0].StartDate))
                            data[0].StartDate = data[0].StartDate.ToDate().ToString("yyyy-MM-dd HH:mm:ss");
                        if (!string.IsNullOrWhiteSpace(data[0].EstimatedArrivalDate))
                            data[0].EstimatedArrivalDate = data[0].EstimatedArrivalDate.ToDate().ToString("yyyy-MM-dd HH:mm:ss");
                        // Only the first row receives the customer's corporate name, matching the
                        // header-style use of data[0] in this branch.
                        if (CustomerList != null && CustomerList.Count > 0)
                        {
                            data[0].CompanyName = CustomerList[0].CorporateName;
                        }
                        //银行信息
                        BankAccountModel bankAccountModel = new BankAccountModel
                        {
                            Ids = string.Join(",", bankAccountIds)
                        };
                        // Bank accounts come from the ids collected across all requested
                        // statements.
                        var bankAccountList = ReceiptDALHelper.QueryBankAccount(bankAccountModel, currentUser);
                        //费用明细
                        var receivableList = WayBillDALHelper.QueryReceivableByIdsForExport(receivableIds);

                        //按对账单和柜号归集费用明细
                        string statementReceivableSql = $@"SELECT 
                                    t7.FStatementId AS StatementId,
                                    t2.FNAME AS CurrencyName,
                                    t2.FNUMBER as CurrencyNumber,
                                    t3.FNAME AS ExpenseTypeName,
                                    t1.FAMOUNT AS Amount,
                                    t1.FREMARKS AS Remarks,
                                    t8.FRemarks AS BillRemarks,
                                    t1.FWriteoffAmount WriteOffAmount,
                                    t8.FId ContainerId,t8.FInsideNO InsideNO
                                FROM T_AR_RECEIVABLE t1
                                LEFT JOIN T_BD_CURRENCY t2 ON t1.FCURRENCYID = t2.FID
                                LEFT JOIN T_BD_SUPPORTINFO t3 ON t1.FExpenseTypeId = t3.FID
                                LEFT JOIN T_AR_STATEMENTRECEIVABLE t7 ON t7.FRECEIVABLEID = t1.FId
                                LEFT JOIN T_SAL_CONTAINER t8 ON t8.FId = t1.FCONTAINERID
                                WHERE t7.FStatementId in ({StmtIds})";
                        // This query returns every receivable on the requested statements, not
                        // just the collected ids. Each row carries its container's FInsideNO,
                        // which is what lets fees be matched to containers below.
                        DataSet statementReceivableDs = SqlHelper.Query(statementReceivableSql);
                        // A missing table is treated as empty, which leaves every container with
                        // an empty fee list.
                        DataTable statementReceivableDt = statementReceivableDs.Tables.Count > 0 ? statementReceivableDs.Tables[0] : new DataTable();
                        List<ReceivableInfoModel> statementReceivables = new List<ReceivableInfoModel>();
                        // Amounts go through Transformation.ToDecimal, and StatementId through
                        // StringHelper.ToLong, so the grouping key matches the one on the
                        // container rows.
                        foreach (DataRow receivableRow in statementReceivableDt.Rows)
                        {
                            statementReceivables.Add(new ReceivableInfoModel
                            {
                                StatementId = StringHelper.ToLong(receivableRow["StatementId"]),
                                CurrencyName = receivableRow["CurrencyName"].ToString(),
                                CurrencyNumber = receivableRow["CurrencyNumber"].ToString(),
                                ExpenseTypeName = receivableRow["ExpenseTypeName"].ToString(),
                                Amount = Transformation.ToDecimal(receivableRow["Amount"]),
                                Remarks = receivableRow["Remarks"].ToString(),
                                BillRemarks = receivableRow["BillRemarks"].ToString(),
                                WriteOffAmount = Transformation.ToDecimal(receivableRow["WriteOffAmount"]),
                                InsideNO = receivableRow["InsideNO"].ToString()
                            });
                        }
                        // Fees are bucketed by the pair of statement id and container inside
                        // number. For example, statement 12 with containers "A1" and "B2" yields
                        // the keys (12,"A1") and (12,"B2"). Tuple equality compares both parts,
                        // and the string comparison is case-sensitive.
                        var receivableGroups = statementReceivables.GroupBy(x => (x.StatementId, x.InsideNO)).ToDictionary(g => g.Key, g => g.ToList());
                        foreach (var wayBillItem in data)
                        {
                            // Each container row gets its matching bucket, or a new empty list
                            // when no fee matched. Rows with the same key receive the same list
                            // instance.
                            wayBillItem.ReceivableList = receivableGroups.TryGetValue((wayBillItem.StatementId, wayBillItem.InsideNO), out var groupReceivables) ? groupReceivables : new List<ReceivableInfoModel>();
                        }

                        //导出
                        var FileTemplate = "";
                        // The template path is relative to the configured root. If it stayed
                        // empty, Source would end at the root folder.
                        if (currentUser.LoginCompany == "威达")
                        {
                            FileTemplate = "Template\\威达整柜对账单模板.xlsx";
                        }

                        
                        // Source is the template file that the export routine reads. The output is
                        // written separately to ExportPath\FileName.
                        var Source = $"{uploadFileUrl}\\{FileTemplate}";
                        var json = Newtonsoft.Json.JsonConvert.SerializeObject(data);
                        bool flag1 = false;
                        // The export receives all container rows, the first customer, the bank
                        // accounts and the fee list from QueryReceivableByIdsForExport.
                        // CustomerList[0] requires the customer query above to have returned at
                        // least one entry.
                        flag1 = ExcelHeper.ExportAccountStatementDetails_ZG_WD(currentUser, Source, $"{ExportPath}\\{FileName}", data, CustomerList[0], bankAccountList, receivableList);
                        // The PDF step runs only after the Excel file exists. If the export
                        // returns false, the code stays Fail and msg stays unset.
                        if (flag1)
                        {
                            m_Response.code = HttpResponseCode.Success;
                            if (v_Bill.CalculateValue == "ExportBill_PDF")
                            {
                                //将Excel改为PDF
                                var filePath = ExcelHeper.TranferExcelToPDF($"{ExportPath}\\{FileName}");
                                // The response carries only the bare PDF file name, taken after
                                // the last backslash of the path the conversion returns.
                                FileName = filePath.Substring(filePath.LastIndexOf("\\") + 1);
                            }
                            m_Response.msg = FileName;
                        }
                        #endregion
                    }
                    else { 
                        // This path reads only the first collected receivable, so one statement
                        // maps to one container. An empty receivable list throws here, and the
                        // catch block reports it.
                        string FrecId = receivableIds[0];
                        #region  导出账单明细-整柜
                        V_WayBillModel data = new V_WayBillModel();
                        // Compared with the multi-row query, this one has no warehouse or end-port
                        // join and no statement id. The destination port text stands in for the
                        // port name.
                        string sql = @"SELECT
                                      receive.fid,
                                      to_char(ct.FLOADINGDATE, 'YYYY-MM-DD') AS LoadingDate,
                                      ct.FINSIDENO,
                                      s.FNAME AS ShippingChannelName,
                                      cus.fnumber AS CustomerCode,
                                      cus.FNAME AS CustomerName,
                                      cus.fid AS CustomerId,
                                      sta.FREMARKS AS BillRemarks,
                                      ct.FLADINGNO AS LadingNo,
                                      extend.FGOODSQTY as QTY,
                                      extend.FGOODSNAME as GoodsName,
                                      extend.FCONTAINERLOADINGADDRESS as ContainerAdress,
                                      extend.FCONSIGNEEADDRESS as WaybillAdress,
                                      k.FName AS ShipmentName,
                                      ct.FCMHC AS CMHC,
                                      ct.FDESTINATIONPORT AS DestinationPortName,
                                      n.FNAME AS CabinetTypeName,
                                      to_char(ct.FSTARTDATE, 'YYYY-MM-DD') AS StartDate,
                                      ct.FEXTERNALNO AS ExternalNO,
                                      to_char(ct.FESTIMATEDARRIVALDATE, 'YYYY-MM-DD') AS EstimatedArrivalDate 
                                    FROM
                                      T_SAL_CONTAINER ct
                                      INNER JOIN T_AR_RECEIVABLE receive ON receive.FCONTAINERID = ct.FID
                                      INNER JOIN T_AR_STATEMENTRECEIVABLE staD ON staD.FRECEIVABLEID = receive.FID
                                      INNER JOIN T_AR_STATEMENT sta ON sta.fid= stad.FSTATEMENTID
                                      left join T_SAL_CONTAINER_ZG_EXTEND extend on extend.FCONTAINERID = ct.fid
                                      LEFT JOIN T_BD_CUSTOMER cus ON cus.fid = sta.FCUSTOMERID
                                      LEFT JOIN T_BD_SUPPORTINFO n ON n.FID= ct.FCabinetType
                                      LEFT JOIN T_BD_SUPPORTINFO k ON k.fid= ct.FFROMPORTID
                                      LEFT JOIN T_BD_SUPPORTINFO s ON s.fid= ct.FSHIPPINGMETHODID 
                                    where receive.fid = " + FrecId;
                        // An empty DataSet is handled the same way as in the multi-row path.
                        DataSet ds = SqlHelper.Query(sql);
                        DataTable dtData = ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable();
                        // A receivable with no container and statement link produces no row and is
                        // rejected as not full-container.
                        if(dtData.Rows.Count == 0)
                        {
                            throw new Exception("不是整柜账单,请检查");
                        }
                        else
                        {
                            // Only the first row is read. Further rows, which would appear if a
                            // receivable sits on several statements, are ignored.
                            data.CustomerId = dtData.Rows[0]["CustomerId"].ToString();
                            data.ShippingChannelName = dtData.Rows[0]["ShippingChannelName"].ToString();
                            data.LoadingDate = dtData.Rows[0]["LoadingDate"].ToString();
                            data.Marks = dtData.Rows[0]["CustomerCode"].ToString();
                            data.CustomerName = dtData.Rows[0]["CustomerName"].ToString();
                            data.BillRemarks = dtData.Rows[0]["BillRemarks"].ToString();
                            data.LadingNo = dtData.Rows[0]["LadingNo"].ToString();
                            data.ShipmentName = dtData.Rows[0]["ShipmentName"].ToString();
                            data.CMHC = dtData.Rows[0]["CMHC"].ToString();
                            // PortName here holds the container's destination port text, not a
                            // support-info name as in the multi-row path.
                            data.PortName = dtData.Rows[0]["DestinationPortName"].ToString();
                            data.CabinetTypeName = dtData.Rows[0]["CabinetTypeName"].ToString();
                            data.StartDate = dtData.Rows[0]["StartDate"].ToString();
                            data.ExternalNO = dtData.Rows[0]["ExternalNO"].ToString();
                            data.EstimatedArrivalDate = dtData.Rows[0]["EstimatedArrivalDate"].ToString();
                            data.GoodsName = dtData.Rows[0]["GoodsName"].ToString();
                            data.QTY = dtData.Rows[0]["QTY"].ToString().ToInt();
                            data.WaybillAdress =  dtData.Rows[0]["WaybillAdress"].ToString();
                            data.Address =  dtData.Rows[0]["ContainerAdress"].ToString();
                        }
                        //文件
                        var uploadFileUrl = ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath);
                        // The output and template locations are resolved in the same way as in the
                        // multi-row path.
                        var ExportPath = $"{uploadFileUrl}\\{ExportFilePath.ExportPath}";
                        //清除文件
                        FileHelper.DeleteSpecialDirectoryData(ExportPath, 5);
                        // The file name prefix comes from the customer code, with the same
                        // trailing-dash rule as in the branch above.
                        var WaybillNo = ExcelHeper.RemoveSpecialCharacter(data.Marks, "-");
                        //客户简称+-+运单系統編號
                        if (!WaybillNo.LastOrDefault().Equals('-'))
                        {
                            WaybillNo += "-";
                        }
                        // The name combines the customer prefix, the model's Number and a 14-digit
                        // timestamp. This branch never assigns Number, so it stays at whatever the
                        // model's default is.
                        var FileName = WaybillNo + data.Number + "_" + $"{DateTime.Now:yyyyMMddHHmmss}.xlsx";
                        CustomerModel customerModel = new CustomerModel();
                        // The customer id must be an integer string. An empty value throws a
                        // FormatException, which the catch block turns into the response message.
                        customerModel.Id = Convert.ToInt32(data.CustomerId);
                        var CustomerList = CustomerDALHelper.QueryCustomer(customerModel);
                        //时间格式化
                        if (!string.IsNullOrWhiteSpace(data.StartDate))
                            data.StartDate = data.StartDate.ToDate().ToString("yyyy-MM-dd HH:mm:ss");
                        // The reformatting through ToDate applies only when the date text is not
                        // blank, so an empty date stays empty.
                        if (!string.IsNullOrWhiteSpace(data.EstimatedArrivalDate))
                            data.EstimatedArrivalDate = data.EstimatedArrivalDate.ToDate().ToString("yyyy-MM-dd HH:mm:ss");
                        if (CustomerList != null && CustomerList.Count > 0)
                        {
                            data.CompanyName = CustomerList[0].CorporateName;
                        }
                        //银行信息
                        BankAccountModel bankAccountModel = new BankAccountModel
                        {
                            Ids = string.Join(",", bankAccountIds)
                        };
                        // The bank accounts come from the same collected ids used by every other
                        // branch.
                        var bankAccountList = ReceiptDALHelper.QueryBankAccount(bankAccountModel, currentUser);
                        //费用明细
                        var receivableList = WayBillDALHelper.QueryReceivableByIdsForExport(receivableIds);
                        //导出
                        var FileTemplate = "";
                        // A fixed list of ten company values shares one full-container template
                        // constant, and two more companies have their own files. Any other company
                        // leaves FileTemplate empty, so Source is just the root followed by a
                        // backslash.
                        if (currentUser.LoginCompany == "志通" || currentUser.LoginCompany == "松树" || currentUser.LoginCompany == "WQ" || currentUser.LoginCompany == "扬城"
                            || currentUser.LoginCompany == "诚邦" || currentUser.LoginCompany == "菲立扬" || currentUser.LoginCompany == "顺意达" || currentUser.LoginCompany == "六象"
                            || currentUser.LoginCompany == "正奇" || currentUser.LoginCompany == "泛亚")
                        {
                            FileTemplate = ExportFilePath.dAccountStatementTemplate_ZTZG;
                        }
                        else if (currentUser.LoginCompany == "骐盛")
                        {
                            FileTemplate = @"Template\dAccountStatementTemplate_QSZG.xlsx";
                        }
                        else if (currentUser.LoginCompany == "旭晨")
                        {
                            FileTemplate = @"Template\dAccountStatementTemplate_XCZG.xlsx";
                        }
                        
                        // Source points at the template file, while the output goes to
                        // ExportPath\FileName.
                        var Source = $"{uploadFileUrl}\\{FileTemplate}";

                        bool flag = false;
                        
                        // The V2 routine takes a single model rather than a list, plus the first
                        // customer, the bank accounts and the fee list.
                        flag = ExcelHeper.ExportAccountStatementDetails_ZG_V2(currentUser, Source, $"{ExportPath}\\{FileName}", data, CustomerList[0], bankAccountList, receivableList);
                        // The PDF conversion runs only after the Excel file was written, and msg
                        // carries the final file name.
                        if (flag)
                        {
                            m_Response.code = HttpResponseCode.Success;
                            if (v_Bill.CalculateValue == "ExportBill_PDF")
                            {
                                //将Excel改为PDF
                                var filePath = ExcelHeper.TranferExcelToPDF($"{ExportPath}\\{FileName}");
                                FileName = filePath.Substring(filePath.LastIndexOf("\\") + 1);
                            }
                            m_Response.msg = FileName;
                        }
                        #endregion
                    }
                    // Both full-container paths return here, with the code left at Fail if the
                    // export did not succeed.
                    return Json(m_Response);
                }
                else if (v_Bill.CalculateValue == "ExportBillSG" || v_Bill.CalculateValue == "ExportBillSG_PDF")
                {
                    // QueryWayBillProfit requires a ref count argument. Its value is not read
                    // afterwards.
                    int count = 0;
                    var queryData = new List<V_WayBillModel>();

                    #region  导出账单明细-散柜
                    // Each collected waybill id is queried on its own, and only the first profit
                    // row per id is kept. A waybill with no row is skipped silently.
                    foreach (var waybillId in waybillIds)
                    {
                        var waybillList = WayBillDALHelper.QueryWayBillProfit(currentUser, new V_WayBillModel { Id = StringHelper.ToLong(waybillId) }, ref count);
                        if (waybillList != null && waybillList.Count > 0)
                        {
                            queryData.Add(waybillList[0]);
                        }
                    }
                    // queryData is never null at this point, so only the empty case can trigger
                    // this exception.
                    if (queryData == null || queryData.Count == 0)
                    {
                        throw new Exception("未找到运单信息");
                    }
                    //客户
                    var rowData = queryData[0];



                    // A first row without a customer returns Fail directly, without throwing. This
                    // path therefore skips the error log written by the catch block.
                    if (string.IsNullOrEmpty(rowData.CustomerId)) {
                        m_Response.msg = $"客户不能为空！";
                        return Json(m_Response);
                    }

                    // Every row is marked as not single-cabinet ("否") and tagged with the dzd form
                    // number before export.
                    foreach (var item in queryData)
                    {
                        item.IsSingleCabinet = "否";
                        item.FormNO = "dzd";
                    }

                    //文件
                    var uploadFileUrl = ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath);
                    // Output and template locations use the same configured root as the other
                    // branches.
                    var ExportPath = $"{uploadFileUrl}\\{ExportFilePath.ExportPath}";
                    //清除文件
                    FileHelper.DeleteSpecialDirectoryData(ExportPath, 5);
                    // Only the first row supplies the customer prefix and Number for the file
                    // name.
                    var WaybillNo = ExcelHeper.RemoveSpecialCharacter(rowData.Marks, "-");
                    //客户简称+-+运单系統編號
                    if (!WaybillNo.LastOrDefault().Equals('-'))
                    {
                        WaybillNo += "-";
                    }
                    // Slashes in Number would create sub-folders or break the path, so both kinds
                    // are replaced. For example, Marks "ABC" and Number "W1/2" give "ABC-W1_2_"
                    // followed by the timestamp and ".xlsx".
                    var FileName = WaybillNo + rowData.Number + "_" + $"{DateTime.Now:yyyyMMddHHmmss}.xlsx";
                    FileName = FileName.Replace("\\", "_");
                    FileName = FileName.Replace("/", "_");

                    CustomerModel customerModel = new CustomerModel();
                    // The customer id must parse as an int. A non-numeric value throws, and the
                    // catch block reports it.
                    customerModel.Id = Convert.ToInt32(rowData.CustomerId);
                    var CustomerList = CustomerDALHelper.QueryCustomer(customerModel);
                    // The waybill's own address must be copied to WaybillAdress before Address is
                    // overwritten with the customer's address. Reversing these steps would lose
                    // the waybill address.
                    rowData.WaybillAdress = rowData.Address;
                    //提货地/交货地信息
                    if (CustomerList != null && CustomerList.Count > 0)
                    {
                        rowData.Address = CustomerList[0].Address;
                        rowData.Tel = CustomerList[0].Tel;
                        rowData.Consignees = CustomerList[0].Consignees;
                    }

                    // The receiving company is looked up for the first waybill only. If no row is
                    // found, the field keeps the value QueryWayBillProfit gave it.
                    string reveCommpany = " select FRECEVECOMPANY  from T_SAL_WAYBILL where fid=" + rowData.Id.ToString();
                    DataSet data = SqlHelper.Query(reveCommpany);
                    DataTable dataTb = data.Tables.Count > 0 ? data.Tables[0] : new DataTable();
                    if (dataTb.Rows.Count > 0)
                    {
                        rowData.ReceveCompany = dataTb.Rows[0]["FRECEVECOMPANY"].ToString();
                    }

                    // The payment date is taken from the first fee row of the first waybill. When
                    // several fee rows exist, which one comes first depends on the database's
                    // order.
                    reveCommpany = " select FPAYMENTDATE  from T_SAL_WAYBILL_FEE where FWAYBILLID=" + rowData.Id.ToString();
                    data = SqlHelper.Query(reveCommpany);
                    dataTb = data.Tables.Count > 0 ? data.Tables[0] : new DataTable();
                    if (dataTb.Rows.Count > 0)
                    {
                        rowData.PaymentDate = dataTb.Rows[0]["FPAYMENTDATE"].ToString();
                    }
                    // Remarks is replaced by the text assembled from the row's custom items. Any
                    // remark loaded earlier is discarded.
                    var jgtCustomItems = WayBillDALHelper.assembleCustRemarkToWayBillProfit(rowData);
                    rowData.Remarks = jgtCustomItems;
                    
                    //时间格式化
                    if (!string.IsNullOrWhiteSpace(rowData.StartDate))
                        rowData.StartDate = rowData.StartDate.ToDate().ToString("yyyy-MM-dd HH:mm:ss");
                    if (!string.IsNullOrWhiteSpace(rowData.EstimatedArrivalDate))
                        rowData.EstimatedArrivalDate = rowData.EstimatedArrivalDate.ToDate().ToString("yyyy-MM-dd HH:mm:ss");
                    // CorporateName is assigned here for the header, while the customer Address,
                    // Tel and Consignees were copied above.
                    if (CustomerList != null && CustomerList.Count > 0)
                    {
                        rowData.CompanyName = CustomerList[0].CorporateName;
                    }
                    //银行信息
                    BankAccountModel bankAccountModel = new BankAccountModel
                    {
                        Ids = string.Join(",", bankAccountIds)
                    };
                    // The bank accounts come from the same comma-joined id filter as in the other
                    // branches.
                    var bankAccountList = ReceiptDALHelper.QueryBankAccount(bankAccountModel, currentUser);


                    //CMH 取 仓库入库板块的 [进仓日期]
                    DataTable dtRo = SqlHelper.Query("select  a.FSTORAGEDATE,(select  de.FSTORAGEDATE from T_SAL_DELIVERYEXPRESS de left join T_SAL_WAYBILL_E we on we.FEXPRESSID=de.FID where we.FWAYBILLID=a.FID order by de.FSTORAGEDATE desc nulls last limit 1) Ex_STORAGEDATE from T_SAL_WAYBILL  a where FID=" + rowData.Id.ToString()).Tables[0];

                    // The storage date prefers the latest storage date of the linked express
                    // records, with nulls sorted last. It falls back to the waybill's own storage
                    // date when that value is blank.
                    if (dtRo.Rows.Count > 0)
                    {
                        DataRow drRow = dtRo.Rows[0];
                        // A DataRow column never returns null, even for DBNull, so the whitespace
                        // test on its text is the check that decides the fallback.
                        if (drRow["Ex_STORAGEDATE"] != null && !string.IsNullOrWhiteSpace(drRow["Ex_STORAGEDATE"].ToString()))
                        {
                            rowData.StorageDate = drRow["Ex_STORAGEDATE"].ToString();
                        }
                        else
                        {
                            rowData.StorageDate = drRow["FSTORAGEDATE"].ToString();
                        }
                    }

                    // Remarks are read for every requested statement, but only the first row's
                    // value is used. The result becomes the BillRemarks of the first exported row.
                    var getRemark = " select FREMARKS  from T_AR_STATEMENT where FID in (" + string.Join(",", v_Bill.WaybillIds.Select(id => StringHelper.ToLong(id))) + ");";
                    DataSet data1 = SqlHelper.Query(getRemark);
                    var str = new System.Text.StringBuilder();
                    // Without a table, a row or non-blank text, the builder stays empty and
                    // BillRemarks becomes an empty string.
                    if (data1.Tables.Count > 0 && data1.Tables[0].Rows.Count > 0)
                    {
                        if (!string.IsNullOrWhiteSpace(StringHelper.ToStr(data1.Tables[0].Rows[0][0])))
                        {
                            str.Append(StringHelper.ToStr(data1.Tables[0].Rows[0][0]));
                        }

                    }
              

                    //导出
                    //获取费用明细
                    var receivableList = WayBillDALHelper.QueryReceivableByIdsForExport(receivableIds);
                    //获取对账单备注
                    queryData[0].BillRemarks = str.ToStr();
                    // The template follows the same company rules as the full-container path but
                    // uses the loose-cargo files. Other companies again leave it empty.
                    var FileTemplate = "";
                    if (currentUser.LoginCompany == "志通" || currentUser.LoginCompany == "松树" || currentUser.LoginCompany == "WQ" || currentUser.LoginCompany == "扬城"
                        || currentUser.LoginCompany == "诚邦" || currentUser.LoginCompany == "菲立扬" || currentUser.LoginCompany == "顺意达" || currentUser.LoginCompany == "六象"
                        || currentUser.LoginCompany == "正奇" || currentUser.LoginCompany == "泛亚")
                    {
                        // The ten-company list here picks the shared loose-cargo template constant
                        // instead of the full-container one.
                        FileTemplate = ExportFilePath.dAccountStatementTemplate;
                    }
                    else if (currentUser.LoginCompany == "银合" || currentUser.LoginCompany == "飞鸟")
                    {
                        FileTemplate = @"Template\dAccountStatementTemplate_YH.xlsx";
                    }
                    else if (currentUser.LoginCompany == "骐盛")
                    {
                        FileTemplate = @"Template\dAccountStatementTemplate_QS.xlsx";
                    }
                    else if (currentUser.LoginCompany == "旭晨")
                    {
                        FileTemplate = @"Template\dAccountStatementTemplate_XC.xlsx";
                    }
                    // Source is the template file. The written output is ExportPath\FileName.
                    var Source = $"{uploadFileUrl}\\{FileTemplate}";
                    var flag1 = false;
                   
                    // Unlike the full-container paths, this routine receives every collected
                    // waybill row, and the header fields sit on the first row.
                    flag1 = ExcelHeper.ExportAccountStatementDetails_V2(currentUser, Source, $"{ExportPath}\\{FileName}", queryData, CustomerList[0], bankAccountList, receivableList);
                    // These are the ids of the rows that actually went into the file, not every
                    // collected waybill id.
                    var ids = queryData.Select(r => r.Id.ToLong()).ToList();
                    if (flag1)
                    {
                        // ExportAccountStatementState is called with the exported waybill ids only
                        // after the Excel file is written. It runs before any PDF conversion, so a
                        // conversion failure occurs after that call.
                        if (ids.Count > 0)
                            WayBillDALHelper.ExportAccountStatementState(ids);
                        m_Response.code = HttpResponseCode.Success;
                        if (v_Bill.CalculateValue == "ExportBillSG_PDF")
                        {
                            //将Excel改为PDF
                            var filePath = ExcelHeper.TranferExcelToPDF($"{ExportPath}\\{FileName}");
                            // The path returned by the conversion is reduced to its file name, as
                            // in the other PDF steps.
                            FileName = filePath.Substring(filePath.LastIndexOf("\\") + 1);
                        }
                        m_Response.msg = FileName;
                    }

                    #endregion

                    // The loose-cargo branch always returns here, with Success only when the
                    // export flag was true.
                    return Json(m_Response);
                }
                // Any CalculateValue outside the known strings reaches this throw, which the catch
                // block reports as an export-type error.
                throw new Exception("导出类型错误");
            }
            catch (Exception e)
            {
                // The exception message is returned to the client with a full-width exclamation
                // mark appended. The code stays Fail.
                m_Response.msg = $"{e.Message}！";
                // Every exception is logged through the logger and then recorded by
                // CommonController.WriteErroLog under the ModifyExpress log type.
                logger.Error("ExportAccountStatementDetails Error ", e);
                CommonController.WriteErroLog(currentUser, ErrorLogType.ModifyExpress, "", false, e.GetExceptionMessage());
            }
            // Only the catch path reaches this return, because every branch inside the try block
            // returns or throws.
            return Json(m_Response);
        }

    }
}
