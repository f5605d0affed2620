// Stands in for the OCR service (appSettings OcrServiceUrl) that reads goods names off parcel photos: POST /ocr with {imageBase64}.
// The image is handed to Debian's tesseract-ocr (Chinese and English data), which does the reading.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace OutsideServices
{
    public static class Ocr
    {
        /// <summary>
        /// POST /ocr/ocr {imageBase64}: answers {code:0, msg, data:[{text}]}, one item per line tesseract read; code 1 when the image can't be read.
        /// </summary>
        public static Tuple<int, object> Handle(HttpListenerRequest request, string path, string body)
        {
            string file = Path.Combine(Path.GetTempPath(), "ocr_" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                File.WriteAllBytes(file, Convert.FromBase64String((string)JObject.Parse(body)["imageBase64"] ?? ""));
                ProcessStartInfo start = new ProcessStartInfo("tesseract", "\"" + file + "\" stdout -l chi_sim+eng --psm 6") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
                using (Process process = Process.Start(start))
                {
                    string text = process.StandardOutput.ReadToEnd();
                    string error = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        return Tuple.Create(200, (object)new { code = 1, msg = "识别失败：" + error.Trim(), data = new object[0] });
                    }
                    var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Select(l => new { text = l }).ToList();
                    return Tuple.Create(200, (object)new { code = 0, msg = "识别成功", data = lines });
                }
            }
            catch (FormatException)
            {
                return Tuple.Create(200, (object)new { code = 1, msg = "图片不是 base64", data = new object[0] });
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
