namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 拼团查询
    /// </summary>
    public class PingTu : BaseModel
    {
    }

    /// <summary>
    /// 获得客户的微信二维码
    /// </summary>
    public class GetWxQRCode : BaseModel
    {
        public string CustomerId { get; set; }
    }
}
