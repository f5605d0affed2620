namespace MIROVIA.Services.LY.DAL.ToolClass
{
    /// <summary>
    /// 控制器以 ToolClass.Conditions 写出的查询条件
    /// </summary>
    public class ToolClass
    {
        public class Conditions : global::MIROVIA.Services.LY.DAL.ToolClass.Conditions
        {
        }
    }
}
