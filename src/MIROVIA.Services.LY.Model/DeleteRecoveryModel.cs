/*
 * Recycle-bin rows for deleted arrival express items and deleted waybills. Each row keeps the
 * record's former id together with the customer, the status, who deleted it and when.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 已删除的到货快递（回收站）
    /// </summary>
    public class DeleteRecoveryExpress : BaseModel
    {
        /// <summary>
        /// 快递原 FID
        /// </summary>
        public long? Id { get; set; }
        public string ExpressNo { get; set; }
        public long? CustomerId { get; set; }
        public string CustomerName { get; set; }
        public string Status { get; set; }
        public long? DeleterId { get; set; }
        public string DeleterName { get; set; }
        /// <summary>
        /// DeleteDate is a string, like the other dates in this model set.
        /// </summary>
        public string DeleteDate { get; set; }
    }

    /// <summary>
    /// 已删除的运单（回收站）
    /// </summary>
    public class DeleteRecoveryWayBill : BaseModel
    {
        /// <summary>
        /// 运单原 FID
        /// </summary>
        public long? Id { get; set; }
        public string Number { get; set; }
        public long? CustomerId { get; set; }
        public string CustomerName { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// GoodsName is the one field the waybill entry adds beyond the express entry's shape,
        /// apart from Number taking the place of ExpressNo.
        /// </summary>
        public string GoodsName { get; set; }
        public long? DeleterId { get; set; }
        public string DeleterName { get; set; }
        public string DeleteDate { get; set; }
    }
}
