/*
 * Stores one integration setting that links a channel supplier to a service or carrier. It also
 * holds the credentials and customer code used with that party, plus enable and audit fields.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 对接配置：渠道供应商对接的物流商或服务商
    /// </summary>
    public class DockingConfigurationModel : BaseModel
    {
        public long? Id { get; set; }
        /// <summary>
        /// 服务商（顺仓…）
        /// </summary>
        public string Service { get; set; }
        /// <summary>
        /// 物流商名称
        /// </summary>
        public string LogisticsProvidersName { get; set; }
        /// <summary>
        /// 渠道供应商
        /// </summary>
        public long? ChannelSupplierId { get; set; }
        /// <summary>
        /// AppKey, AppSecret and AppToken are plain strings, so anything that serializes this model
        /// emits them exactly as they were set.
        /// </summary>
        public string AppKey { get; set; }
        public string AppSecret { get; set; }
        public string AppToken { get; set; }
        /// <summary>
        /// 客户代码
        /// </summary>
        public string CustomerCode { get; set; }
        public string Remarks { get; set; }
        public long? CompanyId { get; set; }
        public int? ForbidStatus { get; set; }
        public long? CreaterId { get; set; }
        public string CreateDate { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
    }
}
