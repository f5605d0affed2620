/*
 * Serves POST endpoints for container shipping paperwork: bills of lading, packing and cabinet
 * lists, shipping lists, customs declaration lists, handover and unloading lists, and commercial
 * invoices. It also cancels a completed loading, imports actual declaration, clearance and
 * delivery fees, and toggles customs declaration pass status. Most actions follow one path: start
 * a response marked Fail, validate the request token into a UserSession, derive the company from
 * the lowercased request URI, and call a ContainerDALHelper method chosen by that company name.
 * The response becomes Success only when the helper returns a non-blank string or true. Exceptions
 * become the response message, and most actions also write them to the error log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// 装柜出货
    /// </summary>
    public partial class ContainerController : ApiController
    {
        /// <summary>
        /// 打印提单
        /// </summary>
        /// <param name="insideNOCollectionModel"></param>
        /// <returns></returns>
        [System.Web.Http.HttpPost]
        public IHttpActionResult BillOfLading(InsideNOCollectionModel insideNOCollectionModel)
        {
            // The response starts as Fail, so any path that skips the success branch returns Fail
            // without assigning the code again: a rejected token, a blank result or an exception.
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;

            // The session object is created outside the try so the catch block can still pass it
            // to the error log when something throws before validation finishes; validation fills
            // it by ref.
            UserSession readUserInfo = new UserSession();
            try
            {
                // The internal session check runs first. Because && short-circuits,
                // ExternalValidSession is tried only when the internal check fails, so a token of
                // either kind is accepted. Both calls may write into readUserInfo.
                if (!CommonFunctionHelper.ValidSession(insideNOCollectionModel.Token, ref readUserInfo) && !CommonFunctionHelper.ExternalValidSession(insideNOCollectionModel.Token, ref readUserInfo))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // The company comes from the whole request URI, lowercased, so the address the
                // caller used decides which company-specific document is built. It is set before
                // the DAL call because the helper receives readUserInfo with this value on it.
                readUserInfo.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

               string  strResult = "";
                    // Only two company values have a bill of lading helper. For any other company
                    // strResult stays empty, so the response stays Fail with no message.
                    if (readUserInfo.LoginCompany == "骐盛")
                    {
                        strResult = ContainerDALHelper.BillOfLading(readUserInfo, insideNOCollectionModel);
                    }
                    else if (readUserInfo.LoginCompany == "嘉迦")
                    {
                        strResult = ContainerDALHelper.ExportBillOfLading(readUserInfo, insideNOCollectionModel);
                    }
                
                // A blank or whitespace-only result counts as nothing produced. On success the
                // returned string itself is sent back as msg, so the client reads the document
                // result from msg.
                if (!string.IsNullOrWhiteSpace(strResult))
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = strResult;
                }
            }
            catch (Exception ex)
            {
                // The exception text goes back to the client with a full-width exclamation mark
                // appended, and the full exception detail is logged against whatever session was
                // read.
                httpResponseModel.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(readUserInfo, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponseModel);
        }

        /// <summary>
        /// 打印装箱单
        /// </summary>
        /// <returns></returns>
        [System.Web.Http.HttpPost]
        public IHttpActionResult PrintCountingCabinetList(InsideNOCollectionModel insideNOCollectionModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;

            UserSession readUserInfo = new UserSession();
            try
            {
                // This action accepts internal or external session tokens, the same way the bill
                // of lading action does.
                if (!CommonFunctionHelper.ValidSession(insideNOCollectionModel.Token, ref readUserInfo) && !CommonFunctionHelper.ExternalValidSession(insideNOCollectionModel.Token, ref readUserInfo))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                readUserInfo.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                string strResult = "";
                // The branches are tested top to bottom and the first match wins. The final else
                // means every company gets some cabinet list, unlike the bill of lading action.
                if (readUserInfo.LoginCompany == "Exteam")
                {
                    strResult = ContainerDALHelper.PrintCountingCabinetList_WD(readUserInfo, insideNOCollectionModel);
                }
                else if (readUserInfo.LoginCompany == "威达")
                {
                    strResult = ContainerDALHelper.PrintCountingCabinetList_WDNEW(readUserInfo, insideNOCollectionModel);
                }
                else if (readUserInfo.LoginCompany == "骐盛" && insideNOCollectionModel.type == "集运PC客户端")
                {
                    strResult = ContainerDALHelper.PrintWaybillVolumeList_QS(readUserInfo, insideNOCollectionModel);
                }
                else if (readUserInfo.LoginCompany == "德羽")
                {
                    strResult = ContainerDALHelper.PrintCabinetList_DY(readUserInfo, insideNOCollectionModel);
                }
                else if (readUserInfo.LoginCompany == "捷腾")
                {
                    strResult = ContainerDALHelper.PrintCountingCabinetList_HeSheng(readUserInfo, insideNOCollectionModel);
                }
                else if (readUserInfo.LoginCompany == "志通" || readUserInfo.LoginCompany == "松树" || readUserInfo.LoginCompany == "WQ" || readUserInfo.LoginCompany == "六象" || readUserInfo.LoginCompany == "泛亚")
                {
                    strResult = ContainerDALHelper.PrintCountingCabinetList_ZT(readUserInfo, insideNOCollectionModel);
                }
                else if (readUserInfo.LoginCompany == "东马" || readUserInfo.LoginCompany == "菲律宾测试")
                {
                    strResult = ContainerDALHelper.PrintCountingCabinetList_DM(readUserInfo, insideNOCollectionModel);
                }
                else 
                {
                    // This is the fallback for any company not matched above, including an empty
                    // or unrecognised company name.
                    strResult = ContainerDALHelper.PrintCountingCabinetList(readUserInfo, insideNOCollectionModel);
                }
                if (!string.IsNullOrWhiteSpace(strResult))
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = strResult;
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(readUserInfo, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponseModel);
        }

        /// <summary>
        /// 打印装箱单
        /// </summary>
        /// <returns></returns>
        [System.Web.Http.HttpPost]
        public IHttpActionResult PrintCountingShippingList(ExportShippingModel exportShippingModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;

            UserSession readUserInfo = new UserSession();
            try
            {
                // This action takes an ExportShippingModel instead of the inside-number
                // collection, but its Token is validated the same way, with the external fallback.
                if (!CommonFunctionHelper.ValidSession(exportShippingModel.Token, ref readUserInfo) && !CommonFunctionHelper.ExternalValidSession(exportShippingModel.Token, ref readUserInfo))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                readUserInfo.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                string strResult = "";
                // Only one company has a shipping list helper. For every other company strResult
                // stays empty and the response stays Fail with no message.
                if (readUserInfo.LoginCompany == "东马")
                {
                    strResult = ContainerDALHelper.PrintCountingShippingList_DM(readUserInfo, exportShippingModel);
                }

                if (!string.IsNullOrWhiteSpace(strResult))
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = strResult;
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(readUserInfo, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponseModel);
        }


        /// <summary>
        /// 打印报关清单
        /// </summary>
        /// <returns></returns>
        [System.Web.Http.HttpPost]
        public IHttpActionResult PrintCustomsDeclarationList(InsideNOCollectionModel insideNOCollectionModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;

            UserSession readUserInfo = new UserSession();
            try
            {
                // Only internal sessions are accepted here. An externally issued token fails this
                // check, because no external fallback follows it.
                if (!CommonFunctionHelper.ValidSession(insideNOCollectionModel.Token, ref readUserInfo))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }

                readUserInfo.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                    string strResult = "";
                    // Four companies have their own declaration list helper, and any other company
                    // goes to the generic PrintCustomsDeclarationList in the final else.
                    if (readUserInfo.LoginCompany == "浚臣")
                    {
                        strResult = ContainerDALHelper.PrintCustomsDeclarationList_JC(readUserInfo, insideNOCollectionModel);
                    }
                    else if (readUserInfo.LoginCompany == "大管家")
                    {
                        strResult = ContainerDALHelper.PrintCustomsDeclarationList_DGJ(readUserInfo, insideNOCollectionModel);
                    }
                    else if (readUserInfo.LoginCompany == "大马物流")
                    {
                        strResult = ContainerDALHelper.PrintCustomsDeclarationList_DM(readUserInfo, insideNOCollectionModel);
                    }
                    else if (readUserInfo.LoginCompany == "嘉迦")
                    {
                        strResult = ContainerDALHelper.PrintCustomsDeclarationList_JAJA(readUserInfo, insideNOCollectionModel);
                    }
                    else
                    {
                        strResult = ContainerDALHelper.PrintCustomsDeclarationList(readUserInfo, insideNOCollectionModel);
                    }

                    if (!string.IsNullOrWhiteSpace(strResult))
                    {
                        httpResponseModel.code = HttpResponseCode.Success;
                        httpResponseModel.msg = strResult;
                    }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(readUserInfo, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponseModel);
        }

        /// <summary>
        /// 打印装箱单
        /// </summary>
        /// <returns></returns>
        [System.Web.Http.HttpPost]
        public IHttpActionResult PrintPackingList(InsideNOCollectionModel insideNOCollectionModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;

            UserSession readUserInfo = new UserSession();
            try
            {
                // Packing lists accept internal or external tokens, like the bill of lading and
                // cabinet list actions.
                if (!CommonFunctionHelper.ValidSession(insideNOCollectionModel.Token, ref readUserInfo) && !CommonFunctionHelper.ExternalValidSession(insideNOCollectionModel.Token, ref readUserInfo))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                readUserInfo.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                    // strResult is declared without a value. Every branch of the chain below
                    // assigns it, including the final else, and the compiler requires that before
                    // the blank check reads it.
                    string strResult;
                    if (readUserInfo.LoginCompany == "大管家")
                    {
                        strResult = ContainerDALHelper.PrintPackingList_DGJ(readUserInfo, insideNOCollectionModel);
                    }
                    else if (readUserInfo.LoginCompany == "嘉迦")
                    {
                        strResult = ContainerDALHelper.PrintPackingList_JAJA(readUserInfo, insideNOCollectionModel);
                    }
                    else if (readUserInfo.LoginCompany == "Exteam")
                    {
                        // For this company the packing list is built by a cabinet-list helper
                        // variant, not by a PrintPackingList helper.
                        strResult = ContainerDALHelper.PrintCountingCabinetList_Exteam(readUserInfo, insideNOCollectionModel);
                    }
                    else if (readUserInfo.LoginCompany == "六象")
                    {
                        strResult = ContainerDALHelper.PrintPackingList_LX(readUserInfo, insideNOCollectionModel);
                    }
                    else if (readUserInfo.LoginCompany == "东马")
                    {
                        strResult = ContainerDALHelper.PrintPackingList_Dongma(readUserInfo, insideNOCollectionModel);
                    }
                    else
                    {
                        // This is the fallback for every company not listed above.
                        strResult = ContainerDALHelper.PrintPackingList(readUserInfo, insideNOCollectionModel);
                    }

                    if (!string.IsNullOrWhiteSpace(strResult))
                    {
                        httpResponseModel.code = HttpResponseCode.Success;
                        httpResponseModel.msg = strResult;
                    }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(readUserInfo, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponseModel);
        }

        /// <summary>
        /// 打印交接单
        /// </summary>
        /// <returns></returns>
        [System.Web.Http.HttpPost]
        public IHttpActionResult PrintJinbianHandoverList(InsideNOCollectionModel insideNOCollectionModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;

            UserSession readUserInfo = new UserSession();
            try
            {
                // Only internal sessions are accepted for handover lists.
                if (!CommonFunctionHelper.ValidSession(insideNOCollectionModel.Token, ref readUserInfo))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                readUserInfo.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                    // There is no company branching here: one helper serves every company.
                    // LoginCompany is still set first and travels inside readUserInfo.
                    string strResult = ContainerDALHelper.PrintJinbianHandoverList(readUserInfo, insideNOCollectionModel);

                    if (!string.IsNullOrWhiteSpace(strResult))
                    {
                        httpResponseModel.code = HttpResponseCode.Success;
                        httpResponseModel.msg = strResult;
                    }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(readUserInfo, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponseModel);
        }

        /// <summary>
        /// 打印交接单
        /// </summary>
        /// <returns></returns>
        [System.Web.Http.HttpPost]
        public IHttpActionResult PrintHandoverList(InsideNOCollectionModel insideNOCollectionModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;

            UserSession readUserInfo = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(insideNOCollectionModel.Token, ref readUserInfo))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                readUserInfo.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // Like the action above, this is a single helper call with no company branching. A
                // blank result leaves the response as Fail.
                string strResult = ContainerDALHelper.PrintHandoverList(readUserInfo, insideNOCollectionModel);

                if (!string.IsNullOrWhiteSpace(strResult))
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = strResult;
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(readUserInfo, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponseModel);
        }

        /// <summary>
        /// 打印卸柜清单
        /// </summary>
        /// <returns></returns>
        [System.Web.Http.HttpPost]
        public IHttpActionResult PrintUnloadingList_LuTeSt(BatchWaybillModel model)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;

            UserSession readUserInfo = new UserSession();
            try
            {
                // Only internal sessions are accepted. The token is read from a BatchWaybillModel,
                // not from an inside-number collection.
                if (!CommonFunctionHelper.ValidSession(model.Token, ref readUserInfo))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                readUserInfo.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                // The whole waybill batch model is handed to the helper unchanged, whatever the
                // company.
                string strResult = ContainerDALHelper.PrintUnloadingList_LuTeSt(readUserInfo, model);

                if (!string.IsNullOrWhiteSpace(strResult))
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = strResult;
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(readUserInfo, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponseModel);
        }

        /// <summary>
        /// 打印卸柜清单
        /// </summary>
        /// <returns></returns>
        [System.Web.Http.HttpPost]
        public IHttpActionResult PrintUnloadingList(InsideNOCollectionModel insideNOCollectionModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;

            UserSession readUserInfo = new UserSession();
            try
            {
                // Only internal sessions are accepted for unloading lists.
                if (!CommonFunctionHelper.ValidSession(insideNOCollectionModel.Token, ref readUserInfo))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                readUserInfo.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                    string strResult = "";
                    // These are the same five company values that select the ZT cabinet list
                    // helper in PrintCountingCabinetList; any other company uses the generic
                    // unloading list.
                    if (readUserInfo.LoginCompany == "志通" || readUserInfo.LoginCompany == "松树" || readUserInfo.LoginCompany == "WQ" || readUserInfo.LoginCompany == "六象" || readUserInfo.LoginCompany == "泛亚")
                    {
                        strResult = ContainerDALHelper.PrintUnloadingList_ZT(readUserInfo, insideNOCollectionModel);
                    }
                    else
                    {
                        strResult = ContainerDALHelper.PrintUnloadingList(readUserInfo, insideNOCollectionModel);
                    }

                    if (!string.IsNullOrWhiteSpace(strResult))
                    {
                        httpResponseModel.code = HttpResponseCode.Success;
                        httpResponseModel.msg = strResult;
                    }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(readUserInfo, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponseModel);
        }

        /// <summary>
        /// 打印工商发票
        /// </summary>
        /// <returns></returns>
        [System.Web.Http.HttpPost]
        public IHttpActionResult PrintCommercialInvoiceList(ContainerModel containerModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;

            UserSession readUserInfo = new UserSession();
            try
            {
                // Only internal sessions are accepted for commercial invoices.
                if (!CommonFunctionHelper.ValidSession(containerModel.Token, ref readUserInfo))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                readUserInfo.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                    string strResult = "";
                    // Eight company values share the XC helper. That helper takes an inside-number
                    // collection, not the ContainerModel, so the request has to be converted
                    // first.
                    if (readUserInfo.LoginCompany == "旭晨" || readUserInfo.LoginCompany == "三达" || readUserInfo.LoginCompany == "铭盛" || readUserInfo.LoginCompany == "银合" || readUserInfo.LoginCompany == "利明" || readUserInfo.LoginCompany == "利昇" || readUserInfo.LoginCompany == "飞鸟" || readUserInfo.LoginCompany=="铭速")
                    {
                        // The container's single InsideNO is wrapped in a one-item list, and only
                        // InsideNOCollection is filled on the new model. Example: an InsideNO of
                        // "A1" becomes a collection holding just "A1".
                        InsideNOCollectionModel insideNoModel = new InsideNOCollectionModel();
                        insideNoModel.InsideNOCollection = new List<string>();
                        insideNoModel.InsideNOCollection.Add(containerModel.InsideNO);
                        strResult = ContainerDALHelper.PrintCommercialInvoiceList_XC(readUserInfo, insideNoModel);
                    }
                    else if (readUserInfo.LoginCompany == "东马" || readUserInfo.LoginCompany == "菲律宾测试")
                    {
                        // Two company values pass the ContainerModel straight to the DM invoice
                        // export.
                        strResult = ContainerDALHelper.ExportCommercialInvoice_DM(readUserInfo, containerModel);
                    }
                    else
                    {
                        strResult = ContainerDALHelper.PrintCommercialInvoiceList(readUserInfo, containerModel);
                    }

                    if (!string.IsNullOrWhiteSpace(strResult))
                    {
                        httpResponseModel.code = HttpResponseCode.Success;
                        httpResponseModel.msg = strResult;
                    }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(readUserInfo, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponseModel);
        }

        /// <summary>
        /// 装柜完成撤销装柜
        /// </summary>
        /// <returns></returns>
        [System.Web.Http.HttpPost]
        public IHttpActionResult CancelLoading(BatchSearchById batchSearchById)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;

            UserSession readUserInfo = new UserSession();
            try
            {
                // Only internal sessions can cancel a completed loading.
                if (!CommonFunctionHelper.ValidSession(batchSearchById.Token, ref readUserInfo))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }

                // Validation runs a second time, and its true branch applies the sales-post
                // restriction before any cancellation happens.
                if (CommonFunctionHelper.ValidSession(batchSearchById.Token,ref readUserInfo))
                {
                    // The staff record is looked up by the session's UserId, with null passed as
                    // the second argument to the query.
                    StaffModel search = new StaffModel();
                    search.Id = readUserInfo.UserId;
                    var listStaff = UserDALHelper.QueryStaffInfo(search, null);
                    bool readStaff = false;
                    // A null or empty staff result leaves readStaff false, so the cancellation is
                    // allowed to go ahead.
                    if (listStaff != null && listStaff.Count>0)
                    {
                        // Only the first staff record's posts are checked, and the loop stops at
                        // the first post whose name contains the sales term. Example: posts named
                        // "Warehouse" and "Sales lead", with the term in the second, set readStaff
                        // true on the second pass.
                        for (int i = 0; i < listStaff[0].Post.Count; i++)
                        {
                            if (listStaff[0].Post[i].PostName.Contains("销售"))
                            {
                                readStaff = true; break;
                            }
                        }
                    }

                    if (readStaff)
                    {
                        // Throwing here routes into the catch, so the client gets this refusal
                        // under the cancel prefix and the refusal is written to the error log.
                        throw new Exception("销售员不可以取消完成装柜！");
                    }
                }

                readUserInfo.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                // LoginType is overwritten with the request's FormNO, which passes the form number
                // to the DAL helper through the session object.
                readUserInfo.LoginType = batchSearchById.FormNO;
                // The helper receives the session, the batch Id and the raw token. A true result
                // means success; false or an exception leaves the response as Fail.
                bool result = ContainerDALHelper.CancelLoading(readUserInfo, batchSearchById.Id,batchSearchById.Token);
                if (result)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "取消完成装柜成功！";
                }
                else
                {
                    // A false return gives a fixed failure message, and nothing is logged on this
                    // path.
                    httpResponseModel.msg = "取消完成装柜失败！";
                }
            }
            catch (Exception ex)
            {
                // The message is prefixed with the operation name, and the error is logged under
                // the container-modification log type.
                httpResponseModel.msg = string.Format("取消完成装柜：{0}！", ex.Message);
                CommonController.WriteErroLog(readUserInfo, ErrorLogType.ModifyContainer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }

        /// <summary>
        /// 导入报关实付费用
        /// </summary>
        /// <returns></returns>
        [System.Web.Http.HttpPost]
        public IHttpActionResult ImportActualDeclarAmount(ImportFilePath importFilePath)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;

            UserSession readUserInfo = new UserSession();
            try
            {
                // Only internal sessions can import fee files.
                if (!CommonFunctionHelper.ValidSession(importFilePath.Token, ref readUserInfo))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // The helper receives only the file model. No company is derived here, and the
                // session is not passed to it.
                bool result = ContainerDALHelper.ImportActualDeclarAmount(importFilePath);
                if (result)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "导入报关实付费用成功！";
                }
            }
            catch (Exception ex)
            {
                // Failures here are reported in the message only, with no error log call. A false
                // result from the helper leaves the response as Fail with no message.
                httpResponseModel.msg = string.Format("导入报关实付费用失败：{0}！", ex.Message);
            }

            return Json(httpResponseModel);
        }

        /// <summary>
        /// 导入清关实付费用
        /// </summary>
        /// <returns></returns>
        [System.Web.Http.HttpPost]
        public IHttpActionResult ImportActualClearanceAmount(ImportFilePath importFilePath)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;

            UserSession readUserInfo = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(importFilePath.Token, ref readUserInfo))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // As with the declaration fee import, only the file model is passed and a false
                // result leaves msg unset.
                bool result = ContainerDALHelper.ImportActualClearanceAmount(importFilePath);
                if (result)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "导入清关实付费用成功！";
                }
            }
            catch (Exception ex)
            {
                // The exception text is returned with the clearance-import prefix, and nothing is
                // logged.
                httpResponseModel.msg = string.Format("导入清关实付费用失败：{0}！", ex.Message);
            }

            return Json(httpResponseModel);
        }


        /// <summary>
        /// 导入派送实付费用
        /// </summary>
        /// <returns></returns>
        [System.Web.Http.HttpPost]
        public IHttpActionResult ImportActualDeliveryAmount(ImportFilePath importFilePath)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;

            UserSession readUserInfo = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(importFilePath.Token, ref readUserInfo))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // The delivery fee import follows the same pattern: a file-model-only call, and
                // true is the only path to Success.
                bool result = ContainerDALHelper.ImportActualDeliveryAmount(importFilePath);
                if (result)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "导入派送实付费用成功！";
                }
            }
            catch (Exception ex)
            {
                // The exception text is returned with the delivery-import prefix, and nothing is
                // logged.
                httpResponseModel.msg = string.Format("导入派送实付费用失败：{0}！", ex.Message);
            }

            return Json(httpResponseModel);
        }

        /// <summary>
        /// 报关通过/反通过
        /// </summary>
        /// <returns></returns>
        [System.Web.Http.HttpPost]
        public IHttpActionResult CustomsDeclarationPassed(PassedModel passedModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;

            UserSession readUserInfo = new UserSession();
            try
            {
                // Only internal sessions can change the declaration pass status.
                if (!CommonFunctionHelper.ValidSession(passedModel.Token, ref readUserInfo))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }

                // PassedType is forced to a fixed value whatever the client sent, so this endpoint
                // always drives the shared PassedContainer helper in this one mode.
                passedModel.PassedType = "FISDECLARANT";

                // The session and the adjusted model go to the helper. Whether this passes or
                // un-passes the container is left to the helper and the model's other fields.
                bool result = ContainerDALHelper.PassedContainer(readUserInfo, passedModel);
                if (result)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "操作成功！";
                }
                else
                {
                    // A false result gives a fixed message asking the user to contact an
                    // administrator, and nothing is logged on this path.
                    httpResponseModel.msg = "报关通过/反通过失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                // Exceptions are returned with the pass/un-pass prefix and logged under the
                // container-modification type.
                httpResponseModel.msg = string.Format("报关通过/反通过失败：{0}！", ex.Message);
                CommonController.WriteErroLog(readUserInfo, ErrorLogType.ModifyContainer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }
    }
}
