using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// K5 运单
    /// </summary>
    public class K5WayBillModel : BaseModel
    {
        public long? Id { get; set; }
        public string Number { get; set; }
        /// <summary>
        /// 打印的运单Id，逗号分隔（为空时取 Id）
        /// </summary>
        public string Ids { get; set; }
        public long? SalerId { get; set; }
        public string Consignees { get; set; }
        public string Tel { get; set; }
        public string Address { get; set; }
        public int? Qty { get; set; }
        public decimal? Weight { get; set; }
        public string TrackNo { get; set; }
        public string CreateDate { get; set; }
    }

    /// <summary>
    /// 圆通运单
    /// </summary>
    public class YTOExpressWayBillModel : BaseModel
    {
        public long? Id { get; set; }
        public string Number { get; set; }
        /// <summary>
        /// 打印的运单Id，逗号分隔（为空时取 Id）
        /// </summary>
        public string Ids { get; set; }
        public long? SalerId { get; set; }
        public string Consignees { get; set; }
        public string Tel { get; set; }
        public string Address { get; set; }
        public int? Qty { get; set; }
        public decimal? Weight { get; set; }
        public string TrackNo { get; set; }
        public string CreateDate { get; set; }
    }

    /// <summary>
    /// 小黄鸭（及天汇、泰祺、福咔乐、三色、远峰）运单
    /// </summary>
    public class YellowDuckWayBillModel : BaseModel
    {
        public long? Id { get; set; }
        public string Number { get; set; }
        public long? SalerId { get; set; }
        public string Consignees { get; set; }
        public string Tel { get; set; }
        public string Address { get; set; }
        public int? Qty { get; set; }
        public decimal? Weight { get; set; }
        public string TrackNo { get; set; }
        public string CreateDate { get; set; }
    }

    /// <summary>
    /// 递派批量下单
    /// </summary>
    public class BatchDiPaiOrderModel : BaseModel
    {
        public List<DiPaiOrderModel> TeexpressOrders { get; set; }
    }
}

namespace MIROVIA.Services.LY.Model.TdbomsModel
{
    /// <summary>
    /// 晋丰者世纪推单的运单
    /// </summary>
    public class TdbomsWayBillModel : BaseModel
    {
        public long? Id { get; set; }
        public string Number { get; set; }
    }
}
