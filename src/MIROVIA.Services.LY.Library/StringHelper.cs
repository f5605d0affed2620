/*
 * Converts nullable or database values to long and to string, treating null and DBNull as 0 or as
 * an empty string.
 */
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
        /// 转长整型，空或不能转换为0
        /// </summary>
        public static long ToLong(this object value)
        {
            decimal result;
            // Parses as decimal, then truncates, so "12.9" gives 12; a value beyond the long range
            // throws OverflowException.
            return value == null || value is System.DBNull || !decimal.TryParse(value.ToString(), out result) ? 0 : (long)result;
        }

        /// <summary>
        /// 转字符串，空为""
        /// </summary>
        public static string ToStr(this object value)
        {
            return value == null || value is System.DBNull ? "" : value.ToString();
        }
    }
}
