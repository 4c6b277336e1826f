/*
 * Produces square product photos on disk: it locates the subject, scales it into a fixed-size
 * canvas and saves the result as a uniquely named file under the user's application data folder.
 * SmartCropProductImage first tries ProcessAiBackgroundRemoval, which runs a lazily loaded ONNX
 * segmentation model to find and cut out the subject. If no model can be loaded, or anything
 * throws, it falls back to ExecuteStandardSmartCrop, which finds the subject by comparing pixels
 * with the average border colour. The model session is created once under a lock and shared by all
 * later calls. Each successful path returns the full path of the saved file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace BelviTec.Helpers
{
    /// <summary>
    /// Premium image processing helper that automatically centers product images,
    /// removes wide margins, and limits backgrounds to a clean studio white tone.
    /// Includes background removal using ONNX neural segmentation
    /// with fallback to border-colour based subject detection.
    /// </summary>
    public static class ImageProcessingHelper
    {
        /// <summary>
        /// Guards session creation so that concurrent first calls build only one InferenceSession.
        /// </summary>
        private static readonly object _sessionLock = new object();
        /// <summary>
        /// Once loaded, the session is kept for the life of the process; nothing here disposes or
        /// resets it.
        /// </summary>
        private static InferenceSession? _onnxSession;
        /// <summary>
        /// Set only when loading throws, after which GetOrCreateSession stops trying. A missing
        /// model file leaves it false, so later calls search the paths again.
        /// </summary>
        private static bool _onnxUnavailable = false;

        private static InferenceSession? GetOrCreateSession()
        {
            if (_onnxUnavailable) return null;
            if (_onnxSession != null) return _onnxSession;

            lock (_sessionLock)
            {
                // The unlocked reads keep the common path lock-free. This recheck inside the lock
                // stops a second thread from loading the model again after the first thread has
                // finished.
                if (_onnxSession != null) return _onnxSession;

                try
                {
                    string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                    // Candidates are tried in order, first beside the executable and then relative
                    // to the current directory, each with and without an Assets subfolder. The
                    // first file that exists wins.
                    string? modelPath = new[]
                    {
                        Path.Combine(baseDir, "Assets", "model.onnx"),
                        Path.Combine(baseDir, "model.onnx"),
                        Path.Combine(Directory.GetCurrentDirectory(), "Assets", "model.onnx"),
                        Path.Combine(Directory.GetCurrentDirectory(), "model.onnx")
                    }.FirstOrDefault(File.Exists);

                    if (modelPath != null)
                    {
                        var options = new SessionOptions
                        {
                            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL
                        };
                        _onnxSession = new InferenceSession(modelPath, options);
                        return _onnxSession;
                    }
                }
                catch (Exception)
                {
                    // Any load failure, such as an unreadable model file, disables the AI path for
                    // the rest of the process.
                    _onnxUnavailable = true;
                }
            }
            return null;
        }

        public static string SmartCropProductImage(string sourceFilePath, bool studioWhite = true, int targetSize = 600, bool useAi = true)
        {
            if (!File.Exists(sourceFilePath))
            {
                throw new FileNotFoundException("Fichier source introuvable", sourceFilePath);
            }

            // ProcessAiBackgroundRemoval already falls back to the standard crop when there is no
            // session. This catch therefore covers exceptions thrown during loading, inference or
            // saving. The AI path is always asked for an opaque result here.
            if (useAi)
            {
                try
                {
                    string aiResultPath = ProcessAiBackgroundRemoval(sourceFilePath, false, studioWhite, targetSize);
                    if (!string.IsNullOrEmpty(aiResultPath) && File.Exists(aiResultPath))
                    {
                        return aiResultPath;
                    }
                }
                catch (Exception)
                {
                    // Silently fallback to standard Smart Crop
                }
            }
            // Reached when useAi is false, when the AI path returned an empty or missing path, or
            // when it threw.
            return ExecuteStandardSmartCrop(sourceFilePath, studioWhite, targetSize);
        }

        /// <summary>
        /// The studioWhite flag matters only if this method falls back to ExecuteStandardSmartCrop;
        /// the AI result never gets the studio-white pass.
        /// </summary>
        public static string ProcessAiBackgroundRemoval(string sourceFilePath, bool transparent = false, bool studioWhite = true, int targetSize = 600)
        {
            var session = GetOrCreateSession();
            if (session == null)
            {
                return ExecuteStandardSmartCrop(sourceFilePath, studioWhite, targetSize);
            }

            using (Image img = Image.FromFile(sourceFilePath))
            {
                using (Bitmap origBmp = new Bitmap(img))
                {
                    int origW = origBmp.Width;
                    int origH = origBmp.Height;

                    // The model sees the whole image stretched to 320x320, so the aspect ratio is
                    // not kept. Mask coordinates are mapped back separately per axis through
                    // scaleX and scaleY.
                    using (Bitmap resizedInput = new Bitmap(320, 320, PixelFormat.Format32bppArgb))
                    {
                        using (Graphics gInput = Graphics.FromImage(resizedInput))
                        {
                            gInput.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            gInput.DrawImage(origBmp, 0, 0, 320, 320);
                        }

                        // NCHW layout: batch 1, then channels R, G, B, then rows, then columns.
                        var inputTensor = new DenseTensor<float>(new[] { 1, 3, 320, 320 });
                        float[] mean = { 0.485f, 0.456f, 0.406f };
                        float[] std = { 0.229f, 0.224f, 0.225f };

                        for (int y = 0; y < 320; y++)
                        {
                            for (int x = 0; x < 320; x++)
                            {
                                Color pixel = resizedInput.GetPixel(x, y);
                                // Each channel is scaled to 0..1 and then normalized as (v - mean)
                                // / std. A red value of 255 gives (1 - 0.485) / 0.229, about 2.25.
                                inputTensor[0, 0, y, x] = ((pixel.R / 255f) - mean[0]) / std[0];
                                inputTensor[0, 1, y, x] = ((pixel.G / 255f) - mean[1]) / std[1];
                                inputTensor[0, 2, y, x] = ((pixel.B / 255f) - mean[2]) / std[2];
                            }
                        }

                        // Uses the name "input.1" only if the model reports no inputs.
                        string inputName = session.InputNames.Count > 0 ? session.InputNames[0] : "input.1";
                        var inputs = new List<NamedOnnxValue>
                        {
                            NamedOnnxValue.CreateFromTensor(inputName, inputTensor)
                        };

                        using (IDisposableReadOnlyCollection<DisposableNamedOnnxValue> results = session.Run(inputs))
                        {
                            // Only the first output is used, read as [0, 0, y, x], so the model
                            // must produce a single-channel mask of at least 320x320.
                            var outputTensor = results.First().AsTensor<float>();

                            float minVal = float.MaxValue;
                            float maxVal = float.MinValue;
                            for (int y = 0; y < 320; y++)
                            {
                                for (int x = 0; x < 320; x++)
                                {
                                    float val = outputTensor[0, 0, y, x];
                                    if (val < minVal) minVal = val;
                                    if (val > maxVal) maxVal = val;
                                }
                            }
                            // The mask is min-max normalized over all its values, since raw
                            // outputs need not lie in 0..1. The 0.0001 floor keeps a flat mask
                            // from causing a division by zero.
                            float range = Math.Max(0.0001f, maxVal - minVal);

                            int minX = origW, minY = origH, maxX = 0, maxY = 0;
                            bool subjectFound = false;

                            double scaleX = 320d / origW;
                            double scaleY = 320d / origH;
                            // The subject search samples the original image every width / 160
                            // pixels in both directions. A 1600-pixel-wide image is checked every
                            // 10 pixels, so the box can fall short of the true edges by up to one
                            // step.
                            int step = Math.Max(1, origW / 160);

                            for (int y = 0; y < origH; y += step)
                            {
                                int ty = Math.Min(319, (int)(y * scaleY));
                                for (int x = 0; x < origW; x += step)
                                {
                                    int tx = Math.Min(319, (int)(x * scaleX));
                                    float rawVal = outputTensor[0, 0, ty, tx];
                                    float normalized = (rawVal - minVal) / range;
                                    // A normalized mask value above 0.4 counts as subject for the
                                    // bounding box.
                                    if (normalized > 0.4f)
                                    {
                                        if (x < minX) minX = x;
                                        if (x > maxX) maxX = x;
                                        if (y < minY) minY = y;
                                        if (y > maxY) maxY = y;
                                        subjectFound = true;
                                    }
                                }
                            }

                            // If no subject is found, or the box has zero width or height, the box
                            // becomes the central 80 percent of the image.
                            if (!subjectFound || minX >= maxX || minY >= maxY)
                            {
                                minX = (int)(origW * 0.1);
                                maxX = (int)(origW * 0.9);
                                minY = (int)(origH * 0.1);
                                maxY = (int)(origH * 0.9);
                            }

                            int subjectW = Math.Max(10, maxX - minX);
                            int subjectH = Math.Max(10, maxY - minY);

                            // The subject is fitted into 80 percent of the canvas and centred. For
                            // targetSize 600 and an 800x400 subject, scaleRatio is min(480/800,
                            // 480/400) = 0.6, giving 480x240 placed at (60, 180).
                            int maxDim = (int)(targetSize * 0.8);
                            double scaleRatio = Math.Min((double)maxDim / subjectW, (double)maxDim / subjectH);
                            int newW = Math.Max(1, (int)(subjectW * scaleRatio));
                            int newH = Math.Max(1, (int)(subjectH * scaleRatio));

                            int offsetX = (targetSize - newW) / 2;
                            int offsetY = (targetSize - newH) / 2;

                            using (Bitmap targetBmp = new Bitmap(targetSize, targetSize, PixelFormat.Format32bppArgb))
                            {
                                using (Graphics gOut = Graphics.FromImage(targetBmp))
                                {
                                    gOut.Clear(transparent ? Color.Transparent : Color.White);
                                    gOut.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                    gOut.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                                    gOut.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                                    using (Bitmap subjectBmp = new Bitmap(newW, newH, PixelFormat.Format32bppArgb))
                                    {
                                        for (int y = 0; y < newH; y++)
                                        {
                                            // Each output pixel is mapped back to one source pixel
                                            // by dividing by scaleRatio (nearest neighbour). The
                                            // mask value at that point becomes the pixel's alpha,
                                            // so mask edges give partial transparency.
                                            int srcY = Math.Min(origH - 1, minY + (int)(y / scaleRatio));
                                            int tY = Math.Min(319, (int)(srcY * scaleY));
                                            for (int x = 0; x < newW; x++)
                                            {
                                                int srcX = Math.Min(origW - 1, minX + (int)(x / scaleRatio));
                                                int tX = Math.Min(319, (int)(srcX * scaleX));
                                                float rawVal = outputTensor[0, 0, tY, tX];
                                                float normalized = (rawVal - minVal) / range;
                                                normalized = Math.Clamp(normalized, 0f, 1f);
                                                int alpha = (int)(normalized * 255f);

                                                // An alpha of 20 or less, under about 8 percent mask
                                                // strength, is made fully transparent, so faint mask
                                                // values leave no background behind.
                                                if (alpha > 20)
                                                {
                                                    Color origPixel = origBmp.GetPixel(srcX, srcY);
                                                    subjectBmp.SetPixel(x, y, Color.FromArgb(alpha, origPixel.R, origPixel.G, origPixel.B));
                                                }
                                                else
                                                {
                                                    subjectBmp.SetPixel(x, y, Color.FromArgb(0, 0, 0, 0));
                                                }
                                            }
                                        }
                                        // The cut-out is alpha-blended onto the cleared canvas, so
                                        // when transparent is false, semi-transparent edges blend
                                        // into white.
                                        gOut.DrawImage(subjectBmp, offsetX, offsetY);
                                    }
                                }

                                // The folder is created if absent. The timestamp plus six hex
                                // characters from a new Guid keep names distinct even within the
                                // same second.
                                string destDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BelviTec", "ProductPhotos");
                                Directory.CreateDirectory(destDir);
                                string ext = transparent ? "png" : "jpg";
                                string newFileName = $"prod_ai_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N").Substring(0, 6)}.{ext}";
                                string destPath = Path.Combine(destDir, newFileName);

                                // Only the PNG branch keeps the alpha channel; opaque output is
                                // saved as JPEG at quality 92.
                                if (transparent)
                                {
                                    targetBmp.Save(destPath, ImageFormat.Png);
                                }
                                else
                                {
                                    var jpegCodec = GetEncoder(ImageFormat.Jpeg);
                                    var jpegParams = new EncoderParameters(1);
                                    jpegParams.Param[0] = new EncoderParameter(Encoder.Quality, 92L);
                                    targetBmp.Save(destPath, jpegCodec, jpegParams);
                                }

                                return destPath;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Always produces an opaque JPEG at quality 90 with the same folder and naming scheme as
        /// the AI path, prefixed "prod_" instead of "prod_ai_".
        /// </summary>
        private static string ExecuteStandardSmartCrop(string sourceFilePath, bool studioWhite, int targetSize)
        {
            using (Image img = Image.FromFile(sourceFilePath))
            {
                using (Bitmap bmp = new Bitmap(img))
                {
                    Rectangle subjectBounds = DetectSubjectBounds(bmp);

                    int contentW = subjectBounds.Width;
                    int contentH = subjectBounds.Height;

                    // The crop is a square 1.2 times the subject's longer side, centred on the
                    // subject. Bounds (100, 50, 400x200) give maxDim 480, centre (300, 150) and
                    // crop (60, -90, 480, 480), so the square may reach past the image edges.
                    int maxDim = (int)Math.Round(Math.Max(contentW, contentH) * 1.2);
                    int cx = subjectBounds.X + contentW / 2;
                    int cy = subjectBounds.Y + contentH / 2;

                    int cropX = cx - maxDim / 2;
                    int cropY = cy - maxDim / 2;

                    using (Bitmap targetBmp = new Bitmap(targetSize, targetSize, PixelFormat.Format32bppArgb))
                    {
                        using (Graphics g = Graphics.FromImage(targetBmp))
                        {
                            g.Clear(Color.White);
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                            Rectangle destRect = new Rectangle(0, 0, targetSize, targetSize);
                            Rectangle srcRect = new Rectangle(cropX, cropY, maxDim, maxDim);
                            // The square source region is scaled to fill the whole targetSize
                            // canvas.
                            g.DrawImage(bmp, destRect, srcRect, GraphicsUnit.Pixel);
                        }

                        if (studioWhite)
                        {
                            ApplyStudioWhiteCorners(targetBmp);
                        }

                        string destDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BelviTec", "ProductPhotos");
                        Directory.CreateDirectory(destDir);

                        string newFileName = $"prod_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N").Substring(0, 6)}.jpg";
                        string destPath = Path.Combine(destDir, newFileName);

                        var encoder = GetEncoder(ImageFormat.Jpeg);
                        var encoderParams = new EncoderParameters(1);
                        encoderParams.Param[0] = new EncoderParameter(Encoder.Quality, 90L);

                        targetBmp.Save(destPath, encoder, encoderParams);
                        return destPath;
                    }
                }
            }
        }

        /// <summary>
        /// Estimates the subject's bounding box by treating the average border colour as
        /// background.
        /// </summary>
        private static Rectangle DetectSubjectBounds(Bitmap bmp)
        {
            int w = bmp.Width;
            int h = bmp.Height;

            long sumR = 0, sumG = 0, sumB = 0;
            int borderPixelCount = 0;

            // Each edge is sampled about 40 times, with a step of width / 40 or height / 40 and at
            // least 1. Corner pixels are counted in both loops.
            for (int x = 0; x < w; x += Math.Max(1, w / 40))
            {
                Color topPixel = bmp.GetPixel(x, 0);
                Color bottomPixel = bmp.GetPixel(x, h - 1);
                sumR += topPixel.R + bottomPixel.R;
                sumG += topPixel.G + bottomPixel.G;
                sumB += topPixel.B + bottomPixel.B;
                borderPixelCount += 2;
            }
            for (int y = 0; y < h; y += Math.Max(1, h / 40))
            {
                Color leftPixel = bmp.GetPixel(0, y);
                Color rightPixel = bmp.GetPixel(w - 1, y);
                sumR += leftPixel.R + rightPixel.R;
                sumG += leftPixel.G + rightPixel.G;
                sumB += leftPixel.B + rightPixel.B;
                borderPixelCount += 2;
            }

            int avgBorderR = (int)(sumR / Math.Max(1, borderPixelCount));
            int avgBorderG = (int)(sumG / Math.Max(1, borderPixelCount));
            int avgBorderB = (int)(sumB / Math.Max(1, borderPixelCount));

            int minX = w, minY = h, maxX = 0, maxY = 0;
            // The interior scan takes about 160 samples per axis.
            int scanStepX = Math.Max(1, w / 160);
            int scanStepY = Math.Max(1, h / 160);
            // A pixel counts as subject when its Euclidean RGB distance from the border average
            // exceeds 30. For example, pure white against a border averaging (240, 240, 240) gives
            // sqrt(3 * 15^2), about 26, and stays background.
            double threshold = 30.0;

            for (int y = 0; y < h; y += scanStepY)
            {
                for (int x = 0; x < w; x += scanStepX)
                {
                    Color pixel = bmp.GetPixel(x, y);
                    double dist = Math.Sqrt(Math.Pow(pixel.R - avgBorderR, 2) + Math.Pow(pixel.G - avgBorderG, 2) + Math.Pow(pixel.B - avgBorderB, 2));

                    if (dist > threshold)
                    {
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
                }
            }

            // Falls back to the central 80 percent when nothing differs from the border, or when
            // the box is narrower or shorter than 15 percent of the image. In a 1000x800 image, a
            // 100-pixel-wide box gives (100, 80, 800, 640).
            if (minX >= maxX || minY >= maxY || (maxX - minX) < w * 0.15 || (maxY - minY) < h * 0.15)
            {
                return new Rectangle((int)(w * 0.1), (int)(h * 0.1), (int)(w * 0.8), (int)(h * 0.8));
            }

            // Width and height are at least 10 pixels.
            return new Rectangle(minX, minY, Math.Max(10, maxX - minX), Math.Max(10, maxY - minY));
        }

        /// <summary>
        /// Whitens near-white pixels outside a central circle, pushing the outer background to pure
        /// white.
        /// </summary>
        private static void ApplyStudioWhiteCorners(Bitmap bmp)
        {
            int w = bmp.Width;
            int h = bmp.Height;
            // The radius comes from the width alone and is applied to square canvases here; on a
            // 600-pixel canvas it is 228.
            double radiusThreshold = w * 0.38;

            // Only every second pixel in each direction is tested. A match whitens its whole 2x2
            // block, with bounds checks for the last row and column when the size is odd.
            for (int y = 0; y < h; y += 2)
            {
                for (int x = 0; x < w; x += 2)
                {
                    double dist = Math.Sqrt(Math.Pow(x - w / 2.0, 2) + Math.Pow(y - h / 2.0, 2));
                    if (dist > radiusThreshold)
                    {
                        Color p = bmp.GetPixel(x, y);
                        // Only pixels with every channel above 200 are whitened; darker pixels
                        // past the radius, including parts of the subject, are left alone.
                        if (p.R > 200 && p.G > 200 && p.B > 200)
                        {
                            bmp.SetPixel(x, y, Color.White);
                            if (x + 1 < w) bmp.SetPixel(x + 1, y, Color.White);
                            if (y + 1 < h) bmp.SetPixel(x, y + 1, Color.White);
                            if (x + 1 < w && y + 1 < h) bmp.SetPixel(x + 1, y + 1, Color.White);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the installed encoder whose FormatID matches the format's Guid, or the first
        /// encoder if none matches.
        /// </summary>
        private static ImageCodecInfo GetEncoder(ImageFormat format)
        {
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageEncoders();
            foreach (var codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return codecs[0];
        }
    }
}
