/*
 * Describes a receiving bank account with audit fields; Id holds one nullable id, while Ids and
 * CompanyIds are text fields.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 收款银行账户（T_BD_BANKACCOUNT）
    /// </summary>
    public class BankAccountModel : BaseModel
    {
        public long? Id { get; set; }
        /// <summary>
        /// Id，逗号分隔
        /// </summary>
        public string Ids { get; set; }
        public string BankName { get; set; }
        public string AccountName { get; set; }
        public string Account { get; set; }
        public string SwiftCode { get; set; }
        /// <summary>
        /// A single string, not a list, despite the plural name.
        /// </summary>
        public string CompanyIds { get; set; }
        public long? CreaterId { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
    }
}
