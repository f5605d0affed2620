/*
 * Rounds nullable decimals to a given number of places, with halves going away from zero.
 */
using System;

namespace MIROVIA.Services.LY.Library
{
    /// <summary>
    /// 精度换算
    /// </summary>
    public static class AccuracyConvertHelper
    {
        /// <summary>
        /// 按小数位数四舍五入（空值仍为空）
        /// </summary>
        public static decimal? VConvert(decimal? value, int digits)
        {
            // Example: 2.345 at 2 digits gives 2.35, and -2.345 gives -2.35.
            return value == null ? (decimal?)null : Math.Round(value.Value, digits, MidpointRounding.AwayFromZero);
        }
    }
}
