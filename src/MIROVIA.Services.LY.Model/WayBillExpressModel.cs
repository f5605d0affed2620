/*
 * Row that ties an express parcel (ExpressId, ExpressNO) to a waybill (WayBillId), with the
 * parcel's status, piece count, weight, storage date and shelf number.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 运单所含快递（T_SAL_WAYBILL_E、T_SAL_DELIVERYEXPRESS）
    /// </summary>
    public class WayBillExpressModel : BaseModel
    {
        public long? Id { get; set; }
        public long? WayBillId { get; set; }
        public long? ExpressId { get; set; }
        public string ExpressNO { get; set; }
        public string Status { get; set; }
        public int? Pcs { get; set; }
        public decimal? Weight { get; set; }
        public string StorageDate { get; set; }

        public string ShelfNO { get; set; }
    }
}
