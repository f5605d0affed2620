/*
 * Currency master data and dated exchange rates. CurrencyModel holds a currency with its current
 * rate to the base currency. RateModel holds one rate for a CurrencyId over a validity period. The
 * period appears both combined in BegEndDate and split into BegDate and EndDate, and nothing here
 * keeps the two forms in agreement.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 币别
    /// </summary>
    public class CurrencyModel : BaseModel
    {
        public long? Id { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public string Symbol { get; set; }
        public string Remarks { get; set; }
        public int? ForbidStatus { get; set; }
        /// <summary>
        /// 当前汇率（折本位币）
        /// </summary>
        public decimal? Rate { get; set; }
        public long? CreaterId { get; set; }
        public string CreateDate { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
    }

    /// <summary>
    /// 汇率
    /// </summary>
    public class RateModel : BaseModel
    {
        public long? Id { get; set; }
        public long? CurrencyId { get; set; }
        public string CurrencyName { get; set; }
        /// <summary>
        /// Rate is a nullable decimal, so an unset rate is null, not zero.
        /// </summary>
        public decimal? Rate { get; set; }
        /// <summary>
        /// 有效期 "开始 - 结束"
        /// </summary>
        public string BegEndDate { get; set; }
        public string BegDate { get; set; }
        public string EndDate { get; set; }
        public string Remarks { get; set; }
        public int? ForbidStatus { get; set; }
        public long? CreaterId { get; set; }
        public string CreateDate { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
    }
}
