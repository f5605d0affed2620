/*
 * Holds a carrier tracking number together with the URL and local file name of its label PDF.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 承运商面单
    /// </summary>
    public class Printing
    {
        public string TrackNO { get; set; }
        public string PdfUrl { get; set; }
        public string localPdfFileName { get; set; }
    }
}
