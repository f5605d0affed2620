using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 员工
    /// </summary>
    public class StaffModel
    {
        public long? Id { get; set; }
        public List<StaffPostModel> Post { get; set; }
    }

    /// <summary>
    /// 员工岗位
    /// </summary>
    public class StaffPostModel
    {
        public string PostName { get; set; }
    }
}
