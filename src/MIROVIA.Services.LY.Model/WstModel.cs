/*
 * Defines the shapes used to push data to Wst. There is a waybill row with its push state, two
 * push requests that carry only id lists, and a result that splits the pushed numbers into
 * successes and failures with reasons.
 */
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model.Wst
{
    /// <summary>
    /// 东马（Wst）运输单
    /// </summary>
    public class WstWayBillModel : BaseModel
    {
        /// <summary>
        /// Id, Weight, Qty and SalerId are non-nullable, so an unset value reads as 0 rather than
        /// null.
        /// </summary>
        public long Id { get; set; }
        public string Number { get; set; }
        public string CustomerName { get; set; }
        public string Consignees { get; set; }
        public string Tel { get; set; }
        public string Address { get; set; }
        public decimal Weight { get; set; }
        public int Qty { get; set; }
        /// <summary>
        /// 东马单号（推送成功后返回）
        /// </summary>
        public string WstTrackNo { get; set; }
        public string WstPushDate { get; set; }
        /// <summary>
        /// 推送状态：空 全部，0 未推送，1 已推送
        /// </summary>
        public string IsPush { get; set; }
        public long SalerId { get; set; }
    }

    /// <summary>
    /// 推送运单到东马
    /// </summary>
    public class WstWayBillPushModel : BaseModel
    {
        public List<long> WayBillIds { get; set; }
    }

    /// <summary>
    /// 推送客户到东马
    /// </summary>
    public class WstCustomerPushModel : BaseModel
    {
        public List<long> CustomerIds { get; set; }
    }
}

namespace MIROVIA.Services.LY.Model.SupplierModel
{
    /// <summary>
    /// 东马推送结果：成功的单号，失败的单号及原因
    /// </summary>
    public class WstRequstResult
    {
        /// <summary>
        /// Both collections start empty rather than null, so a caller can add to them without
        /// checking first.
        /// </summary>
        public List<string> SuccessNumber { get; set; } = new List<string>();
        /// <summary>
        /// Keyed by number, so each number appears at most once, with its failure reason as the
        /// value.
        /// </summary>
        public Dictionary<string, string> FailNumberInfo { get; set; } = new Dictionary<string, string>();
    }
}
