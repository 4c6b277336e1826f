/*
 * Renders one barcode label template for a single print item into a 300 DPI PNG byte array using
 * WPF, with all work run on the application's dispatcher thread. RenderLabelToImage builds a
 * design canvas 300 units wide, with a height that follows the label's millimetre aspect ratio. It
 * places one clipped, flipped and rotated box per template element and fills it with text, a
 * generated barcode or an image. Text and barcode content first pass through
 * ReplaceBarcodeAttributes, which swaps tokens for article fields and the store name. Image
 * elements that cannot be loaded get drawn placeholder icons instead. The finished tree is laid
 * out, scaled to the label's pixel size, rendered and PNG-encoded, and any exception along the way
 * yields null.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using BelviTec.Helpers;
using BelviTec.Models;
using BelviTec.Views;

namespace BelviTec.Reports
{
    public partial class ReportService
    {
        /// <summary>
        /// Returns PNG bytes, or null when anything inside throws, including a missing
        /// Application.Current or a null article reached through token replacement. The caller must
        /// treat null as a failed label.
        /// </summary>
        private static byte[] RenderLabelToImage(BarcodePrintItem item, BarcodeTemplate template)
        {
            double designWidth = 300; // Fixed width in pixels for rendering
            // Declared outside the lambda but only assigned and read inside it.
            double designHeight;
            double labelWidthMm = template.LabelWidth;
            double labelHeightMm = template.LabelHeight;
            // Captured by the lambda; Dispatcher.Invoke is synchronous, so the value is set before
            // the return below reads it.
            byte[] result = null;

            try
            {
                // Ensure we run on the UI thread
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // Keeps the label's aspect ratio in design units; a 50 x 30 mm label gives 300
                    // * (30 / 50) = 180 units high.
                    designHeight = designWidth * (labelHeightMm / labelWidthMm);

                    // White root whose ClipToBounds cuts away any element part that extends past
                    // the label edge.
                    System.Windows.Controls.Border rootBorder = new System.Windows.Controls.Border
                    {
                        Width = designWidth,
                        Height = designHeight,
                        Background = System.Windows.Media.Brushes.White,
                        BorderThickness = new System.Windows.Thickness(0),
                        ClipToBounds = true
                    };

                    // Canvas gives absolute placement, so element X, Y, Width and Height are read
                    // directly as design units on the 300-unit-wide surface.
                    System.Windows.Controls.Canvas renderCanvas = new System.Windows.Controls.Canvas
                    {
                        Width = designWidth,
                        Height = designHeight,
                        Background = System.Windows.Media.Brushes.Transparent
                    };
                    rootBorder.Child = renderCanvas;

                    // Elements are added in list order, so with no ZIndex set, later elements draw
                    // on top of earlier ones.
                    foreach (BarcodeDesignElement el in template.Elements)
                    {
                        // Per-element box; ClipToBounds keeps content such as long text inside the
                        // element's own rectangle. A background string that GetColorBrush cannot
                        // parse renders black.
                        System.Windows.Controls.Border border = new System.Windows.Controls.Border
                        {
                            Width = el.Width,
                            Height = el.Height,
                            Background = el.BackgroundColor == "Transparent" ? System.Windows.Media.Brushes.Transparent : GetColorBrush(el.BackgroundColor),
                            ClipToBounds = true
                        };
                        // Position is the box's unrotated top-left corner relative to the label's
                        // top-left.
                        System.Windows.Controls.Canvas.SetLeft(border, el.X);
                        System.Windows.Controls.Canvas.SetTop(border, el.Y);

                        // The scale is added first, so a flip is applied before the rotation, and
                        // both turn around the box centre set just below. RenderTransform does not
                        // affect layout, so the box keeps its X/Y slot and only its drawing moves.
                        var tg = new System.Windows.Media.TransformGroup();
                        tg.Children.Add(new System.Windows.Media.ScaleTransform(el.FlipX ? -1 : 1, el.FlipY ? -1 : 1));
                        tg.Children.Add(new System.Windows.Media.RotateTransform(el.Rotation));
                        border.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
                        border.RenderTransform = tg;

                        // The grid stretches its child to the box size, so alignment settings on
                        // the text or image act within the element rectangle.
                        System.Windows.Controls.Grid internalGrid = new System.Windows.Controls.Grid();
                        border.Child = internalGrid;

                        // Type is compared exactly and case-sensitively; an unrecognised type
                        // leaves an empty box showing only its background.
                        if (el.Type == "Text")
                        {
                            // Kept to one line; text wider than the box is cut with an ellipsis
                            // rather than wrapped, and it is centred vertically.
                            System.Windows.Controls.TextBlock tb = new System.Windows.Controls.TextBlock
                            {
                                Text = ReplaceBarcodeAttributes(el.Content, item.Article),
                                FontSize = el.FontSize,
                                FontFamily = new System.Windows.Media.FontFamily(el.FontFamily),
                                FontWeight = el.IsBold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
                                FontStyle = el.IsItalic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal,
                                TextAlignment = ParseTextAlignment(el.TextAlignment),
                                Foreground = GetColorBrush(el.ForegroundColor),
                                TextWrapping = System.Windows.TextWrapping.NoWrap,
                                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
                            };
                            internalGrid.Children.Add(tb);
                        }
                        else if (el.Type == "Barcode")
                        {
                            // The barcode encodes the content after token replacement, so a
                            // template value of "{{barcode}}" encodes the article's Ugs value.
                            string barcodeContent = ReplaceBarcodeAttributes(el.Content, item.Article);
                            System.Windows.Controls.Image barcodeImage = new System.Windows.Controls.Image
                            {
                                Stretch = System.Windows.Media.Stretch.Uniform,
                                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                                VerticalAlignment = System.Windows.VerticalAlignment.Center
                            };
                            // Nearest-neighbour scaling keeps bar edges sharp when the small
                            // barcode bitmap is enlarged to 300 DPI instead of blurring them.
                            System.Windows.Media.RenderOptions.SetBitmapScalingMode(barcodeImage, System.Windows.Media.BitmapScalingMode.NearestNeighbor);
                            // Bars are always drawn in black whatever the element's foreground
                            // colour.
                            barcodeImage.Source = Helpers.BarcodeHelper.GenerateBarcode(barcodeContent, el.BarcodeFormat, el.ShowBarcodeText, "#000000");
                            internalGrid.Children.Add(barcodeImage);
                        }
                        else if (el.Type == "Image")
                        {
                            System.Windows.Controls.Image img = new System.Windows.Controls.Image
                            {
                                Stretch = System.Windows.Media.Stretch.Uniform,
                                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                                VerticalAlignment = System.Windows.VerticalAlignment.Center
                            };

                            // Source type is matched against fixed literal strings; any other
                            // value, including null, falls through to the element's own file path
                            // branch.
                            if (el.ImageSourceType == "Logo de la société")
                            {
                                string logoPath = SettingsService.Current.StoreLogoPath;
                                // A missing or empty path skips loading entirely and uses the
                                // placeholder.
                                if (!string.IsNullOrEmpty(logoPath) && File.Exists(logoPath))
                                {
                                    try
                                    {
                                        // OnLoad reads the whole file at EndInit, so the file is
                                        // not left open, and a damaged file throws here where the
                                        // catch below swaps in the placeholder.
                                        System.Windows.Media.Imaging.BitmapImage bmp = new System.Windows.Media.Imaging.BitmapImage();
                                        bmp.BeginInit();
                                        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                                        // The Uri constructor needs an absolute path; a relative
                                        // one throws and also ends in the placeholder.
                                        bmp.UriSource = new Uri(logoPath);
                                        bmp.EndInit();
                                        img.Source = bmp;
                                    }
                                    catch
                                    {
                                        img.Source = GetCompanyLogoPlaceholder();
                                    }
                                }
                                else
                                {
                                    img.Source = GetCompanyLogoPlaceholder();
                                }
                            }
                            else if (el.ImageSourceType == "Photo de l'article")
                            {
                                // Reads the article's photo path, so item.Article must not be null
                                // for this element type.
                                string photoPath = item.Article.ImagePath;
                                if (!string.IsNullOrEmpty(photoPath) && File.Exists(photoPath))
                                {
                                    try
                                    {
                                        System.Windows.Media.Imaging.BitmapImage bmp = new System.Windows.Media.Imaging.BitmapImage();
                                        bmp.BeginInit();
                                        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                                        bmp.UriSource = new Uri(photoPath);
                                        bmp.EndInit();
                                        img.Source = bmp;
                                    }
                                    catch
                                    {
                                        img.Source = GetArticlePhotoPlaceholder();
                                    }
                                }
                                else
                                {
                                    img.Source = GetArticlePhotoPlaceholder();
                                }
                            }
                            else
                            {
                                // Fallback branch for any other source type, using the path stored
                                // on the element itself.
                                if (!string.IsNullOrEmpty(el.ImagePath) && File.Exists(el.ImagePath))
                                {
                                    try
                                    {
                                        System.Windows.Media.Imaging.BitmapImage bmp = new System.Windows.Media.Imaging.BitmapImage();
                                        bmp.BeginInit();
                                        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                                        bmp.UriSource = new Uri(el.ImagePath);
                                        bmp.EndInit();
                                        img.Source = bmp;
                                    }
                                    catch
                                    {
                                        img.Source = GetFileImagePlaceholder();
                                    }
                                }
                                else
                                {
                                    img.Source = GetFileImagePlaceholder();
                                }
                            }
                            internalGrid.Children.Add(img);
                        }

                        // The box is added after its content is built; the canvas owns it from
                        // here on.
                        renderCanvas.Children.Add(border);
                    }

                    // Force layout before rendering
                    double dpiScale = 300.0 / 96.0;
                    // Millimetres to 300 DPI pixels: divide by 25.4 mm per inch, then multiply by
                    // 300 dots per inch.
                    double pixelWidth = (labelWidthMm / 25.4) * 300.0;
                    double pixelHeight = (labelHeightMm / 25.4) * 300.0;

                    // Layout is done in device-independent units (1/96 inch), so the 300 DPI pixel
                    // size is divided back by 300/96. Example: a 50 x 30 mm label is 590.55 x
                    // 354.33 px at 300 DPI, which arranges the root at about 188.98 x 113.39
                    // units.
                    // The 300-unit design canvas is scaled down to that layout size so it fills the bitmap.
                    double layoutScale = (pixelWidth / dpiScale) / designWidth;
                    // LayoutTransform, unlike RenderTransform, takes part in Measure and Arrange,
                    // so the scaled root occupies the full arranged rectangle.
                    rootBorder.LayoutTransform = new System.Windows.Media.ScaleTransform(layoutScale, layoutScale);
                    // The tree is never shown in a window, so it gets no layout pass of its own;
                    // without Measure, Arrange and UpdateLayout, sizes stay unset and the bitmap
                    // would render blank.
                    rootBorder.Measure(new System.Windows.Size(pixelWidth / dpiScale, pixelHeight / dpiScale));
                    rootBorder.Arrange(new System.Windows.Rect(0, 0, pixelWidth / dpiScale, pixelHeight / dpiScale));
                    rootBorder.UpdateLayout();

                    // Casting truncates, so the 50 x 30 mm example gives a 590 x 354 pixel bitmap.
                    // At 300 DPI, each layout unit covers 300/96 pixels, which matches the layout
                    // size chosen above.
                    System.Windows.Media.Imaging.RenderTargetBitmap rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
                        (int)pixelWidth,
                        (int)pixelHeight,
                        300.0,
                        300.0,
                        System.Windows.Media.PixelFormats.Pbgra32);

                    // Draws the root and all its children into the bitmap with premultiplied
                    // alpha; areas outside any element stay white from the root background.
                    rtb.Render(rootBorder);

                    // One PNG frame is created from the rendered bitmap and saved to memory, and
                    // the bytes are copied out before the stream is disposed.
                    System.Windows.Media.Imaging.PngBitmapEncoder encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
                    using (MemoryStream ms = new MemoryStream())
                    {
                        encoder.Save(ms);
                        result = ms.ToArray();
                    }
                });

                return result;
            }
            catch (Exception ex)
            {
                // The error is written only to the console, and the caller receives null instead
                // of an exception.
                System.Console.WriteLine($"Error rendering label: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Null, empty or "Transparent" give a transparent brush. Any string ColorConverter
        /// accepts, such as "#FF0000", "#80FF0000" (half-transparent red) or a named colour, gives
        /// a solid brush. Anything unparseable falls back to black.
        /// </summary>
        private static System.Windows.Media.Brush GetColorBrush(string hex)
        {
            try
            {
                if (string.IsNullOrEmpty(hex) || hex == "Transparent")
                {
                    return System.Windows.Media.Brushes.Transparent;
                }

                return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            }
            catch
            {
                return System.Windows.Media.Brushes.Black;
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "center", "Justify" or null all give Left.
        /// </summary>
        private static System.Windows.TextAlignment ParseTextAlignment(string align)
        {
            switch (align)
            {
                case "Center": return System.Windows.TextAlignment.Center;
                case "Right": return System.Windows.TextAlignment.Right;
                default: return System.Windows.TextAlignment.Left;
            }
        }

        /// <summary>
        /// Drawn 32 x 32 blue rounded square with a white glyph, used when the store logo cannot be
        /// loaded. A new drawing is built on each call, and Uniform stretch scales it to the
        /// element box.
        /// </summary>
        private static System.Windows.Media.ImageSource GetCompanyLogoPlaceholder()
        {
            System.Windows.Media.DrawingGroup group = new System.Windows.Media.DrawingGroup();
            using (System.Windows.Media.DrawingContext dc = group.Open())
            {
                dc.DrawRoundedRectangle(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(59, 130, 246)), null, new System.Windows.Rect(0, 0, 32, 32), 6, 6);
                dc.DrawGeometry(System.Windows.Media.Brushes.White, null, System.Windows.Media.Geometry.Parse("M 10,12 L 22,12 L 22,26 L 10,26 Z M 8,10 L 24,10 L 20,4 L 12,4 Z"));
            }
            return new System.Windows.Media.DrawingImage(group);
        }

        /// <summary>
        /// Green 32 x 32 placeholder used when the article photo is missing or fails to load.
        /// </summary>
        private static System.Windows.Media.ImageSource GetArticlePhotoPlaceholder()
        {
            System.Windows.Media.DrawingGroup group = new System.Windows.Media.DrawingGroup();
            using (System.Windows.Media.DrawingContext dc = group.Open())
            {
                dc.DrawRoundedRectangle(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129)), null, new System.Windows.Rect(0, 0, 32, 32), 6, 6);
                dc.DrawGeometry(System.Windows.Media.Brushes.White, null, System.Windows.Media.Geometry.Parse("M 6,24 L 12,16 L 18,22 L 26,12 L 28,24 Z M 9,10 A 3,3 0 1 1 9,9.99 Z"));
            }
            return new System.Windows.Media.DrawingImage(group);
        }

        /// <summary>
        /// Grey 32 x 32 placeholder used when the element's own image file is missing or fails to
        /// load.
        /// </summary>
        private static System.Windows.Media.ImageSource GetFileImagePlaceholder()
        {
            System.Windows.Media.DrawingGroup group = new System.Windows.Media.DrawingGroup();
            using (System.Windows.Media.DrawingContext dc = group.Open())
            {
                dc.DrawRoundedRectangle(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139)), null, new System.Windows.Rect(0, 0, 32, 32), 6, 6);
                dc.DrawGeometry(System.Windows.Media.Brushes.White, null, System.Windows.Media.Geometry.Parse("M 6,6 L 20,6 L 26,12 L 26,26 L 6,26 Z M 19,6 L 19,13 L 26,13 Z"));
            }
            return new System.Windows.Media.DrawingImage(group);
        }

        // Replaces template placeholders with the article's values and the store name
        private static string ReplaceBarcodeAttributes(string input, ArticleItem article)
        {
            // Empty or null input returns an empty string before the article is touched, so a null
            // article only throws when there is text to replace.
            if (string.IsNullOrEmpty(input)) return "";

            // Tokens are matched without regard to case. A null article field becomes an empty
            // string, and a null store name falls back to "BelviTec". Unknown tokens are left
            // unchanged.
            return input
                .Replace("{{name}}", article.Title ?? "", StringComparison.OrdinalIgnoreCase)
                .Replace("{{barcode}}", article.Ugs ?? "", StringComparison.OrdinalIgnoreCase)
                .Replace("{{cost}}", article.PurchasePriceLabel ?? "", StringComparison.OrdinalIgnoreCase)
                .Replace("{{price}}", article.SalePriceLabel ?? "", StringComparison.OrdinalIgnoreCase)
                .Replace("{{categories}}", article.Categories ?? "", StringComparison.OrdinalIgnoreCase)
                .Replace("{{unit}}", article.Unit ?? "", StringComparison.OrdinalIgnoreCase)
                .Replace("{{store}}", SettingsService.Current.StoreName ?? "BelviTec", StringComparison.OrdinalIgnoreCase);
        }
    }
}
