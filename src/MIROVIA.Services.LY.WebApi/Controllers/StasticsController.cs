/*
 * Serves a paged query of duplicate tracking numbers for the missed-scan statistics.
 * QueryDoubleExpress validates the token carried in the request model, then fetches the full list
 * from StasticsDALHelper.QueryDoubleExpress using that same model as the filter, and pages the
 * result in memory. The response starts as Fail and becomes Success only once the list is in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class StasticsController : ApiController
    {
        #region 漏扫统计

        #region 重复单号
        [HttpPost]
        public IHttpActionResult QueryDoubleExpress(DoubleExpress doubleExpress)
        {
            HttpResponseModel responseData = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession user = new UserSession();

            try
            {
                //验证token返回数据
                if (!CommonFunctionHelper.ValidSession(doubleExpress.Token, ref user))
                {
                    responseData.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseData);
                }
                //所有数据
                List<DoubleExpress> models = StasticsDALHelper.QueryDoubleExpress(doubleExpress);

                //分页
                if (doubleExpress.page > 0 && doubleExpress.limit > 0)
                {
                    // 总记录数
                    responseData.count = models.Count;
                    // count is the full total before slicing; page 3 with limit 20 returns rows 41
                    // to 60. A page or limit of 0 or less returns everything and leaves count
                    // unset.
                    models = models.Skip((doubleExpress.page - 1) * doubleExpress.limit).Take(doubleExpress.limit).ToList();
                }

                responseData.code = HttpResponseCode.Success;
                responseData.data = models;
            }
            catch (Exception ex)
            {
                // Errors here only reach msg and are not written to the error log, unlike the
                // other query actions.
                responseData.msg = string.Format("查询重复单号异常：{0}！", ex.Message);
            }

            //返回
            return Json<HttpResponseModel>(responseData);
        }

        
        #endregion

        #endregion

      
    }
}
