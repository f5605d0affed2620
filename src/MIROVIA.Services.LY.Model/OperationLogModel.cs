namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 操作日志
    /// </summary>
    public class OperationLogModel : BaseModel
    {
        public long? UserId { get; set; }
        public long? BillId { get; set; }
        public string TableName { get; set; }
        public string OperateDate { get; set; }
        public string OperateType { get; set; }
        public string Contents { get; set; }
        public string JsonData { get; set; }
    }

}
