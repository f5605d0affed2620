namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 库区容量分配
    /// </summary>
    public class WarehouseCapacityModel : BaseModel
    {
        public long? Id { get; set; }
        /// <summary>
        /// 库区代码
        /// </summary>
        public string AreaCode { get; set; }
        /// <summary>
        /// 分配的客户（Id 或编号）
        /// </summary>
        public string CustomerId { get; set; }
        /// <summary>
        /// 容量
        /// </summary>
        public int? Capacity { get; set; }
        public long? CreaterId { get; set; }
        public long? ModifierID { get; set; }
        public string ModifyDate { get; set; }
    }

    /// <summary>
    /// 库区容量分配视图
    /// </summary>
    public class V_WarehouseCapacityModel
    {
        public long? Id { get; set; }
        public string AreaCode { get; set; }
        public string CustomerId { get; set; }
        public int? Capacity { get; set; }
        /// <summary>
        /// 已用
        /// </summary>
        public int? UsedCapacity { get; set; }
        /// <summary>
        /// 剩余
        /// </summary>
        public int? RemainCapacity { get; set; }
        public string ModifyDate { get; set; }
    }
}
