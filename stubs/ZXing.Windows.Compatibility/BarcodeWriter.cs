// Stand-in for ZXing.Net.Bindings.Windows.Compatibility, which is not served here: a barcode
// writer that renders ZXing.Net's encoded matrix into a System.Drawing.Bitmap.
namespace ZXing.Windows.Compatibility
{
    public class BarcodeWriter : BarcodeWriter<System.Drawing.Bitmap>
    {
        public BarcodeWriter()
        {
            Renderer = new BitmapRenderer();
        }
    }
}
