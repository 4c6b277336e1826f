/*
 * Describes one positioned element of a barcode label design (text, barcode or image) as plain
 * properties, with defaults for placement, styling, barcode format and image source.
 */
namespace BelviTec.Models
{
    public class BarcodeDesignElement
    {
        /// <summary>
        /// A new GUID in "N" format (32 hex digits, no hyphens) is generated per instance, so
        /// elements created separately get distinct ids.
        /// </summary>
        public string Id { get; set; } = System.Guid.NewGuid().ToString("N");
        public string Type { get; set; } = "Text"; // Text, Barcode, Image
        public double X { get; set; } = 15;
        public double Y { get; set; } = 15;
        public double Width { get; set; } = 250;
        public double Height { get; set; } = 30;

        // Options
        public string Content { get; set; } = "Texte";
        public double FontSize { get; set; } = 12;
        public bool IsBold { get; set; } = false;
        public bool IsItalic { get; set; } = false;
        public double Rotation { get; set; } = 0; // 0, 90, 180, 270
        public bool FlipX { get; set; } = false;
        public bool FlipY { get; set; } = false;
        public string TextAlignment { get; set; } = "Center";
        public string ForegroundColor { get; set; } = "#1A1D1F";
        public string BackgroundColor { get; set; } = "Transparent";
        public string FontFamily { get; set; } = "Segoe UI";

        // Barcode configurations
        public string BarcodeFormat { get; set; } = "Code 128";
        public bool ShowBarcodeText { get; set; } = true;

        // Images
        public string ImageSourceType { get; set; } = "File"; // File, Url
        public string ImagePath { get; set; } = "";
    }
}
