namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 骏川运单
    /// </summary>
    public class JunChuanWayBillModel : BaseModel
    {
        public long? Id { get; set; }
        public string Number { get; set; }
    }
}
