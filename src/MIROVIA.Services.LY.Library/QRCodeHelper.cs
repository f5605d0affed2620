/*
 * Renders text as a QR code with medium error correction, stretched to a size×size bitmap that the
 * caller owns.
 */
using System.Drawing;
using QRCoder;

namespace MIROVIA.Services.LY.Library
{
    /// <summary>
    /// 二维码
    /// </summary>
    public static class QRCodeHelper
    {
        /// <summary>
        /// 生成内容的二维码图片：size×size 像素，margin 大于 0 时四周留白
        /// </summary>
        public static Bitmap CreateQRCode(string content, int size, int margin)
        {
            using (QRCodeGenerator generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.M))
            using (Bitmap image = new QRCode(data).GetGraphic(System.Math.Max(1, size / data.ModuleMatrix.Count), Color.Black, Color.White, margin > 0))
            {
                return new Bitmap(image, size, size);
            }
        }
    }
}
