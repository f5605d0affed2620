/*
 * Request and result shapes for waybill money actions: setting one waybill's cost, returning
 * freight for a batch, editing receivables in bulk, looking up freight by number, tying a bank
 * account to a statement, and listing waybills to push after batch ordering. Most of them derive
 * from BaseModel; WayBillFreightModel and WayBillFeeInfoModel are plain rows nested in or returned
 * for them.
 */
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model.WayBill
{
    /// <summary>
    /// 设置运单成本（FCL）
    /// </summary>
    public class SetWayBillMoneyModel : BaseModel
    {
        public long? WayBillId { get; set; }
        /// <summary>
        /// 成本金额
        /// </summary>
        public decimal? Money { get; set; }
    }

    /// <summary>
    /// 批量返回设置运费；FormNO 为 FCL 时按体积分摊整柜运费 TotalFreight
    /// </summary>
    public class BatchWaybillVolumeModel : BaseModel
    {
        public string FormNO { get; set; }
        public decimal? TotalFreight { get; set; }
        /// <summary>
        /// Each WayBillFreightModel row carries its own Freight and Remarks, identified by
        /// WayBillId, Number, or both.
        /// </summary>
        public List<WayBillFreightModel> WayBillCollection { get; set; }
    }

    /// <summary>
    /// 运单运费（运单号、运费、备注）
    /// </summary>
    public class WayBillFreightModel
    {
        public long? WayBillId { get; set; }
        public string Number { get; set; }
        public decimal? Freight { get; set; }
        public string Remarks { get; set; }
    }

    /// <summary>
    /// 批量修改运单应收
    /// </summary>
    public class BatchReceivables : BaseModel
    {
        public List<WayBillFreightModel> Receivables { get; set; }
        /// <summary>
        /// WaybillIds holds ids as strings, unlike the long ids in BatchWaybillModelDatabase, so
        /// convert them before matching.
        /// </summary>
        public List<string> WaybillIds { get; set; }
        /// <summary>
        /// CalculateValue is text, so any numeric use must parse it first.
        /// </summary>
        public string CalculateValue { get; set; }
    }

    /// <summary>
    /// 同行查询运费：运单号列表
    /// </summary>
    public class QueryWaybillFeeInfo : BaseModel
    {
        public List<string> WayBillNumbers { get; set; }
    }

    /// <summary>
    /// 运单运费信息
    /// </summary>
    public class WayBillFeeInfoModel
    {
        public string Number { get; set; }
        public decimal? ChargeVolume { get; set; }
        public decimal? UnitPrice { get; set; }
        public decimal? Freight { get; set; }
        public decimal? TotalAmount { get; set; }
        public string PaymentStatus { get; set; }
    }

    /// <summary>
    /// 对账单银行账户
    /// </summary>
    public class StatementAccount : BaseModel
    {
        public string StatementNumber { get; set; }
        public long? BankAccountId { get; set; }
    }

    /// <summary>
    /// 批量下单后同步推送的运单
    /// </summary>
    public class BatchWaybillModelDatabase : BaseModel
    {
        /// <summary>
        /// WayBillIds is a List&lt;long&gt;, so every entry is a concrete id; an empty list names
        /// no waybill.
        /// </summary>
        public List<long> WayBillIds { get; set; }
    }
}
