/*
 * Turns a text value and a format name into a rendered ZXing barcode, either as a frozen WPF
 * BitmapImage or as PNG bytes. Both public methods first map the display name to a BarcodeFormat,
 * defaulting to Code 128. They then pass the text through GetValidStringForFormat so that
 * fixed-length and restricted-symbol formats get a payload they can encode. If encoding still
 * throws, each method retries once as Code 128 with the raw text, and returns null only if that
 * also fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using ZXing;
using ZXing.Common;
using ZXing.Windows.Compatibility;

namespace BelviTec.Helpers
{
    public static class BarcodeHelper
    {
        /// <summary>
        /// Ensures that the input string is properly formatted for the specified barcode format,
        /// keeping only the characters the format accepts and padding or cropping numeric payloads
        /// to the expected length to prevent ZXing FormatExceptions.
        /// </summary>
        private static string GetValidStringForFormat(string text, BarcodeFormat format)
        {
            // Both public methods return null on blank text before they call here.
            if (string.IsNullOrWhiteSpace(text)) return "123456";

            // Keep only numeric characters by default, unless it's Code 39 / QR Code / PDF417 which allow alphanumeric
            string numericOnly = new string(text.Where(char.IsDigit).ToArray());
            if (string.IsNullOrEmpty(numericOnly))
            {
                // Text with no digits at all, such as "abc", gets this payload, so EAN-13 would
                // then encode "1234567890120" after padding.
                numericOnly = "123456789012"; // Fallback numerical payload
            }

            switch (format)
            {
                case BarcodeFormat.EAN_13:
                    // Short input is right-padded with zeros and long input is cut to its first 13
                    // digits. For example, "12345" becomes "1234500000000", and a 15-digit value
                    // loses its last two digits.
                    if (numericOnly.Length < 13) numericOnly = numericOnly.PadRight(13, '0');
                    return numericOnly.Substring(0, 13);

                case BarcodeFormat.EAN_8:
                    if (numericOnly.Length < 8) numericOnly = numericOnly.PadRight(8, '0');
                    return numericOnly.Substring(0, 8);

                case BarcodeFormat.UPC_A:
                    if (numericOnly.Length < 12) numericOnly = numericOnly.PadRight(12, '0');
                    return numericOnly.Substring(0, 12);

                case BarcodeFormat.UPC_E:
                    if (numericOnly.Length < 8) numericOnly = numericOnly.PadRight(8, '0');
                    string upcE = numericOnly.Substring(0, 8);
                    // A first digit other than 0 or 1 is replaced, not shifted, so "98765432"
                    // becomes "08765432".
                    if (upcE[0] != '0' && upcE[0] != '1') upcE = "0" + upcE.Substring(1);
                    return upcE;

                case BarcodeFormat.CODABAR:
                    // Codabar keeps only digits and the letters A to D. If the first character is
                    // not a letter, "A" is prepended, and if the last is not one, "B" is appended.
                    // The result is then uppercased, so "12345" becomes "A12345B" and "a123"
                    // becomes "A123B".
                    string codabarRaw = new string(text.Where(c => char.IsDigit(c) || "ABCDabcd".Contains(c)).ToArray());
                    if (string.IsNullOrEmpty(codabarRaw)) codabarRaw = "A12345B";
                    if (!"ABCDabcd".Contains(codabarRaw[0])) codabarRaw = "A" + codabarRaw;
                    if (!"ABCDabcd".Contains(codabarRaw[codabarRaw.Length - 1])) codabarRaw += "B";
                    return codabarRaw.ToUpper();

                case BarcodeFormat.ITF:
                    // An odd digit count gets a trailing zero, so "12345" becomes "123450"; the
                    // length is not otherwise limited.
                    if (numericOnly.Length % 2 != 0) numericOnly += "0";
                    return numericOnly;

                default:
                    // Code 128, Code 39, Code 93, the 2D formats, MSI and Plessey receive the text
                    // unchanged. If ZXing rejects it, the caller's catch handles the exception.
                    return text;
            }
        }

        /// <summary>
        /// Generates a commercial barcode as a frozen WPF ImageSource (BitmapImage).
        /// </summary>
        public static BitmapImage? GenerateBarcode(string? text, string formatStr = "Code 128", bool showText = true, string foregroundColorHex = "#000000")
        {
            if (string.IsNullOrWhiteSpace(text)) return null;

            // The name must match exactly, including case and spacing. Anything unrecognized falls
            // to CODE_128.
            BarcodeFormat format = formatStr switch
            {
                "EAN-13" => BarcodeFormat.EAN_13,
                "EAN-8" => BarcodeFormat.EAN_8,
                "UPC-A" => BarcodeFormat.UPC_A,
                "UPC-E" => BarcodeFormat.UPC_E,
                "Code 39" => BarcodeFormat.CODE_39,
                "Code 93" => BarcodeFormat.CODE_93,
                "QR Code" => BarcodeFormat.QR_CODE,
                "PDF 417" => BarcodeFormat.PDF_417,
                "Aztec Code" => BarcodeFormat.AZTEC,
                "Data Matrix" => BarcodeFormat.DATA_MATRIX,
                "Codabar" => BarcodeFormat.CODABAR,
                "ITF (2 of 5)" => BarcodeFormat.ITF,
                "MSI" => BarcodeFormat.MSI,
                "Plessey" => BarcodeFormat.PLESSEY,
                _ => BarcodeFormat.CODE_128
            };

            // The colours are parsed while the writer is built, before the try block, so an
            // invalid foregroundColorHex throws to the caller instead of triggering the Code 128
            // retry. PureBarcode, which hides the printed text, is forced on for the four 2D
            // formats regardless of showText.
            var writer = new BarcodeWriter
            {
                Format = format,
                Renderer = new ZXing.Windows.Compatibility.BitmapRenderer
                {
                    Foreground = System.Drawing.ColorTranslator.FromHtml(foregroundColorHex),
                    Background = System.Drawing.ColorTranslator.FromHtml("#FFFFFF")
                },
                Options = new EncodingOptions
                {
                    Width = 300,
                    Height = 100,
                    Margin = 1,
                    PureBarcode = !showText || format == BarcodeFormat.QR_CODE || format == BarcodeFormat.PDF_417 || format == BarcodeFormat.AZTEC || format == BarcodeFormat.DATA_MATRIX
                }
            };

            try
            {
                string validPayload = GetValidStringForFormat(text, format);
                using (var bitmap = writer.Write(validPayload))
                {
                    using (var memory = new MemoryStream())
                    {
                        bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
                        memory.Position = 0;

                        BitmapImage bitmapImage = new BitmapImage();
                        bitmapImage.BeginInit();
                        bitmapImage.StreamSource = memory;
                        // OnLoad makes the BitmapImage read the whole stream during EndInit, which
                        // lets the MemoryStream be disposed on return. Freeze then makes the image
                        // read-only so it can be shared across threads.
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.EndInit();
                        bitmapImage.Freeze();
                        return bitmapImage;
                    }
                }
            }
            catch
            {
                try
                {
                    // The retry reuses the same writer and colours, switches to Code 128 and
                    // encodes the original text rather than the sanitized payload. Here showText
                    // still controls the label.
                    writer.Format = BarcodeFormat.CODE_128;
                    writer.Options.PureBarcode = !showText;
                    using (var bitmap = writer.Write(text))
                    {
                        using (var memory = new MemoryStream())
                        {
                            bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
                            memory.Position = 0;

                            BitmapImage bitmapImage = new BitmapImage();
                            bitmapImage.BeginInit();
                            bitmapImage.StreamSource = memory;
                            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                            bitmapImage.EndInit();
                            bitmapImage.Freeze();
                            return bitmapImage;
                        }
                    }
                }
                catch
                {
                    // Reached only when even Code 128 cannot encode the text.
                    return null;
                }
            }
        }

        /// <summary>
        /// Generates a barcode and returns the raw image bytes (PNG format) for PDF invoices.
        /// </summary>
        public static byte[]? GenerateBarcodeBytes(string? text, string formatStr = "Code 128", int width = 300, int height = 100, bool showText = true)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;

            BarcodeFormat format = formatStr switch
            {
                "EAN-13" => BarcodeFormat.EAN_13,
                "EAN-8" => BarcodeFormat.EAN_8,
                "UPC-A" => BarcodeFormat.UPC_A,
                "UPC-E" => BarcodeFormat.UPC_E,
                "Code 39" => BarcodeFormat.CODE_39,
                "Code 93" => BarcodeFormat.CODE_93,
                "QR Code" => BarcodeFormat.QR_CODE,
                "PDF 417" => BarcodeFormat.PDF_417,
                "Aztec Code" => BarcodeFormat.AZTEC,
                "Data Matrix" => BarcodeFormat.DATA_MATRIX,
                "Codabar" => BarcodeFormat.CODABAR,
                "ITF (2 of 5)" => BarcodeFormat.ITF,
                "MSI" => BarcodeFormat.MSI,
                "Plessey" => BarcodeFormat.PLESSEY,
                _ => BarcodeFormat.CODE_128
            };

            // No renderer is set here, so the foreground colour is not configurable. The requested
            // size is multiplied by five, so the default 300x100 produces a 1500x500 bitmap.
            var writer = new BarcodeWriter
            {
                Format = format,
                Options = new EncodingOptions
                {
                    Width = width * 5, // Multiply by 5 for crisp resolution when rendering at QuestPDF 96 DPI
                    Height = height * 5,
                    Margin = 1,
                    PureBarcode = !showText || format == BarcodeFormat.QR_CODE || format == BarcodeFormat.PDF_417 || format == BarcodeFormat.AZTEC || format == BarcodeFormat.DATA_MATRIX
                }
            };

            try
            {
                string validPayload = GetValidStringForFormat(text, format);
                using (var bitmap = writer.Write(validPayload))
                {
                    using (var memory = new MemoryStream())
                    {
                        bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
                        // ToArray copies the entire buffer regardless of the stream position, so
                        // no rewind is needed, unlike the BitmapImage path.
                        return memory.ToArray();
                    }
                }
            }
            catch
            {
                try
                {
                    writer.Format = BarcodeFormat.CODE_128;
                    // In this byte path, the Code 128 retry always omits the human-readable text,
                    // whatever showText was.
                    writer.Options.PureBarcode = true;
                    using (var bitmap = writer.Write(text))
                    {
                        using (var memory = new MemoryStream())
                        {
                            bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
                            return memory.ToArray();
                        }
                    }
                }
                catch
                {
                    // Reached when the Code 128 retry also fails.
                    return null;
                }
            }
        }
    }
}
