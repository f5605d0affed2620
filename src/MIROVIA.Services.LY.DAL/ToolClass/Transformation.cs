/*
 * Extension and static helpers that convert between JSON, DataTable, model lists and scalar values
 * for the DAL. JSON goes through Json.NET, and ToTable and EntityToDataTable let Json.NET's table
 * converter infer column types. DataTableToList fills models by reflection, so the F-prefixed
 * column names used by queries map onto model properties. On unparseable text the scalar
 * converters return 0, MinValue or false instead of throwing; the exception is ToInt, which throws
 * for numbers outside the int range.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MIROVIA.Services.LY.DAL.ToolClass
{
    /// <summary>
    /// 类型与格式转换
    /// </summary>
    public static class Transformation
    {
        /// <summary>
        /// JSON 转对象
        /// </summary>
        public static T ToObject<T>(this string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// 对象转 JSON（时间格式 yyyy-MM-dd HH:mm:ss）
        /// </summary>
        public static string ToJson(this object obj)
        {
            // The fixed format drops milliseconds and any time-zone offset, whereas ToJson1 keeps
            // Json.NET's default ISO 8601 output.
            return JsonConvert.SerializeObject(obj, new JsonSerializerSettings { DateFormatString = "yyyy-MM-dd HH:mm:ss" });
        }

        /// <summary>
        /// 对象转 JSON
        /// </summary>
        public static string ToJson1(this object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        /// <summary>
        /// JSON（数组或单个对象）转表；列的类型取首行的值，首行为整数而别的行有小数的列首行改为小数，小数才不被取整
        /// </summary>
        public static DataTable ToTable(this string json)
        {
            // Null, empty or whitespace input yields a table with no columns and no rows.
            if (string.IsNullOrWhiteSpace(json))
            {
                return new DataTable();
            }
            json = json.Trim();
            // A single object is wrapped in brackets so that both shapes parse as an array; text
            // that is not JSON makes JArray.Parse throw.
            JArray rows = JArray.Parse(json.StartsWith("[") ? json : "[" + json + "]");
            // Only the first row's integer-valued properties are candidates, and the list is taken
            // before any of their values are replaced.
            foreach (JProperty first in rows.Take(1).OfType<JObject>().SelectMany(r => r.Properties()).Where(p => p.Value.Type == JTokenType.Integer).ToList())
            {
                // For [{"a":1},{"a":2.5}] column a would be typed Int64 from the 1, and 2.5 would
                // lose its fraction. Replacing the first value with 1m makes the converter create
                // a decimal column instead.
                if (rows.OfType<JObject>().Any(r => r[first.Name] != null && r[first.Name].Type == JTokenType.Float))
                {
                    first.Value = new JValue(first.Value.Value<decimal>());
                }
            }
            return rows.ToObject<DataTable>();
        }

        /// <summary>
        /// 表转模型列表：列名为属性名或 F 加属性名（不分大小写）
        /// </summary>
        public static List<T> DataTableToList<T>(DataTable dt) where T : new()
        {
            List<T> list = new List<T>();
            PropertyInfo[] properties = typeof(T).GetProperties();
            foreach (DataRow row in dt.Rows)
            {
                T model = new T();
                foreach (PropertyInfo property in properties)
                {
                    // DataColumnCollection.Contains ignores case, so property Number matches a
                    // column Number or NUMBER first and otherwise FNUMBER.
                    string column = dt.Columns.Contains(property.Name) ? property.Name : "F" + property.Name;
                    // Read-only properties, columns found under neither name and DBNull cells are
                    // skipped, which leaves the property at whatever new T() set.
                    if (!property.CanWrite || !dt.Columns.Contains(column) || row[column] is DBNull)
                    {
                        continue;
                    }
                    // Nullable types are unwrapped because Convert.ChangeType cannot target them;
                    // for example, an Int64 cell 5 going into a long? property is converted to
                    // long 5.
                    Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    object value = row[column];
                    // DateTime cells going into string properties get the fixed format. Every
                    // other value goes through Convert.ChangeType, which throws when it cannot
                    // convert, for example text abc into an int property.
                    property.SetValue(model, type == typeof(string) && value is DateTime
                        ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss")
                        : Convert.ChangeType(value, type));
                }
                list.Add(model);
            }
            return list;
        }

        /// <summary>
        /// Null or unparseable text gives 0. Text that only parses as decimal is rounded to the
        /// nearest integer with ties to even, so 2.5 gives 2 and 3.5 gives 4. A decimal beyond the
        /// int range makes Convert.ToInt32 throw OverflowException.
        /// </summary>
        public static int ToInt(this object obj)
        {
            int result;
            decimal number;
            return obj == null ? 0 : int.TryParse(obj.ToString(), out result) ? result : decimal.TryParse(obj.ToString(), out number) ? Convert.ToInt32(number) : 0;
        }

        /// <summary>
        /// Parsing here and in the converters below uses the current culture's number and date
        /// formats; DBNull's empty ToString gives 0.
        /// </summary>
        public static decimal ToDecimal(this object obj)
        {
            decimal result;
            return obj != null && decimal.TryParse(obj.ToString(), out result) ? result : 0;
        }

        public static double ToDouble(this object obj)
        {
            double result;
            return obj != null && double.TryParse(obj.ToString(), out result) ? result : 0;
        }

        /// <summary>
        /// Null or unparseable values give DateTime.MinValue rather than an exception, so callers
        /// can test for that value.
        /// </summary>
        public static DateTime ToDate(this object obj)
        {
            DateTime result;
            return obj != null && DateTime.TryParse(obj.ToString(), out result) ? result : DateTime.MinValue;
        }

        /// <summary>
        /// True only for the text 1 or a case-insensitive true; 0, yes, null and anything else give
        /// false.
        /// </summary>
        public static bool ToBool(this object obj)
        {
            bool result;
            if (obj == null)
            {
                return false;
            }
            string text = obj.ToString();
            return text == "1" || (bool.TryParse(text, out result) && result);
        }

        /// <summary>
        /// DBNull counts as empty, and so does any value whose ToString is blank, such as
        /// whitespace.
        /// </summary>
        public static bool IsEmpty(this object obj)
        {
            return obj == null || obj is DBNull || string.IsNullOrWhiteSpace(obj.ToString());
        }

        public static string ToUrlDecode(this string str)
        {
            // Decodes %XX escapes and also turns + into a space.
            return HttpUtility.UrlDecode(str);
        }

        /// <summary>
        /// 模型列表转表
        /// </summary>
        public static DataTable EntityToDataTable<T>(List<T> list)
        {
            // Round-trips through JSON. A null list serializes to null, the deserializer returns
            // null for it, and ?? substitutes an empty table.
            return JsonConvert.DeserializeObject<DataTable>(JsonConvert.SerializeObject(list)) ?? new DataTable();
        }
    }
}
