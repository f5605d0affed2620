namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 应收明细
    /// </summary>
    public class ReceivableInfoModel
    {
        public long? Id { get; set; }
        public long? WayBillId { get; set; }
        public long? ContainerId { get; set; }
        public long StatementId { get; set; }
        public string WayBillNumber { get; set; }
        public string CurrencyName { get; set; }
        public string CurrencyNumber { get; set; }
        public string ExpenseTypeName { get; set; }
        public decimal Amount { get; set; }
        public decimal WriteOffAmount { get; set; }
        public string Remarks { get; set; }
        public string BillRemarks { get; set; }
        public string InsideNO { get; set; }
    }
}
