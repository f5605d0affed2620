using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using QRCoder;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 二维码
    /// </summary>
    public static class QRCodeHelper
    {
        /// <summary>
        /// 生成二维码图片：size 为每模块像素数，margin 为静区模块数
        /// </summary>
        public static Bitmap CreateQRCode(string content, int size, int margin)
        {
            using (QRCodeGenerator generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.M))
            {
                Bitmap image = new QRCode(data).GetGraphic(System.Math.Max(1, System.Math.Min(size, 20)), Color.Black, Color.White, false);
                if (margin <= 0)
                {
                    return image;
                }
                int pad = margin * System.Math.Max(1, System.Math.Min(size, 20));
                Bitmap framed = new Bitmap(image.Width + 2 * pad, image.Height + 2 * pad);
                using (Graphics g = Graphics.FromImage(framed))
                {
                    g.Clear(Color.White);
                    g.DrawImage(image, pad, pad, image.Width, image.Height);
                }
                image.Dispose();
                return framed;
            }
        }
    }

    /// <summary>
    /// 图片与流
    /// </summary>
    public static class Flow
    {
        /// <summary>
        /// 图片转 base64（PNG）
        /// </summary>
        public static string ImgToBase64String(Bitmap image)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                image.Save(stream, ImageFormat.Png);
                return System.Convert.ToBase64String(stream.ToArray());
            }
        }
    }
}
