namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 付款申请（T_BD_PAYMENTREQUEST）
    /// </summary>
    public class PrintRequestPayment : BaseModel
    {
        /// <summary>
        /// 付款申请Id
        /// </summary>
        public long? Id { get; set; }
    }
}
