/*
 * Defines a vehicle usage record and a list view that replaces the creator id with a name and
 * leaves out the modifier fields.
 */
namespace MIROVIA.Services.LY.Model.BD
{
    /// <summary>
    /// 用车记录
    /// </summary>
    public class VehicleUsageModel : BaseModel
    {
        public long? Id { get; set; }
        /// <summary>
        /// 车牌号
        /// </summary>
        public string VehicleNo { get; set; }
        /// <summary>
        /// 司机
        /// </summary>
        public string DriverName { get; set; }
        /// <summary>
        /// 用车日期
        /// </summary>
        public string UseDate { get; set; }
        /// <summary>
        /// 里程
        /// </summary>
        public decimal? Mileage { get; set; }
        /// <summary>
        /// 用途
        /// </summary>
        public string Purpose { get; set; }
        public int? ForbidStatus { get; set; }
        public long? CreaterId { get; set; }
        public string CreateDate { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
    }

    /// <summary>
    /// 用车记录视图
    /// </summary>
    public class V_VehicleUsageModel : BaseModel
    {
        /// <summary>
        /// Mirrors VehicleUsageModel field for field, apart from the audit columns.
        /// </summary>
        public long? Id { get; set; }
        public string VehicleNo { get; set; }
        public string DriverName { get; set; }
        /// <summary>
        /// Use date kept as a string, like the other dates here.
        /// </summary>
        public string UseDate { get; set; }
        /// <summary>
        /// Decimal?, so fractional distances are kept and a missing value is null.
        /// </summary>
        public decimal? Mileage { get; set; }
        public string Purpose { get; set; }
        public int? ForbidStatus { get; set; }
        /// <summary>
        /// Creator name in place of VehicleUsageModel's CreaterId.
        /// </summary>
        public string CreaterName { get; set; }
        public string CreateDate { get; set; }
    }
}
