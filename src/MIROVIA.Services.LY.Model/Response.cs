namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 接口返回结果（code、msg、data、count）
    /// </summary>
    public class Response
    {
        public int code { get; set; }
        public string msg { get; set; }
        public object data { get; set; }
        public int count { get; set; }

        /// <summary>
        /// 设置返回信息：有数据或条数时为成功，否则为失败
        /// </summary>
        public Response ReturnMsg(string msg, object data = null, int count = 0)
        {
            this.msg = msg;
            this.data = data;
            this.count = count;
            this.code = data != null || count > 0 ? HttpResponseCode.Success : HttpResponseCode.Fail;
            return this;
        }
    }
}
