// 运单控制器各部分共用的成员：取自 src/WebApi/Controllers/WayBillController.3.cs（logger、AllowedExtensions）
// 与 Controllers/WayBillController.cs（MaxFileSize）；那两部分进入编译时删去本文件。
using System.Web.Http;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public partial class WayBillController : ApiController
    {
        private readonly log4net.ILog logger = log4net.LogManager.GetLogger("logger");
        private static readonly string[] AllowedExtensions = new string[] { ".xlsx", ".xls", ".xlsm" };
        const int MaxFileSize = 10 * 1024 * 1024; // 10MB
    }
}
