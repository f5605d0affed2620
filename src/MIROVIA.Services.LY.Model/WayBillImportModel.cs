/*
 * Shapes for exchanging waybill data with outside systems. They cover a list of order-to-express
 * refresh pairs, a per-line check result for imported express forecasts, an incoming track push,
 * and the status reply sent back to that pusher.
 */
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 代购家接口刷新快递单号
    /// </summary>
    public class RefreshExpressMode : BaseModel
    {
        public List<RefreshExpressList> RefreshExpressList { get; set; }
    }

    /// <summary>
    /// 刷新的一行：运单号、快递单号
    /// </summary>
    public class RefreshExpressList
    {
        public string OrderNo { get; set; }
        public string ExpressNo { get; set; }
    }

    /// <summary>
    /// 代购家导入的快递预报校验结果
    /// </summary>
    public class BatchForecastExpressModel
    {
        public string ExpressNo { get; set; }
        public string CustomerNumber { get; set; }
        public long? CustomerId { get; set; }
        public int? Pcs { get; set; }
        /// <summary>
        /// Pcs and Weight are nullable, so a forecast line with a missing count or weight can still
        /// be represented and then marked as failed through IsPass and Msg.
        /// </summary>
        public decimal? Weight { get; set; }
        /// <summary>
        /// 校验是否通过
        /// </summary>
        public bool IsPass { get; set; }
        /// <summary>
        /// 不通过的原因
        /// </summary>
        public string Msg { get; set; }
    }

    /// <summary>
    /// 雷迅推送的轨迹
    /// </summary>
    public class Lx_TrackModel
    {
        /// <summary>
        /// 原单号（DGJ + 运单ID）
        /// </summary>
        public string origin_no { get; set; }
        /// <summary>
        /// These property names are lower snake case as they stand, so a case-sensitive binder must
        /// receive keys spelled exactly this way.
        /// </summary>
        public string tracking_no { get; set; }
        public string order_status { get; set; }
        public string status_desc { get; set; }
        /// <summary>
        /// The date and the time arrive as two separate strings and must be combined before being
        /// treated as one moment.
        /// </summary>
        public string status_date { get; set; }
        public string status_time { get; set; }
    }

    /// <summary>
    /// 回复雷迅
    /// </summary>
    public class LXMsg
    {
        public string status { get; set; }
        public string msg { get; set; }

        /// <summary>
        /// Joins status and msg with one space. String concatenation in C# turns a null part into
        /// empty text, so status "1" with msg null gives "1 ".
        /// </summary>
        public override string ToString()
        {
            return status + " " + msg;
        }
    }
}
