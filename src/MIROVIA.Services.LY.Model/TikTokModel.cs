namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// TikTok登录
    /// </summary>
    public class TikTokModel
    {
        public string Appid { get; set; }
        public string Secret { get; set; }
        /// <summary>
        /// 授权码
        /// </summary>
        public string Code { get; set; }
        public string access_token { get; set; }
        public string openid { get; set; }
    }

    /// <summary>
    /// TikTok令牌应答
    /// </summary>
    public class TikTokAccessTokenResponse
    {
        /// <summary>
        /// success 或 error
        /// </summary>
        public string message { get; set; }
        public TikTokAccessToken data { get; set; }
    }

    /// <summary>
    /// TikTok令牌
    /// </summary>
    public class TikTokAccessToken
    {
        public string access_token { get; set; }
        public string open_id { get; set; }
        public string description { get; set; }
    }

    /// <summary>
    /// Line登录
    /// </summary>
    public class LineModel
    {
        public string access_token { get; set; }
    }

    /// <summary>
    /// 第三方登录应用信息
    /// </summary>
    public class ThridPartySsoAppInfo
    {
        /// <summary>
        /// 平台：FaceBook、Line、TikTok
        /// </summary>
        public string Platform { get; set; }
        public string Appid { get; set; }
        public string RedirectUri { get; set; }
    }
}
