// Stand-in for ZXing.Net.Bindings.Windows.Compatibility, which is not served here: draws the module
// matrix that ZXing.Net encodes into a System.Drawing.Bitmap, with the content as text under 1D codes.
using System.Drawing;
using ZXing.Common;
using ZXing.Rendering;

namespace ZXing.Windows.Compatibility
{
    public class BitmapRenderer : IBarcodeRenderer<Bitmap>
    {
        public Color Foreground { get; set; } = Color.Black;
        public Color Background { get; set; } = Color.White;

        public Bitmap Render(BitMatrix matrix, BarcodeFormat format, string content)
            => Render(matrix, format, content, null);

        public Bitmap Render(BitMatrix matrix, BarcodeFormat format, string content, EncodingOptions? options)
        {
            bool is2D = format == BarcodeFormat.QR_CODE || format == BarcodeFormat.PDF_417
                || format == BarcodeFormat.AZTEC || format == BarcodeFormat.DATA_MATRIX || format == BarcodeFormat.MAXICODE;
            bool showText = options != null && !options.PureBarcode && !is2D && !string.IsNullOrEmpty(content);
            int textHeight = showText ? System.Math.Max(10, matrix.Height / 6) : 0;

            var bitmap = new Bitmap(matrix.Width, matrix.Height + textHeight);
            using (var graphics = Graphics.FromImage(bitmap))
            using (var foreground = new SolidBrush(Foreground))
            {
                graphics.Clear(Background);
                for (int y = 0; y < matrix.Height; y++)
                {
                    for (int x = 0; x < matrix.Width; x++)
                    {
                        if (matrix[x, y]) graphics.FillRectangle(foreground, x, y, 1, 1);
                    }
                }

                if (showText)
                {
                    // The font size here is three quarters of the text band height. ZXing.Net's
                    // own BitmapRenderer instead takes its font from a settable TextFont property.
                    using var font = new Font(FontFamily.GenericSansSerif, textHeight * 0.75f, GraphicsUnit.Pixel);
                    using var centered = new StringFormat { Alignment = StringAlignment.Center };
                    graphics.DrawString(content, font, foreground, new RectangleF(0, matrix.Height, matrix.Width, textHeight), centered);
                }
            }
            return bitmap;
        }
    }
}
