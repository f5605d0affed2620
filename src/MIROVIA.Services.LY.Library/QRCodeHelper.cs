using System.Drawing;
using System.IO;
using QRCoder;

namespace MIROVIA.Services.LY.Library
{
    /// <summary>
    /// 二维码
    /// </summary>
    public static class QRCodeHelper
    {
        /// <summary>
        /// 生成内容的二维码图片：每模块 size 像素，margin 大于 0 时四周留白
        /// </summary>
        public static Bitmap CreateQRCode(string content, int size, int margin)
        {
            using (QRCodeGenerator generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.M))
            using (MemoryStream stream = new MemoryStream(new PngByteQRCode(data).GetGraphic(size, margin > 0)))
            using (Bitmap image = new Bitmap(stream))
            {
                return new Bitmap(image);
            }
        }
    }
}
