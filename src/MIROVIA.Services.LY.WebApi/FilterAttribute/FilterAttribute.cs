namespace MIROVIA.Services.LY.WebApi.FilterAttribute
{
    /// <summary>
    /// 过滤特性命名空间（控制器引用）
    /// </summary>
    internal static class FilterAttributeNamespace { }
}
