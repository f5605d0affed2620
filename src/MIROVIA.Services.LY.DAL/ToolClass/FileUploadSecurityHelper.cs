/*
 * Checks an uploaded HttpPostedFile against an extension whitelist and derives a stored file name.
 * The string overload maps category names to extension lists through KindExtensions and passes
 * them to the array overload. The array overload rejects empty files and unlisted extensions and
 * builds the name with CleanFileName.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace MIROVIA.Services.LY.DAL.ToolClass
{
    /// <summary>
    /// 上传文件检查：扩展名白名单、安全文件名
    /// </summary>
    public static class FileUploadSecurityHelper
    {
        private static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" };

        /// <summary>
        /// 检查结果
        /// </summary>
        public class FileValidationResult
        {
            public bool IsValid { get; set; }
            public string ErrorMessage { get; set; }
            public string SafeFileName { get; set; }
            public string FileExtension { get; set; }
        }

        private static readonly Dictionary<string, string[]> KindExtensions = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "Image", ImageExtensions },
            { "Excel", new[] { ".xls", ".xlsx" } },
            { "pdf", new[] { ".pdf" } },
            { "All", ImageExtensions.Concat(new[] { ".xls", ".xlsx", ".pdf", ".doc", ".docx", ".txt", ".zip", ".mp4" }).ToArray() }
        };

        /// <summary>
        /// 按文件类别检查（Image、Excel、pdf、All，可用逗号组合）
        /// </summary>
        public static FileValidationResult ValidateFile(HttpPostedFile file, string fileType)
        {
            string[] none;
            // Category names are trimmed and matched case-insensitively. Unknown names add
            // nothing, so a fileType made only of unknown names rejects every file. For example,
            // "Image, pdf" allows the six image types and .pdf.
            return ValidateFile(file, (fileType ?? "").Split(',').SelectMany(k => KindExtensions.TryGetValue(k.Trim(), out none) ? none : new string[0]).ToArray());
        }

        /// <summary>
        /// 按扩展名白名单检查
        /// </summary>
        public static FileValidationResult ValidateFile(HttpPostedFile file, string[] allowedExtensions)
        {
            if (file == null || file.ContentLength == 0)
            {
                return new FileValidationResult { ErrorMessage = "文件为空" };
            }
            // The extension is lower-cased before matching, so .JPG passes as .jpg, and allowed
            // lists must be lower-case.
            string extension = Path.GetExtension(file.FileName ?? "").ToLowerInvariant();
            if (!allowedExtensions.Contains(extension))
            {
                return new FileValidationResult { ErrorMessage = "不允许上传该类型的文件：" + extension, FileExtension = extension };
            }
            // If cleaning leaves nothing, a dashless GUID becomes the name. For example,
            // "报表(1).xlsx" becomes "报表1.xlsx".
            string name = CleanFileName(Path.GetFileNameWithoutExtension(file.FileName));
            return new FileValidationResult
            {
                IsValid = true,
                FileExtension = extension,
                SafeFileName = (string.IsNullOrEmpty(name) ? Guid.NewGuid().ToString("N") : name) + extension
            };
        }

        /// <summary>
        /// 去掉路径和文件名中不允许的字符
        /// </summary>
        public static string CleanFileName(string fileName)
        {
            // Backslashes become slashes first so that GetFileName drops any folder part.
            string name = Path.GetFileName((fileName ?? "").Replace('\\', '/'));
            // Keeps word characters, dots, hyphens and CJK ideographs, then removes leading dots.
            return Regex.Replace(name, @"[^\w.\-\u4e00-\u9fa5]", "").TrimStart('.');
        }

        /// <summary>
        /// 文件类别
        /// </summary>
        public static class FileType
        {
            public const string PDF = "pdf";
        }
    }
}
