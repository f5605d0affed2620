/*
 * Container cost shapes. ContainerExpenseModel is one fee line with amount, currency, exchange
 * rate and a Mode of SK or FK. ContainerCostCollectionModel pairs a list of such lines with
 * several containers named in one comma-separated id string. ContainerModels wraps a single
 * ContainerModel. ContainerGrossModel reports a container's converted fee amounts against its
 * waybill receivables, with all its figures carried as strings.
 */
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 柜子费用（T_SAL_CONTAINER_FEE）
    /// </summary>
    public class ContainerExpenseModel : BaseModel
    {
        public long? Id { get; set; }
        public long? ContainerId { get; set; }
        /// <summary>
        /// 费用类型（T_BD_SUPPORTINFO）
        /// </summary>
        public long? FeeTypeId { get; set; }
        public decimal? Amount { get; set; }
        /// <summary>
        /// ExchangeRate sits beside Amount and CurrencyId; this class stores the rate but does not
        /// convert Amount itself.
        /// </summary>
        public decimal? ExchangeRate { get; set; }
        public long? CurrencyId { get; set; }
        /// <summary>
        /// 服务商
        /// </summary>
        public long? ServieceId { get; set; }
        /// <summary>
        /// SK 收款，FK 付款
        /// </summary>
        public string Mode { get; set; }
        public string Remarks { get; set; }
    }

    /// <summary>
    /// 批量修改柜子费用：所选柜子的各项费用
    /// </summary>
    public class ContainerCostCollectionModel : BaseModel
    {
        /// <summary>
        /// 柜子Id，逗号分隔
        /// </summary>
        public string ContainerIds { get; set; }
        public List<ContainerExpenseModel> CostCollection { get; set; }
    }

    /// <summary>
    /// 推送到合作方系统的柜子
    /// </summary>
    public class ContainerModels : BaseModel
    {
        public ContainerModel Container { get; set; }
    }

    /// <summary>
    /// 柜子毛利（柜子应收减各项费用）
    /// </summary>
    public class ContainerGrossModel : BaseModel
    {
        public long? ContainerId { get; set; }
        public string INSIDENO { get; set; }
        public string LOADINGDATE { get; set; }
        public string FEETYPENAME { get; set; }
        /// <summary>
        /// 费用金额（折算后）
        /// </summary>
        public string AMOUNT { get; set; }
        /// <summary>
        /// 柜内运单应收合计
        /// </summary>
        public string ACTUALPAYMENT { get; set; }
        /// <summary>
        /// Gross, like AMOUNT and ACTUALPAYMENT, is a string, so any arithmetic on it needs parsing
        /// first.
        /// </summary>
        public string Gross { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
    }
}
