namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 到货快递
    /// </summary>
    public class ExpressModel : BaseModel
    {
        public long? Id { get; set; }
        public string ExpressNo { get; set; }
        public long? CustomerId { get; set; }
        public string Status { get; set; }
        public int? Pcs { get; set; }
        public decimal? Weight { get; set; }
        public string StorageDate { get; set; }
        public string CreateDate { get; set; }
    }
}
