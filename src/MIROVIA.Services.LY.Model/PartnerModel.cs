/*
 * Gathers the shapes exchanged with outside partners and carriers: inbound package and order
 * pushes, payment status, package and track query results, webhook track events, and per-carrier
 * waybill selectors. A generic carrier response sits in its own namespace. Several wrappers put
 * the payload under a lower-case request property. Carrier selectors pair one Number with a
 * List<long> of Ids, and some add FTRACKNO.
 */
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// BelriDex 包裹入库推送
    /// </summary>
    public class BelriDexPackageReceiveData : BaseModel
    {
        /// <summary>
        /// Wrapping the package under request makes the incoming body nest the package one level
        /// down.
        /// </summary>
        public BelriDexPackage request { get; set; }
    }

    /// <summary>
    /// BelriDex 入库包裹
    /// </summary>
    public class BelriDexPackage
    {
        public string ExpressNO { get; set; }
        public long? CustomerId { get; set; }
        public int? Pcs { get; set; }
        public decimal? Weight { get; set; }
    }

    /// <summary>
    /// BelriDex 订单推送
    /// </summary>
    public class BelriDexOrderModel : BaseModel
    {
        /// <summary>
        /// The order payload is typed as DaGuanJiaWayBillPush.
        /// </summary>
        public DaGuanJiaWayBillPush request { get; set; }
    }

    /// <summary>
    /// 商品明细
    /// </summary>
    public class ExpressPModel
    {
        public long? Id { get; set; }
        public int? QTY { get; set; }
        public decimal? UnitPrice { get; set; }
        public string ProductName { get; set; }
    }

    /// <summary>
    /// GarteLor 订单付款状态
    /// </summary>
    public class GarteLorReceive : BaseModel
    {
        /// <summary>
        /// 运单号
        /// </summary>
        public string billno { get; set; }
        /// <summary>
        /// 付款状态：已付款/未付款
        /// </summary>
        public string paystatus { get; set; }
    }

    /// <summary>
    /// GarteLor 推送：包裹状态
    /// </summary>
    public class GarteLorPushData
    {
        /// <summary>
        /// customerid is a non-nullable long, so a push built without it holds 0.
        /// </summary>
        public long customerid { get; set; }
        public string status { get; set; }
        public string expressno { get; set; }
    }

    /// <summary>
    /// GarteLor 推送：快递更新
    /// </summary>
    public class CourierUpdate
    {
        public long customerid { get; set; }
        public string expressno { get; set; }
    }

    /// <summary>
    /// 接口查询的包裹
    /// </summary>
    public class ExpressModelDTO
    {
        public string ExpressNo { get; set; }
        public string Status { get; set; }
        public int? Pcs { get; set; }
        public decimal? Weight { get; set; }
        public string CreateDate { get; set; }
        public string StorageDate { get; set; }
    }

    /// <summary>
    /// 接口查询的轨迹
    /// </summary>
    public class V_SupportTrackDTO
    {
        public string Number { get; set; }
        public string TrackName { get; set; }
        public string Location { get; set; }
        public string Remarks { get; set; }
        public string CreateDate { get; set; }
    }

    /// <summary>
    /// Ninjavan 运单（查询、推送、打单）
    /// </summary>
    public class NinjavanModel : BaseModel
    {
        public string Number { get; set; }
        /// <summary>
        /// Number picks one waybill and Ids picks many. Both are optional, and an unset list is
        /// null rather than empty.
        /// </summary>
        public List<long> Ids { get; set; }
    }

    /// <summary>
    /// Ninjavan webhook 轨迹
    /// </summary>
    public class Track_ReceiveModel
    {
        public string tracking_id { get; set; }
        public string status { get; set; }
        /// <summary>
        /// timestamp is a string, so it is kept as text and any parsing is left to the consumer.
        /// </summary>
        public string timestamp { get; set; }
        public string comments { get; set; }
    }

    /// <summary>
    /// 易仓运单（查询、推送、打单、轨迹）
    /// </summary>
    public class YiCangModel : BaseModel
    {
        public string Number { get; set; }
        public List<long> Ids { get; set; }
        /// <summary>
        /// FTRACKNO adds a tracking number to the same Number and Ids selection that NinjavanModel
        /// uses.
        /// </summary>
        public string FTRACKNO { get; set; }
    }
}

namespace MIROVIA.Services.LY.Model.Request
{
    /// <summary>
    /// DPE 运单（查询、推送、打单、轨迹）
    /// </summary>
    public class DPEModel : BaseModel
    {
        public string Number { get; set; }
        public List<long> Ids { get; set; }
        public string FTRACKNO { get; set; }
    }

    /// <summary>
    /// FB 运单（查询、推送、打单）
    /// </summary>
    public class FBModel : BaseModel
    {
        public string Number { get; set; }
        public List<long> Ids { get; set; }
    }
}

namespace MIROVIA.Services.LY.Model.Response
{
    /// <summary>
    /// 承运商应答
    /// </summary>
    public class CarrierResponse
    {
        public int code { get; set; }
        public string msg { get; set; }
        /// <summary>
        /// data is a JToken, so it can hold an object, an array or a plain value, and callers must
        /// check its kind before reading it.
        /// </summary>
        public Newtonsoft.Json.Linq.JToken data { get; set; }
    }
}
