namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 客户
    /// </summary>
    public class CustomerModel : BaseModel
    {
        public long? Id { get; set; }
        public string Number { get; set; }
    }
}
