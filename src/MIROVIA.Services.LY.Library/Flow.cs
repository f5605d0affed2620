/*
 * Encodes an image as PNG into memory and returns the bytes as Base64 text, four characters for
 * every three bytes; the image is not disposed here.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace MIROVIA.Services.LY.Library
{
    /// <summary>
    /// 图片与流的转换
    /// </summary>
    public static class Flow
    {
        /// <summary>
        /// 图片转 PNG 的 Base64 字符串
        /// </summary>
        public static string ImgToBase64String(Image image)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                image.Save(stream, ImageFormat.Png);
                return Convert.ToBase64String(stream.ToArray());
            }
        }
    }
}
