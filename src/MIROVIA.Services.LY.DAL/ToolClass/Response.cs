/*
 * Carries the result of an API call. ReturnMsg sets all four fields at once and returns the same
 * instance.
 */
namespace MIROVIA.Services.LY.DAL.ToolClass
{
    /// <summary>
    /// 接口返回结果（code 0 成功，1 失败）
    /// </summary>
    public class Response
    {
        public int code { get; set; }
        public string msg { get; set; }
        public object data { get; set; }
        public int count { get; set; }

        /// <summary>
        /// 设置返回信息：信息含“成功”为成功，否则失败
        /// </summary>
        public Response ReturnMsg(string msg, object data = null, int count = 0)
        {
            // The code depends only on whether the message contains 成功. A null message gives code
            // 1.
            this.code = msg != null && msg.Contains("成功") ? 0 : 1;
            this.msg = msg;
            this.data = data;
            this.count = count;
            return this;
        }
    }
}
