/*
 * Row and filter for a marks query: a marks Number tied to a customer by id, number and name, with
 * the creation date as a string.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 唛头查询（按唛头号或客户）
    /// </summary>
    public class MarksModel : BaseModel
    {
        public long? Id { get; set; }
        public string Number { get; set; }
        public long? CustomerId { get; set; }
        public string CustomerNumber { get; set; }
        public string CustomerName { get; set; }
        public string CreateDate { get; set; }
    }
}
