namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 拦截运单（T_SAL_INTERCEPTWAYBILL）
    /// </summary>
    public class InterceptWaybillModel : BaseModel
    {
        public long? Id { get; set; }
        /// <summary>
        /// 删除用：多个 Id，逗号分隔
        /// </summary>
        public string Ids { get; set; }
        public long? WayBillId { get; set; }
        /// <summary>
        /// 运单号；录入时可多个（逗号、空格或换行分隔）
        /// </summary>
        public string WayBillNumber { get; set; }
        /// <summary>
        /// 拦截原因
        /// </summary>
        public string Reason { get; set; }
        /// <summary>
        /// 图片地址，逗号分隔
        /// </summary>
        public string ImageUrl { get; set; }
        public string Remark { get; set; }
        /// <summary>
        /// 状态：0 拦截中，1 已解除
        /// </summary>
        public int? Status { get; set; }
        public string CustomerName { get; set; }
        public string CreaterName { get; set; }
        public string CreateDate { get; set; }
        public string ModifyDate { get; set; }
        /// <summary>
        /// 创建日期范围（查询）
        /// </summary>
        public string StartDate { get; set; }
        public string EndDate { get; set; }
    }

    /// <summary>
    /// 拦截运单图片查看
    /// </summary>
    public class SeeImageModel : BaseModel
    {
        /// <summary>
        /// 拦截记录 Id
        /// </summary>
        public long? Id { get; set; }
        public string WayBillNumber { get; set; }
        public System.Collections.Generic.List<string> Images { get; set; }
    }

    /// <summary>
    /// 修改拦截备注
    /// </summary>
    public class UpdateWaybillRemark : BaseModel
    {
        /// <summary>
        /// 拦截记录 Id，逗号分隔
        /// </summary>
        public string Ids { get; set; }
        public string Remark { get; set; }
    }

    /// <summary>
    /// 拦截运单操作结果
    /// </summary>
    public class InterceptWaybillResult
    {
        public bool result { get; set; }
        public int failCount { get; set; }
        public string failMsg { get; set; }
    }
}
