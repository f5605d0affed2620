using System.Data;
using System.Data.SqlClient;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 外部接口（同行客户以接口令牌调用）
    /// </summary>
    public static class ExternalDALHelper
    {
        /// <summary>
        /// 验证客户的接口令牌（T_BD_CUSTOMER.FTOKEN）：通过返回空串并给出客户ID，否则返回错误信息
        /// </summary>
        public static string ProvingToken(BaseModel baseModel, out long? customerId)
        {
            CustomerModel customer;
            string msg = ProvingToken(baseModel, out customer);
            customerId = customer == null ? null : customer.Id;
            return msg;
        }

        /// <summary>
        /// 验证客户的接口令牌：通过返回空串并给出客户，否则返回错误信息
        /// </summary>
        public static string ProvingToken(BaseModel baseModel, out CustomerModel customerModel)
        {
            customerModel = null;
            if (baseModel == null || string.IsNullOrWhiteSpace(baseModel.Token))
            {
                return "Token不能为空";
            }
            DataTable dt = SqlHelper.Query("select FID Id,FNUMBER Number,FNAME Name,FCOMPANY Company from T_BD_CUSTOMER where FTOKEN=@Token and FFORBIDSTATUS=0",
                new SqlParameter("@Token", baseModel.Token.Trim())).Tables[0];
            if (dt.Rows.Count == 0)
            {
                return "Token错误";
            }
            customerModel = Transformation.DataTableToList<CustomerModel>(dt)[0];
            return "";
        }

        /// <summary>
        /// 验证客户的接口令牌：通过返回空串，否则返回错误信息
        /// </summary>
        public static string ProvingToken(BaseModel baseModel)
        {
            CustomerModel customerModel;
            return ProvingToken(baseModel, out customerModel);
        }
    }
}
