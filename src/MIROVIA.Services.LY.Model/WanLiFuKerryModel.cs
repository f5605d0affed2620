namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 万里孚：查询、推送、打印、轨迹条件
    /// </summary>
    public class WanLiFuModel : BaseModel
    {
        /// <summary>
        /// 运单Id（逗号分隔）
        /// </summary>
        public string Ids { get; set; }
        public string Number { get; set; }
        public string FTRACKNO { get; set; }
        /// <summary>
        /// 目的国（渠道产品列表）
        /// </summary>
        public string Country { get; set; }
    }

    /// <summary>
    /// 万里孚推送结果
    /// </summary>
    public class Root
    {
        /// <summary>
        /// These lower-case names are what the push reply is parsed into, so renaming them stops
        /// result_code and message from being filled.
        /// </summary>
        public int result_code { get; set; }
        public string message { get; set; }
    }

    /// <summary>
    /// Kerry 运单
    /// </summary>
    public class KerryWayBillModel : WayBillModel
    {
        public string PushDate { get; set; }
    }

    /// <summary>
    /// 亚翔快递运单
    /// </summary>
    public class ASIAExpressWayBillModel : WayBillModel
    {
        public string PushDate { get; set; }
    }
}

namespace MIROVIA.Services.LY.Model.Params
{
    /// <summary>
    /// 爱佛瑞运单
    /// </summary>
    public class AlfredWayBillModel : WayBillModel
    {
        public string PushDate { get; set; }
    }
}
