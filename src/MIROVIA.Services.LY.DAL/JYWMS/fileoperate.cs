/*
 * Maps stored paths to paths on this machine, resolving relative ones under the web application's
 * root. That mapping is used to delete files and to check that a path stays inside the configured
 * import directory.
 */
using System;
using System.IO;
using System.Web;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL.JYWMS
{
    /// <summary>
    /// 本地文件操作
    /// </summary>
    public class fileoperate
    {
        /// <summary>
        /// 删除本地文件（不存在时忽略）
        /// </summary>
        public static void DeleteFile(string path)
        {
            path = LocalPath(path);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// 本机文件路径：以 \ 拼接的路径换成本机的分隔符，相对路径从程序根目录算起
        /// </summary>
        public static string LocalPath(string path)
        {
            // Null becomes "", and backslashes become the platform's separator.
            path = (path ?? "").Replace('\\', Path.DirectorySeparatorChar);
            // Rooted paths are returned as they are, and so are all paths when there is no
            // application root.
            return Path.IsPathRooted(path) || HttpRuntime.AppDomainAppPath == null ? path : Path.Combine(HttpRuntime.AppDomainAppPath, path);
        }

        /// <summary>
        /// 文件是否在导入目录（ImportFilePath）之内
        /// </summary>
        public static bool InImportFolder(string path)
        {
            // A trailing separator is added so that a sibling folder such as "Import2" does not
            // pass as inside "Import". GetFullPath resolves ".." segments before the prefix test,
            // which ignores case.
            string root = Path.GetFullPath(LocalPath(ConfigHelper.GetConfigValue(ConfigKey.ImportFilePath))).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(LocalPath(path)).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
