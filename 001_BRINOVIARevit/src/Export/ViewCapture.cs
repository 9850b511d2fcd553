using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace BRINOVIA.Revit.Export
{
    /// <summary>
    /// Captures one Revit VIEW to a PNG file using Revit's own image exporter
    /// (Document.ExportImage), made non-interactive so it can run over many views.
    ///
    /// ExportImage renders the model at the requested pixel size, so the result is
    /// sharp even at large widths. It runs on the Revit main thread.
    /// </summary>
    public static class ViewCapture
    {
        /// <summary>
        /// Capture <paramref name="view"/> to a PNG at <paramref name="destPng"/>,
        /// rendered at <paramref name="widthPx"/> pixels (clamped to 64..15000;
        /// Revit renders aspect-preserving). Must run on the Revit main thread.
        /// </summary>
        public static string Export(Document doc, View view, int widthPx, string destPng)
        {
            if (view == null) throw new InvalidOperationException("No view to capture.");
            if (!RevitUtil.IsImageable(view))
                throw new InvalidOperationException(
                    $"The view \"{view.Name}\" cannot be exported as an image.");

            // ExportImage writes beside FilePath using the view name; capture to a
            // temp dir then move to our destination so we control the final name.
            string dir = Path.Combine(Path.GetTempPath(),
                                      "brinovia-img-" + Guid.NewGuid().ToString("N").Substring(0, 10));
            Directory.CreateDirectory(dir);
            try
            {
                var opts = new ImageExportOptions
                {
                    ExportRange        = ExportRange.SetOfViews,
                    FilePath           = Path.Combine(dir, "brinovia"),   // Revit appends name
                    FitDirection       = FitDirectionType.Horizontal, // width drives size
                    ZoomType           = ZoomFitType.FitToPage,
                    PixelSize          = Math.Max(64, Math.Min(widthPx, 15000)),
                    HLRandWFViewsFileType = ImageFileType.PNG,
                    ShadowViewsFileType   = ImageFileType.PNG,
                    ImageResolution    = ImageResolution.DPI_150,
                };
                opts.SetViewsAndSheets(new List<ElementId> { view.Id });
                doc.ExportImage(opts);

                // Take the largest PNG/JPG the exporter produced in the temp dir.
                string produced = Directory.GetFiles(dir)
                    .Where(f => f.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                             || f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(f => new FileInfo(f).Length)
                    .FirstOrDefault();
                if (produced == null)
                    throw new InvalidOperationException(
                        $"Revit produced no image for \"{view.Name}\".");

                string outDir = Path.GetDirectoryName(destPng);
                if (!string.IsNullOrEmpty(outDir)) Directory.CreateDirectory(outDir);
                // File.Move fails when the target exists, so any earlier file at destPng is
                // removed first.
                if (File.Exists(destPng)) File.Delete(destPng);
                // The exporter may write JPG even though PNG was requested, so only a PNG is moved
                // as is; anything else is re-encoded so the destination always holds PNG data.
                if (produced.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                    File.Move(produced, destPng);
                else
                {   // JPG output — normalise to PNG.
                    // The image is disposed before the finally block runs, because Image.FromFile
                    // keeps the file locked and the temp folder could not be deleted otherwise.
                    using (Image img = Image.FromFile(produced))
                        img.Save(destPng, ImageFormat.Png);
                }
                return destPng;
            }
            finally
            {
                // Cleanup failures are swallowed so they never hide the export result or the
                // exception that is already propagating.
                try { Directory.Delete(dir, recursive: true); } catch { }
            }
        }

        /// <summary>
        /// Write a JPEG of the captured PNG at a (possibly) smaller width, at the
        /// given quality.
        /// </summary>
        public static string ToJpeg(string srcPng, int maxWidth, string destJpg, long quality = 88L)
        {
            using (Image img = Image.FromFile(srcPng))
            {
                int w = Math.Min(maxWidth, img.Width);
                // Height keeps the source aspect ratio and is at least 1 pixel; e.g. a 3000x2000
                // PNG with maxWidth 1200 gives 1200x800. A maxWidth above the source width keeps
                // the source size, so this never upscales.
                int h = Math.Max(1, (int)Math.Round(img.Height * (w / (double)img.Width)));
                using (var bmp = new Bitmap(w, h))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        // Transparent PNG areas would otherwise turn black once alpha is dropped,
                        // so the canvas starts white.
                        g.Clear(System.Drawing.Color.White);        // no alpha in JPEG
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(img, 0, 0, w, h);
                    }
                    ImageCodecInfo jpeg = ImageCodecInfo.GetImageEncoders()
                        .FirstOrDefault(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    // With no JPEG encoder found, the file is saved with default settings and the
                    // quality argument is ignored.
                    if (jpeg == null) { bmp.Save(destJpg, ImageFormat.Jpeg); return destJpg; }
                    using (var p = new EncoderParameters(1))
                    {
                        p.Param[0] = new EncoderParameter(Encoder.Quality, quality);
                        bmp.Save(destJpg, jpeg, p);
                    }
                }
            }
            return destJpg;
        }

        /// <summary>Pixel size of an image file.</summary>
        public static Size ImageSize(string path)
        {
            // Disposing releases the lock that Image.FromFile holds on the file.
            using (Image img = Image.FromFile(path)) return img.Size;
        }
    }
}
