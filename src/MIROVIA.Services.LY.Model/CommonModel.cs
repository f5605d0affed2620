/*
 * Gathers shared models: peer addresses, operation log entries and their query view, record locks,
 * table name constants and duplicate express number counts. The table name constants match the raw
 * names used in SQL, such as T_SAL_WAYBILL and T_BD_CUSTOMER in the waybill query.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 同行地址
    /// </summary>
    public class PeersInfoModel : BaseModel
    {
        /// <summary>
        /// Peer contact with name, contacts, phone and address, plus creator and modifier fields.
        /// </summary>
        public long? Id { get; set; }
        public string Name { get; set; }
        public string Contacts { get; set; }
        public string Phone { get; set; }
        public string Address { get; set; }
        public string Remarks { get; set; }
        public long? CreaterId { get; set; }
        public string CreateDate { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
    }

    /// <summary>
    /// 操作日志
    /// </summary>
    public class OperationLogModel
    {
        /// <summary>
        /// OperationLogModel does not derive from BaseModel, unlike its query view
        /// V_OperationLogModel.
        /// </summary>
        public long? Id { get; set; }
        public long? UserId { get; set; }
        /// <summary>
        /// BillId and TableName together identify the record that the log entry concerns.
        /// </summary>
        public long? BillId { get; set; }
        public string TableName { get; set; }
        /// <summary>
        /// A string, like the other dates in these models.
        /// </summary>
        public string OperateDate { get; set; }
        public string OperateType { get; set; }
        public string Contents { get; set; }
        /// <summary>
        /// Held as a plain string; no structure is enforced here.
        /// </summary>
        public string JsonData { get; set; }
        /// <summary>
        /// 备注
        /// </summary>
        public string Remarks { get; set; }
    }

    /// <summary>
    /// 操作日志查询
    /// </summary>
    public class V_OperationLogModel : BaseModel
    {
        public long? Id { get; set; }
        public long? UserId { get; set; }
        /// <summary>
        /// User name alongside UserId, which the stored entry lacks.
        /// </summary>
        public string UserName { get; set; }
        public long? BillId { get; set; }
        public string TableName { get; set; }
        public string OperateDate { get; set; }
        public string OperateType { get; set; }
        public string Contents { get; set; }
        public string JsonData { get; set; }
    }

    /// <summary>
    /// 单据锁定
    /// </summary>
    public class TableLockModel : BaseModel
    {
        /// <summary>
        /// TableName and BillId name the locked row; UserId and CreaterId are separate fields.
        /// </summary>
        public string TableName { get; set; }
        public long? BillId { get; set; }
        public long? UserId { get; set; }
        public long? CreaterId { get; set; }
        public string CreateDate { get; set; }
    }

    /// <summary>
    /// 数据库表名
    /// </summary>
    public static class DBTableName
    {
        /// <summary>
        /// 运单
        /// </summary>
        public const string WAYBILL = "T_SAL_WAYBILL";
        /// <summary>
        /// 客户
        /// </summary>
        public const string Customer = "T_BD_CUSTOMER";
        /// <summary>
        /// 派送订单
        /// </summary>
        public const string Deliver = "T_SAL_DELIVERYORDER";
        /// <summary>
        /// 问题件
        /// </summary>
        public const string Problem = "T_SAL_PROBLEMWAYBILL";
        /// <summary>
        /// 派送路线
        /// </summary>
        public const string Line = "T_SAL_DELIVERYLINE";
        /// 收款水单
        /// </summary>
        public const string Receipt = "T_AR_RECEIPT";
        /// <summary>
        /// 支出记录
        /// </summary>
        public const string Expenditure = "T_AR_EXPENDITURE";
    }

    /// <summary>
    /// 重复快递单号
    /// </summary>
    public class DoubleExpress : BaseModel
    {
        public string ExpressNO { get; set; }
        /// <summary>
        /// 重复次数
        /// </summary>
        public int Num { get; set; }
        /// <summary>
        /// BegDate and EndDate are strings that bound a date range.
        /// </summary>
        public string BegDate { get; set; }
        public string EndDate { get; set; }
    }
}
