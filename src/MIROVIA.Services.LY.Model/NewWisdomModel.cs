/*
 * Defines request and reply shapes for creating shipments with an outside carrier. A push request
 * names waybills; a shipment holds the recipient address and parcels; each parcel holds its
 * declarations; and the reply wraps the shipment. Property names are lower case with underscores,
 * in the style of JSON keys rather than C# style.
 */
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model.NewWisdomModel
{
    /// <summary>
    /// 新智慧下单请求
    /// </summary>
    /// <summary>
    /// 新智慧推送请求：ids 运单 Id（逗号分隔）
    /// </summary>
    public class pushRequestBody : BaseModel
    {
        /// <summary>
        /// One string of waybill Ids such as 101,102, not a list.
        /// </summary>
        public string ids { get; set; }
    }

    public class Data
    {
        public Shipment shipment { get; set; }
    }

    public class Shipment
    {
        public string service { get; set; }
        /// <summary>
        /// parcel_count is stored apart from parcels, so nothing here keeps it equal to
        /// parcels.Count.
        /// </summary>
        public int parcel_count { get; set; }
        public To_address to_address { get; set; }
        public List<ParcelsItem> parcels { get; set; }
        public string shipment_id { get; set; }
    }

    /// <summary>
    /// 收件人
    /// </summary>
    public class To_address
    {
        public string name { get; set; }
        public string tel { get; set; }
        public string address_1 { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string country { get; set; }
        public string postcode { get; set; }
    }

    /// <summary>
    /// 包裹
    /// </summary>
    public class ParcelsItem
    {
        public int number { get; set; }
        /// <summary>
        /// Weight and dimensions are ints, so fractional values must be rounded or scaled before
        /// they are set.
        /// </summary>
        public int client_weight { get; set; }
        public int client_length { get; set; }
        public int client_width { get; set; }
        public int client_height { get; set; }
        public List<DeclarationsItem> declarations { get; set; }
    }

    /// <summary>
    /// 申报信息
    /// </summary>
    public class DeclarationsItem
    {
        public string name_zh { get; set; }
        public string name_en { get; set; }
        /// <summary>
        /// unit_value is an int, so a declared price with a fractional part cannot be carried
        /// without scaling.
        /// </summary>
        public int unit_value { get; set; }
        public int qty { get; set; }
        public string material { get; set; }
        public string usage { get; set; }
        public string hscode { get; set; }
        public string sale_url { get; set; }
        public string brand { get; set; }
        public string model { get; set; }
    }

    /// <summary>
    /// 新智慧下单返回
    /// </summary>
    public class turnEntity
    {
        /// <summary>
        /// Holds two separate status pairs, code with message and status with info.
        /// </summary>
        public int code { get; set; }
        public string message { get; set; }
        public Data data { get; set; }
        public int status { get; set; }
        public string info { get; set; }
    }
}
