/*
 * Receives pushed data from 17Track at an anonymous POST endpoint. The raw request body is read as
 * text, logged with the request headers, and passed with the serialized headers to
 * SeventeenTrackDALHelper.ReceiveTrack.
 */
using log4net;
using System.IO;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;


namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class SeventeenTrackController : ApiController
    {
        private static readonly ILog logger = LogManager.GetLogger("logger");
        [HttpPost]
        [AllowAnonymous]
        [Route("AnyRoute")]
        public IHttpActionResult ReceiveData()
        {
            HttpResponseModel resp = new HttpResponseModel();
            //读取数据
            StreamReader reader = new StreamReader(HttpContext.Current.Request.InputStream);
            string data = reader.ReadToEnd();
            logger.Info("接收17Track接口,参数：" + data + "，请求头：" + StringUtils.JsonToString(ControllerContext.Request.Headers));
            //保存数据
            SeventeenTrackDALHelper.ReceiveTrack(data ,StringUtils.JsonToString(ControllerContext.Request.Headers));
            // The reply is always a default HttpResponseModel; an exception from ReceiveTrack is
            // not caught here.
            return Json(resp);
        }
    }
}
