/*
 * Spells a decimal number in Malay words, optionally as a ringgit-and-sen amount. It splits off
 * whole units and cents and spells each recursively, from billions down to single digits.
 */
using System;

namespace MIROVIA.Services.LY.Library
{
    /// <summary>
    /// 金额转马来文大写
    /// </summary>
    public static class NumberToWordsHelper
    {
        private static readonly string[] Ones = { "", "satu", "dua", "tiga", "empat", "lima", "enam", "tujuh", "lapan", "sembilan" };

        /// <summary>
        /// 数字转文字：language 为 "ml"（马来文）；type 为 1 时按金额读作 ringgit 与 sen
        /// </summary>
        public static string ToWords(decimal number, string language, int type)
        {
            if (language != "ml")
            {
                throw new ArgumentException("不支持的语言：" + language);
            }
            long whole = (long)Math.Floor(Math.Abs(number));
            // Cents are the fractional part times 100, rounded. For 1234.50 with type 1 the result
            // is ringgit seribu dua ratus tiga puluh empat dan sen lima puluh.
            int cents = (int)Math.Round((Math.Abs(number) - whole) * 100);
            string words = whole == 0 ? "kosong" : Words(whole);
            if (type == 1)
            {
                words = "ringgit " + words + (cents > 0 ? " dan sen " + Words(cents) : "");
            }
            // The sign goes before the ringgit prefix, so -5 with type 1 gives negatif ringgit
            // lima.
            return (number < 0 ? "negatif " : "") + words;
        }

        private static string Words(long n)
        {
            string[] scales = { "bilion", "juta", "ribu" };
            long[] sizes = { 1000000000, 1000000, 1000 };
            for (int i = 0; i < sizes.Length; i++)
            {
                if (n >= sizes[i])
                {
                    long head = n / sizes[i], rest = n % sizes[i];
                    // Only a single thousand takes the se- form: 1000 gives seribu, but 1000000
                    // gives satu juta.
                    string part = head == 1 && i == 2 ? "seribu" : Words(head) + " " + scales[i];
                    return rest == 0 ? part : part + " " + Words(rest);
                }
            }
            if (n >= 100)
            {
                string part = n / 100 == 1 ? "seratus" : Ones[n / 100] + " ratus";
                return n % 100 == 0 ? part : part + " " + Words(n % 100);
            }
            if (n >= 20)
            {
                return Ones[n / 10] + " puluh" + (n % 10 == 0 ? "" : " " + Ones[n % 10]);
            }
            if (n >= 10)
            {
                // 10 and 11 have their own words; other teens such as 12 give dua belas.
                return n == 10 ? "sepuluh" : n == 11 ? "sebelas" : Ones[n - 10] + " belas";
            }
            return Ones[n];
        }
    }
}
