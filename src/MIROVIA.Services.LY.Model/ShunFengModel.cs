/*
 * Defines the reply envelope and order result for a carrier's order API, plus the order request
 * itself. The envelope's apiResultData is a string holding JSON; that JSON maps to msgdata, whose
 * msgData gives an order id and a list of waybill numbers. The request holds cargo lines and a
 * contact list. Property names are in lower or camel case, so a case-sensitive serializer binds
 * them only to keys spelled the same way.
 */
using System;
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model.ShunFengModel
{
    /// <summary>
    /// 顺丰接口的应答（apiResultData 为业务结果的 JSON）
    /// </summary>
    public class ShunFengMsg
    {
        public string apiErrorMsg { get; set; }
        public string apiResponseID { get; set; }
        public string apiResultCode { get; set; }
        /// <summary>
        /// apiResultData is text rather than an object, so reading the waybill numbers takes a
        /// second JSON parse into msgdata.
        /// </summary>
        public string apiResultData { get; set; }
    }

    /// <summary>
    /// 顺丰下单的业务结果
    /// </summary>
    public class msgdata
    {
        public bool success { get; set; }
        public string errorCode { get; set; }
        public string errorMsg { get; set; }
        public MsgData msgData { get; set; }
    }

    /// <summary>
    /// 顺丰下单结果中的运单号
    /// </summary>
    public class MsgData
    {
        public string orderId { get; set; }
        public List<WaybillNoInfo> waybillNoInfoList { get; set; }
    }

    public class WaybillNoInfo
    {
        /// <summary>
        /// Each entry pairs a numeric waybillType with its waybillNo.
        /// </summary>
        public int waybillType { get; set; }
        public string waybillNo { get; set; }
    }
}

namespace MIROVIA.Services.LY.Model.Ways.PP
{
    /// <summary>
    /// 顺丰下单请求（T_SAL_PLACEANORDERFORM.FPostJson 亦存此结构）
    /// </summary>
    public class PostShunFeng
    {
        public decimal InsuranceCost { get; set; }
        public decimal declaredValue { get; set; }
        public int rownumber { get; set; }
        public decimal total { get; set; }
        public string GoodsName { get; set; }
        /// <summary>
        /// The request's weight is a double, while its money fields are decimals.
        /// </summary>
        public double weight { get; set; }
        public string WaybillFID { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// sendStartTm0 is a DateTime and sendStartTm is a string. They are separate properties,
        /// and nothing here keeps them in step.
        /// </summary>
        public DateTime sendStartTm0 { get; set; }
        public string ExpressNo { get; set; }
        public string language { get; set; }
        public string orderId { get; set; }
        public List<CargoDetailsItem> cargoDetails { get; set; }
        public List<ContactInfoListItem> contactInfoList { get; set; }
        public string monthlyCard { get; set; }
        public int payMethod { get; set; }
        public int expressTypeId { get; set; }
        public int parcelQty { get; set; }
        public string sendStartTm { get; set; }
        public int isDocall { get; set; }
    }

    /// <summary>
    /// 托寄物
    /// </summary>
    public class CargoDetailsItem
    {
        /// <summary>
        /// amount, count and weight are doubles, so fractional counts can be expressed.
        /// </summary>
        public double amount { get; set; }
        public double count { get; set; }
        public string name { get; set; }
        public string unit { get; set; }
        public double weight { get; set; }
    }

    /// <summary>
    /// 寄件人（contactType 1）、收件人（2）
    /// </summary>
    public class ContactInfoListItem
    {
        public string company { get; set; }
        public string address { get; set; }
        public string city { get; set; }
        public string contact { get; set; }
        public int contactType { get; set; }
        public string country { get; set; }
        public string county { get; set; }
        public string mobile { get; set; }
        public string postCode { get; set; }
        public string province { get; set; }
        public string tel { get; set; }
    }
}
