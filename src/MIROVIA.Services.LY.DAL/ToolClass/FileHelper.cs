/*
 * Deletes the files directly in one folder whose last write time is older than the given number of
 * days. Subfolders are not touched, and a missing folder is ignored.
 */
using System;
using System.IO;
using MIROVIA.Services.LY.DAL.JYWMS;

namespace MIROVIA.Services.LY.DAL.ToolClass
{
    /// <summary>
    /// 文件目录
    /// </summary>
    public static class FileHelper
    {
        /// <summary>
        /// 删除目录下超过 days 天的文件（导出历史记录）
        /// </summary>
        public static void DeleteSpecialDirectoryData(string directory, int days)
        {
            string path = fileoperate.LocalPath(directory);
            if (!Directory.Exists(path))
            {
                return;
            }
            foreach (string file in Directory.GetFiles(path))
            {
                // For example, days 7 removes files last written more than seven days before now.
                if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-days))
                {
                    File.Delete(file);
                }
            }
        }
    }
}
