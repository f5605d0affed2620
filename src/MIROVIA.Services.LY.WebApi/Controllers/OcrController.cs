/*
 * Handles a parcel photo upload. It reads a URL-encoded JSON body, accepts the token if either the
 * internal or the external session check passes, and then, in one SQL batch, marks the delivery
 * express row for the submitted FID as 已入库 and inserts an image row linked to it. When the batch
 * reports affected rows, an operation log entry is written. Any exception is caught, turned into a
 * failure message and written to the error log, so the action always returns a JSON response.
 */
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using log4net;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class OcrController : ApiController
    {
        /// <summary>
        /// Shared log4net logger named "logger"; it records the submitted array before it is
        /// processed.
        /// </summary>
        private readonly ILog logger = LogManager.GetLogger("logger");

        [HttpPost]
        public IHttpActionResult UpdateExpress()
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession tokenModel = new UserSession();
            try
            {
                // The body is read synchronously through .Result and URL-decoded before JSON
                // parsing; URL decoding turns '+' into a space, which the next step has to undo
                // for the token.
                string input = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
                ToolClass.Conditions conditions = Transformation.ToObject<ToolClass.Conditions>(input);

                // Restores the token's plus signs: both literal '+' and the spaces that decoding
                // made from '+' become %2B. Example: "ab cd" becomes "ab%2Bcd".
                conditions.Token = conditions.Token.Replace("+", "%2B").Replace(" ", "%2B");

                // The request is refused only when both the internal and the external session
                // checks fail.
                if ((!CommonFunctionHelper.ValidSession(conditions.Token, ref tokenModel)) && (!CommonFunctionHelper.ExternalValidSession(conditions.Token, ref tokenModel)))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                logger.Info("Ocr/UpdateExpress," + Transformation.ToJson1(conditions.tjdsz提交的数组));
                // The submitted array is serialized again and loaded into a DataTable; only row 0
                // is used, and if the table has no rows, Rows[0] throws into the catch.
                DataTable dt = Transformation.ToTable(Transformation.ToJson1(conditions.tjdsz提交的数组));
                //响应内容
                string resultJson = "";
                string sql = "";
                long fid = Convert.ToInt64(dt.Rows[0]["FID"]);
                //构建SQL语句
                sql += $"update T_SAL_DELIVERYEXPRESS set  FSTATUS='已入库' where fid={fid};";
                // The image row takes FEXPRESSNO from the parent row through a subquery; single
                // quotes in ImgUrl are doubled so the value stays inside its string literal.
                sql += $"INSERT INTO T_SAL_DELIVERYEXPRESS_I" +
                    $"           (FEXPRESSID" +
                    $"           ,FEXPRESSNO" +
                    $"           ,FIMAGEURI" +
                    $"           ) VALUES " +
                    $"           ({fid}" +
                    $"           , (select FEXPRESSNO from T_SAL_DELIVERYEXPRESS where fid={fid} limit 1)" +
                    $"           ,'{dt.Rows[0]["ImgUrl"]?.ToString()?.Replace("'", "''")}');";
                sql = sql ?? "";
                // Both statements run in one ExecuteSQL call, and any positive count is treated as
                // success.
                int count = SqlHelper.ExecuteSQL(sql);
                if (count > 0)
                {
                    CommonDALHelper.WriteOperateLog
                       (
                       new OperationLogModel
                       {
                           UserId = 0,
                           BillId = 0,
                           TableName = DBTableName.WAYBILL,
                           OperateDate = DateTime.Now.ToString(),
                           OperateType = "快递上传图片",
                           Contents = $"快递拍照 Id:{dt.Rows[0]["FID"].ToString()}",
                           JsonData = Transformation.ToJson1(conditions.tjdsz提交的数组),
                       },
                       null
                       );
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = "操作成功！";
                }
                else
                {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = "操作失败！";
                }
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("操作失败：{0}！", ex.Message);
                // The error is logged with whatever session data had been filled before the
                // failure.
                CommonController.WriteErroLog(tokenModel, ErrorLogType.AddShoppingCart, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseModel);
        }
    }
}
