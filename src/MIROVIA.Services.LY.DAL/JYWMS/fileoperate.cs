using System.IO;
using System.Web;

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
            path = (path ?? "").Replace('\\', Path.DirectorySeparatorChar);
            return Path.IsPathRooted(path) || HttpRuntime.AppDomainAppPath == null ? path : Path.Combine(HttpRuntime.AppDomainAppPath, path);
        }
    }
}
