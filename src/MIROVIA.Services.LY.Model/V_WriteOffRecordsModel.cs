namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 核销记录（T_AR_WRITEOFFRECORDS）
    /// </summary>
    public class V_WriteOffRecordsModel : BaseModel
    {
        public long? Id { get; set; }
        public long? SrcId { get; set; }
        public string SrcType { get; set; }
        /// <summary>
        /// 运单号
        /// </summary>
        public string Number { get; set; }
        /// <summary>
        /// 客户（派送公司核销时为派送公司Id）
        /// </summary>
        public long? CustomerId { get; set; }
        public decimal? WriteOffAmount { get; set; }
        public string WriteOffType { get; set; }
        public int? DisableStatus { get; set; }
        public string CreateDate { get; set; }
    }
}
