/*
 * Warehouse record that also serves as the query and batch-delete input. The ids field packs
 * several keys into one string, and CustomerId or StaffId narrow a lookup to one side.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 仓库
    /// </summary>
    public class WarehouseModel : BaseModel
    {
        public long? Id { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        /// <summary>
        /// ForbidStatus is nullable, so a request can leave it unset, which is distinct from
        /// sending 0.
        /// </summary>
        public int? ForbidStatus { get; set; }
        /// <summary>
        /// 批量删除的Id，逗号分隔
        /// </summary>
        public string ids { get; set; }
        /// <summary>
        /// 外部客户查询
        /// </summary>
        public long? CustomerId { get; set; }
        /// <summary>
        /// 员工查询
        /// </summary>
        public long? StaffId { get; set; }
        public long? CreaterId { get; set; }
        public string CreateDate { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
    }
}
