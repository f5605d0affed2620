// 运单控制器（WayBillController.Operator.cs）引用而未用到其中类型的命名空间
namespace MIROVIA.Services.LY.Model.Collection { }
namespace MIROVIA.Services.LY.Model.FormModel { }
namespace MIROVIA.Services.LY.Model.Tranfic.Roycom { }
namespace MIROVIA.Services.LY.Model.ViewModel { }
namespace MIROVIA.Services.LY.Model.CCB { }
namespace MIROVIA.Services.LY.Model.ExpressAgent { }
namespace MIROVIA.Services.LY.DAL.Fee { }
// 到货快递控制器（ExpressController.cs）引用而未用到其中成员的命名空间与类
namespace MIROVIA.Services.LY.DAL.FBA { }
namespace MIROVIA.Services.LY.WebApi.Controllers { static class CustomerBillController { } }
