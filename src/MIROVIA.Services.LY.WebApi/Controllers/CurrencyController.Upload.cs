using System;
using System.IO;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.DAL.JYWMS;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// 通用接口：上传文件（CurrencyController 的这一部分，供百世导入使用）
    /// </summary>
    public partial class CurrencyController : ApiController
    {
        /// <summary>
        /// 保存上传的 Excel 到导出目录，返回其路径
        /// </summary>
        public string GetUploadFile()
        {
            HttpContext context = System.Web.HttpContext.Current;
            context.Response.ContentType = "text/plain";

            string filePath = ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath) + "\\";
            if (context.Request.Files.Count == 0)
            {
                throw new Exception("没有上传文件");
            }

            HttpPostedFile file = context.Request.Files[0];

            var validationResult = FileUploadSecurityHelper.ValidateFile(file, "Excel");
            if (!validationResult.IsValid)
            {
                throw new Exception(validationResult.ErrorMessage);
            }

            Directory.CreateDirectory(fileoperate.LocalPath(filePath));

            string originalFileName = DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" + Guid.NewGuid().ToString("N");
            string physicalPath = filePath + originalFileName + validationResult.FileExtension;
            file.SaveAs(fileoperate.LocalPath(physicalPath));

            return physicalPath;
        }
    }
}
