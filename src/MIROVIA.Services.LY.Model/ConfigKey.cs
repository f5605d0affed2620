/*
 * Names the appSettings keys as constants, and each string equals its member name. Callers look
 * values up through a constant instead of repeating the literal. The keys cover export and import
 * paths, file visit URLs, AES and signing keys for the public, scan and Alipay scan channels, and
 * hlbNumber.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// appSettings 配置键
    /// </summary>
    public static class ConfigKey
    {
        public const string ExportFilePath = "ExportFilePath";
        public const string ImportFilePath = "ImportFilePath";
        public const string OSSSrvFileVisitUrl = "OSSSrvFileVisitUrl";
        public const string OSSSrvFileVisitUrlForever = "OSSSrvFileVisitUrlForever";
        public const string aesKeyPublic = "aesKeyPublic";
        public const string aesKeyScan = "aesKeyScan";
        public const string aesKeyScanAliPay = "aesKeyScanAliPay";
        public const string signKeyPublic = "signKeyPublic";
        public const string signKeyScan = "signKeyScan";
        public const string signKeyScanAliPay = "signKeyScanAliPay";
        public const string hlbNumber = "hlbNumber";
    }
}
