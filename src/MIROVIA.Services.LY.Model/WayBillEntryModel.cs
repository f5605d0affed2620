/*
 * Detail view of one waybill in a single response: header and customer fields, freight and total,
 * plus three lists. These are its volume (box) lines, its express parcels as ExpressModel, and
 * image strings.
 */
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 运单详情：运单、客户、应收，及其货物（箱）、快递、图片
    /// </summary>
    public class V_WayBillDetailModel
    {
        public long? Id { get; set; }
        public string Number { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// The customer appears three ways here (id, number and name), so a caller can display the
        /// customer without a second lookup.
        /// </summary>
        public long? CustomerId { get; set; }
        public string CustomerNumber { get; set; }
        public string CustomerName { get; set; }
        public string Marks { get; set; }
        public string GoodsName { get; set; }
        public int? QTY { get; set; }
        public decimal? Weight { get; set; }
        public decimal? Volume { get; set; }
        public string Consignees { get; set; }
        public string Tel { get; set; }
        public string Address { get; set; }
        public string Remarks { get; set; }
        public string CreateDate { get; set; }
        public decimal? Freight { get; set; }
        public decimal? TotalAmount { get; set; }
        /// <summary>
        /// The volume list is named VolumeCollection here but Volumes in V_WayBillModel, so mapping
        /// between the two must name each side.
        /// </summary>
        public List<WayBillVolumeModel> VolumeCollection { get; set; }
        public List<ExpressModel> ExpressCollection { get; set; }
        /// <summary>
        /// Images is a list of strings; their format is not fixed by this class.
        /// </summary>
        public List<string> Images { get; set; }
    }
}
