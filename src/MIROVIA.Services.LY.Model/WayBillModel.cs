namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 运单（T_SAL_WAYBILL）
    /// </summary>
    public class WayBillModel : BaseModel
    {
        public long? Id { get; set; }
        /// <summary>
        /// 运单号
        /// </summary>
        public string Number { get; set; }
    }
}
