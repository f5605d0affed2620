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
    }
}
