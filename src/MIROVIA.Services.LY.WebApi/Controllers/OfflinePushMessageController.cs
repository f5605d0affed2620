/*
 * Receives offline push messages and lets authenticated callers modify or query the stored ones.
 * AddOfflinePushMessage maps the snake_case incoming payload onto OfflinePushMessageModel, turns
 * its Unix-seconds time into local time, and stores it under the company resolved from the request
 * URL, with no token check. Modify and query need either an internal or an external session. They
 * then hand the model straight to OfflinePushMessageDALHelper, without passing the user. Two
 * helpers at the end turn epoch offsets into local DateTime values.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.WebApi.Controllers;

namespace MIROVIA.Services.LY.WebApi
{
    public class OfflinePushMessageController : ApiController
    {
        [HttpPost]
        public IHttpActionResult AddOfflinePushMessage(ZM_OfflinePushMessageModel m_OfflinePushMessageModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            try
            {
                OfflinePushMessageModel offlinePushMessageModel = new Model.OfflinePushMessageModel();

                // A null payload still reaches the DAL as an empty model with only default field
                // values.
                if (m_OfflinePushMessageModel != null)
                {
                    offlinePushMessageModel.OpenId = m_OfflinePushMessageModel.openid;
                    offlinePushMessageModel.NickName = m_OfflinePushMessageModel.nick_name;
                    offlinePushMessageModel.UserName = m_OfflinePushMessageModel.user_name;
                    offlinePushMessageModel.Scene = m_OfflinePushMessageModel.scene;
                    offlinePushMessageModel.Content = m_OfflinePushMessageModel.content;
                    // CreateDate records the server time when the message arrives, while PushDate
                    // comes from the payload.
                    offlinePushMessageModel.CreateDate = System.DateTime.Now.ToString();
                    // The time field must parse as a 32-bit integer, or Convert.ToInt32 throws and
                    // the catch returns Fail. For example, 86400 becomes 1970-01-02 00:00 UTC,
                    // shown in server local time.
                    offlinePushMessageModel.PushDate = GetDateTimeFrom1970Ticks(Convert.ToInt32(m_OfflinePushMessageModel.time)).ToString();
                    offlinePushMessageModel.ChannelPath = m_OfflinePushMessageModel.channel_path;
                    offlinePushMessageModel.LongChannelPath = m_OfflinePushMessageModel.long_channel_path;
                }

                // This session carries only LoginCompany, taken from the lowercased request URI,
                // and the DAL receives it with the message.
                user.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                bool result = OfflinePushMessageDALHelper.AddOfflinePushMessage(offlinePushMessageModel, user);
                if (result)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "离线推送消息添加成功！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("离线推送消息添加失败：{0}！", ex.Message);
            }
            return Json(model);
        }

        [HttpPost]
        public IHttpActionResult ModifyOfflinePushMessage(OfflinePushMessageModel offlinePushMessageModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            try
            {
                //token效验
                if (!CommonFunctionHelper.ValidSession(offlinePushMessageModel.Token, out user) && !CommonFunctionHelper.ExternalValidSession(offlinePushMessageModel.Token, out user))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }

                // The user is not passed here, so the DAL works from the model alone.
                bool result = OfflinePushMessageDALHelper.ModifyOfflinePushMessage(offlinePushMessageModel);
                if(result)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "离线推送消息修改成功！";
                }
            }
            catch(Exception ex)
            {
                model.msg = string.Format("离线推送消息修改失败：{0}！", ex.Message);
            }
            return Json(model);
        }

        [HttpPost]
        public IHttpActionResult QueryOfflinePushMessage(OfflinePushMessageModel offlinePushMessageModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            try
            {
                //token效验
                if (!CommonFunctionHelper.ValidSession(offlinePushMessageModel.Token, out user) && !CommonFunctionHelper.ExternalValidSession(offlinePushMessageModel.Token, out user))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }

                var list = OfflinePushMessageDALHelper.QueryOfflinePushMessage(offlinePushMessageModel);
                model.data = list;
                model.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                model.msg = string.Format("离线推送消息查询失败：{0}！", ex.Message);
            }
            return Json(model);
        }

        /// <summary>
        /// Four zeros are appended so the number is read as 100-nanosecond ticks, which suits a
        /// millisecond timestamp. For example, "1500" gives 15,000,000 ticks, 1.5 seconds after the
        /// epoch. A non-numeric string makes long.Parse throw.
        /// </summary>
        private DateTime ConvertStringToDateTime(string timeStamp)
        {
            // TimeZone.ToLocalTime treats this unspecified-kind 1970-01-01 as UTC and shifts it
            // into server local time.
            DateTime dtStart = TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1)); //当地时区

            long lTime = long.Parse(timeStamp + "0000");
            TimeSpan toNow = new TimeSpan(lTime); //你也可以读取服务器ticks作为参数,例如:DateTime.Now.Ticks
            return dtStart.Add(toNow);
        }

        /// <summary>
        /// 将距1970年1月1日0时0分0秒的秒数转换为本地时间
        /// </summary>
        /// <param name="curSeconds"></param>
        /// <returns></returns>
        public static DateTime GetDateTimeFrom1970Ticks(long curSeconds)
        {
            // Seconds are added to the UTC epoch expressed in local time. For example, 3600 gives
            // 01:00 UTC on 1970-01-01 in the server's zone.
            return TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1)).AddSeconds(curSeconds);
        }
    }
}
