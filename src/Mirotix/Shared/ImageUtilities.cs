using System;
using System.IO;
using SkiaSharp;

namespace Mirotix.Shared
{
    public static class ImageUtilities
    {
        /// <summary>
        /// Decodes the image at path, scales it to fit maxWidth by maxHeight and encodes it as
        /// format ("jpg"/"jpeg", "png" or "webp") at the given quality (0-100).
        /// </summary>
        /// <param name="keepAspectRatio">Scale both sides by one factor, so the image fits inside the box.</param>
        /// <param name="shrinkOnly">Never enlarge an image that already fits.</param>
        public static byte[] ResizeImage(string path, int maxWidth, int maxHeight, string format, int quality, bool keepAspectRatio, bool shrinkOnly)
        {
            using (var original = SKBitmap.Decode(path))
            {
                if (original == null)
                {
                    throw new InvalidDataException(string.Format("Cannot decode image \"{0}\"", path));
                }

                double scaleX = (double)maxWidth / original.Width;
                double scaleY = (double)maxHeight / original.Height;
                if (keepAspectRatio)
                {
                    scaleX = scaleY = Math.Min(scaleX, scaleY);
                }
                if (shrinkOnly)
                {
                    scaleX = Math.Min(scaleX, 1.0);
                    scaleY = Math.Min(scaleY, 1.0);
                }

                int width = Math.Max(1, (int)Math.Round(original.Width * scaleX));
                int height = Math.Max(1, (int)Math.Round(original.Height * scaleY));

                using (var resized = original.Resize(new SKImageInfo(width, height), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear)))
                using (var image = SKImage.FromBitmap(resized))
                using (var data = image.Encode(GetFormat(format), quality))
                {
                    return data.ToArray();
                }
            }
        }

        private static SKEncodedImageFormat GetFormat(string format)
        {
            switch ((format ?? "").TrimStart('.').ToLowerInvariant())
            {
                case "jpg":
                case "jpeg":
                    return SKEncodedImageFormat.Jpeg;
                case "png":
                    return SKEncodedImageFormat.Png;
                case "webp":
                    return SKEncodedImageFormat.Webp;
                default:
                    throw new ArgumentException(string.Format("Unsupported image format \"{0}\"", format), "format");
            }
        }
    }
}
