namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 渠道单号
    /// </summary>
    public class ChannelNo : BaseModel
    {
        public long? Id { get; set; }
        /// <summary>
        /// 成本渠道
        /// </summary>
        public long? ChannelSupplierId { get; set; }
        /// <summary>
        /// 单号
        /// </summary>
        public string Number { get; set; }
        /// <summary>
        /// 导入的单号，逗号或换行分隔
        /// </summary>
        public string Numbers { get; set; }
        /// <summary>
        /// 删除的Id，逗号分隔
        /// </summary>
        public string Ids { get; set; }
        public long? CreaterId { get; set; }
        /// <summary>
        /// 导入的运费、计划外成本（运单号 Number、运费 Freight、成本 CostFreight）
        /// </summary>
        public System.Collections.Generic.List<WayBillModel> Data { get; set; }
    }

    /// <summary>
    /// 渠道单号视图
    /// </summary>
    public class V_ChannelNo : BaseModel
    {
        public long? Id { get; set; }
        public long? ChannelSupplierId { get; set; }
        public string ChannelSupplierName { get; set; }
        public string Number { get; set; }
        /// <summary>
        /// 0 未使用，1 已使用
        /// </summary>
        public int? IsUsed { get; set; }
        public string CreateDate { get; set; }
    }
}
