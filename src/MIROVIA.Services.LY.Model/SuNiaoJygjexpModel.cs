/*
 * Holds the request and reply shapes for several courier links: three waybill classes with the
 * same field set, a reply shape that carries either one track event or label data, an account
 * pair, a proof-of-delivery result, a multi-waybill variant and a generic result wrapper.
 * JygjexpFindPod nests SuniaoOrder items as its track events. SF_Model inherits every field of
 * JygjexpWayBillModel. Only the first waybill class carries box lines, through WayBillVolumeModel.
 */
using System;
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 速鸟运单
    /// </summary>
    public class SuNiaoWayBillModel : BaseModel
    {
        /// <summary>
        /// Id, QTY, Weight, ActualDeclaredValue, SalerId and CreateDate are nullable, so an unset
        /// value stays null rather than becoming zero or the minimum date.
        /// </summary>
        public long? Id { get; set; }
        public string Number { get; set; }
        public string TrackNo { get; set; }
        public string Consignees { get; set; }
        public string Tel { get; set; }
        public string Address { get; set; }
        public string Postcode { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string GoodsName { get; set; }
        public int? QTY { get; set; }
        public decimal? Weight { get; set; }
        public decimal? ActualDeclaredValue { get; set; }
        public string Status { get; set; }
        public long? SalerId { get; set; }
        public DateTime? CreateDate { get; set; }
        public string ChannelSupplierName { get; set; }
        /// <summary>
        /// Only this class of the three waybill models carries boxes. Per WayBillVolumeModel's own
        /// comment, volume = L*W*H/1000000*pieces, so 50*40*30 cm with 2 pieces gives 0.12 m³.
        /// </summary>
        public List<WayBillVolumeModel> VolumeCollection { get; set; }
    }

    /// <summary>
    /// 速鸟返回：轨迹（time、status）或面单（type：1 文件地址，2 base64 文件流；data）
    /// </summary>
    public class SuniaoOrder
    {
        /// <summary>
        /// This one shape also serves as a single track event inside JygjexpFindPod.events, so one
        /// deserialization target covers both kinds of reply.
        /// </summary>
        public string trackingNumber { get; set; }
        public string time { get; set; }
        public string status { get; set; }
        public string type { get; set; }
        public string data { get; set; }
    }

    /// <summary>
    /// 新智慧（XZH）运单
    /// </summary>
    public class XZHWayBillModel : BaseModel
    {
        /// <summary>
        /// These fields match the other two waybill classes, but the classes are separate, so a
        /// field added to one does not appear in the others.
        /// </summary>
        public long? Id { get; set; }
        public string Number { get; set; }
        public string TrackNo { get; set; }
        public string Consignees { get; set; }
        public string Tel { get; set; }
        public string Address { get; set; }
        public string Postcode { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string GoodsName { get; set; }
        public int? QTY { get; set; }
        public decimal? Weight { get; set; }
        public decimal? ActualDeclaredValue { get; set; }
        public string Status { get; set; }
        public long? SalerId { get; set; }
        public DateTime? CreateDate { get; set; }
        public string ChannelSupplierName { get; set; }
    }

    /// <summary>
    /// 佳邮运单
    /// </summary>
    public class JygjexpWayBillModel : BaseModel
    {
        /// <summary>
        /// This class is not sealed and is the base of SF_Model, so any change to its fields also
        /// changes that model.
        /// </summary>
        public long? Id { get; set; }
        public string Number { get; set; }
        public string TrackNo { get; set; }
        public string Consignees { get; set; }
        public string Tel { get; set; }
        public string Address { get; set; }
        public string Postcode { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string GoodsName { get; set; }
        public int? QTY { get; set; }
        public decimal? Weight { get; set; }
        public decimal? ActualDeclaredValue { get; set; }
        public string Status { get; set; }
        public long? SalerId { get; set; }
        public DateTime? CreateDate { get; set; }
        public string ChannelSupplierName { get; set; }
    }

    /// <summary>
    /// 佳邮接口账号（code、key）
    /// </summary>
    public class JygjexpWayBill
    {
        /// <summary>
        /// Both values are plain strings with no checks, so empty or null values pass through
        /// unchanged.
        /// </summary>
        public string code { get; set; }
        public string key { get; set; }
    }

    /// <summary>
    /// 佳邮签收（POD）：跟踪号及其轨迹
    /// </summary>
    public class JygjexpFindPod
    {
        /// <summary>
        /// status and time hold the latest state, while each events item reuses SuniaoOrder, whose
        /// time and status describe one entry.
        /// </summary>
        public string trackingNumber { get; set; }
        public string status { get; set; }
        public string time { get; set; }
        public List<SuniaoOrder> events { get; set; }
    }


    /// <summary>
    /// 顺丰（新加坡）运单；ids：运单 Id（逗号分隔）
    /// </summary>
    public class SF_Model : JygjexpWayBillModel
    {
        /// <summary>
        /// Comma-separated waybill Ids, e.g. "12,15" for two waybills; it sits beside the inherited
        /// single Id.
        /// </summary>
        public string ids { get; set; }
    }

    /// <summary>
    /// 顺丰接口结果
    /// </summary>
    public class DecryptMsgResult
    {
        /// <summary>
        /// data is typed object, so callers must cast it or convert it to its concrete shape before
        /// use.
        /// </summary>
        public bool success { get; set; }
        public string msg { get; set; }
        public object data { get; set; }
    }
}
