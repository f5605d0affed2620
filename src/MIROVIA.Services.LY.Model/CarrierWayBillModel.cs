namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 1小时达运单
    /// </summary>
    public class InOneHourModel : WayBillModel
    {
    }

    /// <summary>
    /// Flash Express 运单
    /// </summary>
    public class FlashExpressWayBillModel : WayBillModel
    {
    }

    /// <summary>
    /// Bsdexp 运单
    /// </summary>
    public class BsdexpWayBillModel : WayBillModel
    {
    }

    /// <summary>
    /// 绑大通运单
    /// </summary>
    public class BadatongWayBillModel : WayBillModel
    {
    }

    /// <summary>
    /// COMONE 运单
    /// </summary>
    public class ComoneWayBillModel : WayBillModel
    {
    }

    /// <summary>
    /// 白俄（Itdida）运单
    /// </summary>
    public class ItdidaWayBillModel : WayBillModel
    {
    }
}
