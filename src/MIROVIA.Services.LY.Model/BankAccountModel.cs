namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 收款银行账户
    /// </summary>
    public class BankAccountModel : BaseModel
    {
        public long? Id { get; set; }
        /// <summary>
        /// 逗号分隔的账户Id
        /// </summary>
        public string Ids { get; set; }
        public string AccountName { get; set; }
        public string BankName { get; set; }
        public string AccountNo { get; set; }
        public string SwiftCode { get; set; }
        public string BankAddress { get; set; }
        public string Remarks { get; set; }
    }
}
