/*
 * Nests Conditions and Response under the static ToolClass so callers can write ToolClass.Xxx.
 * Both inherit their namespace-level namesakes unchanged, except that Response.ReturnMsg calls the
 * base version and then returns the nested type.
 */
namespace MIROVIA.Services.LY.DAL.ToolClass
{
    /// <summary>
    /// 以 ToolClass.Xxx 书写的工具类型
    /// </summary>
    public static class ToolClass
    {
        /// <summary>
        /// 通用条件（同 DAL.ToolClass.Conditions）
        /// </summary>
        public class Conditions : global::MIROVIA.Services.LY.DAL.ToolClass.Conditions
        {
        }

        /// <summary>
        /// 接口返回结果（同 DAL.ToolClass.Response）
        /// </summary>
        public class Response : global::MIROVIA.Services.LY.DAL.ToolClass.Response
        {
            /// <summary>
            /// Hides the base method with new so that a chained call keeps the nested Response
            /// type; through a base-typed reference the base method runs instead.
            /// </summary>
            public new Response ReturnMsg(string msg, object data = null, int count = 0)
            {
                base.ReturnMsg(msg, data, count);
                return this;
            }
        }
    }
}
