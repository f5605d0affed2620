/*
 * Manages mark-area link records through MarkAreaDALHelper: single and batch add, modify and
 * delete, plus a paged query. Every action requires a token accepted by ValidSession; the query
 * alone also accepts ExternalValidSession. Replies start as Fail and switch to Success only when
 * the DAL reports success, and exceptions become the reply's message. The session serves only as a
 * gate, and nothing from it is passed to the DAL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using log4net;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// 唛头库区关联
    /// </summary>
    public class MarkAreaController : ApiController
    {
        /// <summary>
        /// Only QueryMarkArea writes to this logger; the write actions report failures solely in
        /// the response.
        /// </summary>
        readonly ILog logger = LogManager.GetLogger("logger");

        /// <summary>
        /// 新增唛头库区关联
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddMarkArea(MarkAreaModel MarkAreaModel)
        {
            // Defaulting to Fail covers both the invalid-token return and any caught exception.
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;

            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(MarkAreaModel.Token, out session))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                // The model goes to the DAL as received; no creator or user id is added from the
                // session.
                bool success = MarkAreaDALHelper.AddMarkArea(MarkAreaModel);
                if (success)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "添加成功！";
                }
                else
                {
                    // A false DAL result gives a generic failure text without a reason.
                    result.msg = "添加失败！";
                }
            }
            catch (Exception e)
            {
                result.msg = string.Format("添加失败：{0}！", e.Message);
            }

            return Json(result);
        }

        /// <summary>
        /// 修改唛头库区关联
        /// </summary>
        [HttpPost]
        public IHttpActionResult ModifyMarkArea(MarkAreaModel MarkAreaModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;

            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(MarkAreaModel.Token, out session))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                // There is no else branch, so a false return gives Fail with no message.
                bool success = MarkAreaDALHelper.ModifyMarkArea(MarkAreaModel);
                if (success)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "修改成功！";
                }
            }
            catch (Exception e)
            {
                result.msg = string.Format("修改失败：{0}！", e.Message);
            }

            return Json(result);
        }

        /// <summary>
        /// 删除唛头库区关联
        /// </summary>
        [HttpPost]
        public IHttpActionResult DeleteMarkArea(MarkAreaModel MarkAreaModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;

            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(MarkAreaModel.Token, out session))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                // A missing or non-positive Id is thrown so the catch reports it; Id = -1 yields
                // "删除失败：需要指定删除记录的ID！！".
                if (MarkAreaModel.Id == null || MarkAreaModel.Id <= 0)
                {
                    throw new Exception("需要指定删除记录的ID！");
                }

                bool success = MarkAreaDALHelper.DeleteMarkArea(MarkAreaModel);
                if (success)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "删除成功！";
                }
            }
            catch (Exception e)
            {
                result.msg = string.Format("删除失败：{0}！", e.Message);
            }

            return Json(result);
        }

        /// <summary>
        /// 查询唛头库区关联
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryMarkArea(MarkAreaModel MarkAreaModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;

            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(MarkAreaModel.Token, out session))
                {
                    // The ExternalValidSession fallback lets tokens accepted by either check read
                    // the data, while the write actions accept only ValidSession.
                    if (!CommonFunctionHelper.ExternalValidSession(MarkAreaModel.Token, out session))
                    {
                        result.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(result);
                    }
                }

                List<MarkAreaModel> MarkAreaList = MarkAreaDALHelper.QueryMarkArea(MarkAreaModel);
                // Paging runs in memory with 1-based pages. Over 25 rows, page 3 with limit 10
                // gives count 25 and rows 21–25. Page 4 gives an empty list with count still 25.
                if (MarkAreaModel.page > 0 && MarkAreaModel.limit > 0)
                {
                    result.count = MarkAreaList.Count;
                    MarkAreaList = MarkAreaList.Skip((MarkAreaModel.page - 1) * MarkAreaModel.limit).Take(MarkAreaModel.limit).ToList();
                }
                result.code = HttpResponseCode.Success;
                result.data = MarkAreaList;
            }
            catch (Exception e)
            {
                result.msg = string.Format("查询唛头库区关联失败：{0}！", e.Message);
                logger.Error(result.msg);
            }

            return Json(result);
        }

        /// <summary>
        /// 批量添加唛头库区关联
        /// </summary>
        [HttpPost]
        public IHttpActionResult BatchAddMarkArea(MarkAreaModel MarkAreaModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;

            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(MarkAreaModel.Token, out session))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                // A single MarkAreaModel drives the batch insert; it is passed through unchanged,
                // and any expansion into several rows happens inside
                // MarkAreaDALHelper.BatchAddMarkArea.
                bool success = MarkAreaDALHelper.BatchAddMarkArea(MarkAreaModel);
                if (success)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "批量添加成功！";
                }
                else
                {
                    result.msg = "批量添加失败！";
                }
            }
            catch (Exception e)
            {
                result.msg = string.Format("批量添加失败：{0}！", e.Message);
            }

            return Json(result);
        }

        /// <summary>
        /// 批量修改唛头库区关联
        /// </summary>
        [HttpPost]
        public IHttpActionResult BatchModifyMarkArea(MarkAreaQueryCondition markAreaQueryCondition)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;

            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(markAreaQueryCondition.Token, out session))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                // Unlike the batch delete, no Ids check is made before modifying; the condition
                // object is passed through as it is.
                bool success = MarkAreaDALHelper.BatchModifyMarkArea(markAreaQueryCondition);
                if (success)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "批量修改成功！";
                }
                else
                {
                    result.msg = "批量修改失败！";
                }
            }
            catch (Exception e)
            {
                result.msg = string.Format("批量修改失败：{0}！", e.Message);
            }

            return Json(result);
        }

        /// <summary>
        /// 批量删除唛头库区关联
        /// </summary>
        [HttpPost]
        public IHttpActionResult BatchDeleteMarkArea(MarkAreaQueryCondition markAreaQueryCondition)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;

            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(markAreaQueryCondition.Token, out session))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                // A null or empty Ids list is rejected before the DAL is called, so the batch
                // delete is only invoked with at least one id.
                if (markAreaQueryCondition.Ids == null || markAreaQueryCondition.Ids.Count <= 0)
                {
                    throw new Exception("需要指定删除记录的ID！");
                }

                bool success = MarkAreaDALHelper.BatchDeleteMarkArea(markAreaQueryCondition);
                // There is no else branch, so a false DAL result gives Fail with no message.
                if (success)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "批量删除成功！";
                }
            }
            catch (Exception e)
            {
                result.msg = string.Format("批量删除失败：{0}！", e.Message);
            }

            return Json(result);
        }
    }
}
