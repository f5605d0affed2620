namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 批量运单申报（发票）
    /// </summary>
    public class BatchWaybillDeclare : BaseModel
    {
    }
}
