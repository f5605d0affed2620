/*
 * Serves dashboard (看板) data over Web API. Two POST actions let a logged-in user add or modify
 * records, and four actions read them back. Each action starts a HttpResponseModel at Fail and
 * switches it to Success only after the session check and the LiveDataDALHelper call both succeed,
 * so an early return or an exception yields Fail with a message. The POST actions check the
 * caller's token. The three GET actions instead accept a keyword equal to their own name and put
 * the shared Token_l into the model. The GET actions reshape rows for display as a percentage
 * table, per-channel colour blocks or bullet-chart entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class LiveDataController : ApiController
    {
        #region 设置看板数据

        /// <summary>
        /// 新增看板数据
        /// </summary>
        /// <param name="liveDataModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AddLiveData(LiveDataModel liveDataModel)
        {
            // Because the response starts at Fail, a false return from the DAL leaves it as Fail
            // with no message; only a true result flips it.
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            // Created up front so the catch block has a session to log; it keeps this empty object
            // if the failure happens before ValidSession assigns it.
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(liveDataModel.Token, out session))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                // The creator comes from the validated session, not from the request body, so any
                // CreaterId the client sends is overwritten.
                liveDataModel.CreaterId = session.UserId;
                bool result = LiveDataDALHelper.AddLiveData(liveDataModel);
                if (result)
                {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = "新增成功！";
                }
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("新增失败：{0}！", ex.Message);
                // A null liveDataModel also lands here, since reading Token throws; the log then
                // gets whatever session held at that point.
                CommonController.WriteErroLog(session, ErrorLogType.AddLiveData, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseModel);

        }

        /// <summary>
        /// 修改看板数据
        /// </summary>
        /// <param name="liveDataModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ModifyLiveData(LiveDataModel liveDataModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(liveDataModel.Token, out session))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                // As in AddLiveData, the modifier comes from the session. ModifyDate is stamped on
                // the server with DateTime.ToString(), whose format follows the server's current
                // culture.
                liveDataModel.ModifierId = session.UserId;
                liveDataModel.ModifyDate = DateTime.Now.ToString();
                bool result = LiveDataDALHelper.ModifyLiveData(liveDataModel);
                if (result)
                {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = "修改成功！";
                }
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("修改失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.ModifyLiveData, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseModel);
        }
        #endregion




        #region 对外接口
        
        /// <summary>
        /// Read once from the "LiveData:Token" setting when the class is first used and shared by
        /// every request. The three GET actions put it into model.Token so the session checks run
        /// against it instead of a user token.
        /// </summary>
        private static string Token_l = ConfigHelper.GetConfigValue("LiveData:Token");

        /// <summary>
        /// 查询看板数据
        /// </summary>
        /// <param name="liveDataModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryLiveData(LiveDataModel liveDataModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                // ExternalValidSession is tried first. Only when it fails does ValidSession run,
                // and its out value replaces session, so session reflects the last check that ran.
                if (!CommonFunctionHelper.ExternalValidSession(liveDataModel.Token, out session)&& !CommonFunctionHelper.ValidSession(liveDataModel.Token, out session))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                // LoginCompany is resolved from the lowercased request URL through CommonCache; in
                // this method session is otherwise used only by the error log.
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // The incoming model goes straight to the DAL, so its fields act as the query
                // filter; an empty list still returns Success.
                List<LiveDataModel> modelList = LiveDataDALHelper.QueryLiveData(liveDataModel);
                responseModel.code = HttpResponseCode.Success;
                responseModel.data = modelList;
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("查询看板数据异常：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryStock, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseModel);
        }
        /// <summary>
        /// 列表显示
        /// </summary>
        /// <param name="Token"></param>
        /// <returns></returns>
        [HttpGet]
        public IHttpActionResult QueryLiveDataTable(string Token)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                LiveDataModel model = new LiveDataModel();
                
                // Only the keyword equal to this action's name brings in the configured token. Any
                // other value reassigns the local parameter and leaves model.Token at its default,
                // which is what both session checks then receive.
                if (Token == "QueryLiveDataTable")
                {
                    model.Token = Token_l;
                }
                else
                {
                    Token = "";
                }
                if (!CommonFunctionHelper.ExternalValidSession(model.Token, out session) && !CommonFunctionHelper.ValidSession(model.Token, out session))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                List<LiveDataModel> modelList = LiveDataDALHelper.QueryLiveData(model);
                // Unlike QueryLiveData, a null or empty result is reported as Fail with a prompt
                // to add dashboard data.
                if (modelList == null || modelList.Count <= 0)
                {
                    responseModel.msg = "请添加看板数据";
                    return Json(responseModel);
                }

                foreach (LiveDataModel model1 in modelList)
                {
                    // A blank EarlyWarning is treated as zero so Convert.ToDecimal does not throw;
                    // non-numeric text would still throw and end in the catch.
                    if (string.IsNullOrWhiteSpace(model1.EarlyWarning))
                    {
                        model1.EarlyWarning = "0";
                    }
                    // Converts a stored fraction into a whole percent. For example, "0.753"
                    // becomes 75.3, rounds to 75 and yields "75%". Math.Round on a decimal rounds
                    // halves to even, so "0.745" gives "74%".
                    model1.EarlyWarning = Math.Round(Convert.ToDecimal(model1.EarlyWarning) * 100, 0) + "%";
                    // Drops the first five characters, so a "yyyy-MM-dd" value keeps "MM-dd". A
                    // shorter or null SailingDate throws, and the whole request fails in the
                    // catch.
                    model1.SailingDate = model1.SailingDate.Substring(5);
                }
                responseModel.code = HttpResponseCode.Success;
                responseModel.data = modelList;
            }
            catch (Exception ex)
            {
                // Unlike the POST actions, errors here go only into msg and are not written to the
                // error log.
                responseModel.msg = string.Format("查询数据失败：{0}！", ex.Message);
            }
            return Json(responseModel);
        }
        /// <summary>
        /// 饼状图使用
        /// </summary>
        /// <param name="Token"></param>
        /// <returns></returns>
        [HttpGet]
        public IHttpActionResult QueryLiveDataTotalbyChannel(string Token, string Type = "")
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            LiveDataModel model = new LiveDataModel();
            // Same keyword rule as QueryLiveDataTable, keyed on this action's name.
            if (Token == "QueryLiveDataTotalbyChannel")
            {
                model.Token = Token_l;
            }
            else
            {
                Token = "";
            }
            // These checks run before the try block, so an exception thrown by them is not turned
            // into a Fail response here.
            if (!CommonFunctionHelper.ExternalValidSession(model.Token, out session)&& !CommonFunctionHelper.ValidSession(model.Token, out session))
            {
                responseModel.msg = string.Format("身份识别错误，请重新登录！");
                return Json(responseModel);
            }
            try
            {
                // A null list from the DAL would throw at the foreach and be reported as a query
                // failure.
                List<LiveDataModel> modelList = LiveDataDALHelper.QueryLiveDataTotalbyChannel(model);
                //序列化Json用来显示
                List<LiveDatacolorblock> liveDatacolorblocks = new List<LiveDatacolorblock>();
                foreach (LiveDataModel model1 in modelList)
                {
                    // Each channel becomes one colour block on a fixed dark background. Type "到仓"
                    // shows UsedCapacity; any other value, including the default empty string,
                    // shows ResidualCapacity.
                    liveDatacolorblocks.Add(new LiveDatacolorblock()
                    {
                        backgroundColor = "#00132B",
                        prefixText = model1.ChannelName,
                        value = Type == "到仓" ? model1.UsedCapacity.ToString() : model1.ResidualCapacity.ToString(),
                        suffixText = ""
                    });
                }
                responseModel.code = HttpResponseCode.Success;
                responseModel.data = liveDatacolorblocks;
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("查询数据失败：{0}！", ex.Message);
            }
            return Json(responseModel);
        }

        /// <summary>
        /// 仓容预警
        /// </summary>
        /// <param name="Token"></param>
        /// <param name="DepartmenName"></param>
        [HttpGet]
        public IHttpActionResult QueryLiveDatabullet(string Token,string DepartmenName)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            LiveDataModel model = new LiveDataModel();
            // Same keyword rule, keyed on "QueryLiveDatabullet".
            if (Token == "QueryLiveDatabullet")
            {
                model.Token = Token_l;
            }
            else
            {
                Token = "";
            }
            if (!CommonFunctionHelper.ExternalValidSession(model.Token, out session) && !CommonFunctionHelper.ValidSession(model.Token, out session))
            {
                responseModel.msg = string.Format("身份识别错误，请重新登录！");
                return Json(responseModel);
            }
            try
            {
                List<LiveDataModel> modelList = LiveDataDALHelper.QueryLiveData(model);
                //序列化Json用来显示
                List<LiveDatabullet> liveDatabullets = new List<LiveDatabullet>();
                // Walks the rows from last to first, so the bullets come out in the reverse of the
                // DAL's order.
                for (int i = modelList.Count - 1; i >= 0; i--)
                {
                    LiveDataModel model1 = modelList[i];
                    if (string.IsNullOrWhiteSpace(model1.EarlyWarning))
                    {
                        model1.EarlyWarning = "0";
                    }
                    // Same percent conversion as the table view but without the "%" suffix, so
                    // "0.42" becomes "42". Every row is converted, whether or not it is kept
                    // below.
                    model1.EarlyWarning = Math.Round(Convert.ToDecimal(model1.EarlyWarning) * 100, 0).ToString();

                    // Substring test on the caller's DepartmenName: a row is kept when its
                    // department name appears anywhere in the parameter. So "A,B" keeps rows for
                    // "A" and for "B", and a row with an empty department name always matches. A
                    // null parameter or a null row value throws into the catch.
                    if (DepartmenName.Contains(model1.DepartmenName))
                    {
                        // Each bullet uses fixed bands at 40, 70 and 100 with a target of 100, so
                        // measures are read on a 0–100 percent scale.
                        liveDatabullets.Add(new LiveDatabullet()
                        {
                            measures = model1.EarlyWarning
                            ,
                            ranges = "40,70,100"
                            ,
                            title = model1.ChannelName
                            ,
                            target = "100"
                        });
                    }

                }
                
                responseModel.code = HttpResponseCode.Success;
                responseModel.data = liveDatabullets;
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("查询数据失败：{0}！", ex.Message);
            }
            return Json(responseModel);
        }



        #endregion
    }
}
