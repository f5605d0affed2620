namespace MIROVIA.Services.LY.Library
{
    /// <summary>
    /// 字符串与数值转换
    /// </summary>
    public static class StringHelper
    {
        /// <summary>
        /// 可空长整型转长整型，空为0
        /// </summary>
        public static long ToLong(long? value)
        {
            return value ?? 0;
        }

        /// <summary>
        /// 字符串转长整型，不是数字为0
        /// </summary>
        public static long ToLong(string value)
        {
            long result;
            return long.TryParse(value, out result) ? result : 0;
        }
    }
}
