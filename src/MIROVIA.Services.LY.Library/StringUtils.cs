using Newtonsoft.Json;

namespace MIROVIA.Services.LY.Library
{
    /// <summary>
    /// 字符串工具
    /// </summary>
    public static class StringUtils
    {
        /// <summary>
        /// 是否有非空白内容
        /// </summary>
        public static bool HasText(string str)
        {
            return !string.IsNullOrWhiteSpace(str);
        }

        /// <summary>
        /// 对象转 JSON 字符串
        /// </summary>
        public static string JsonToString(this object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        /// <summary>
        /// JSON 字符串转对象
        /// </summary>
        public static T ToObj<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
