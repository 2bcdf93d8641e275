/*
 * Image is a report test point whose picture file is stored under the Assets key Image. Static
 * helpers load a picture file as an iTextSharp image, shrinking large files to JPEG first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using iTextSharp.text;
using Mirotix.Platform;

namespace Mirotix.Shared.Report.Version2 {
    [Preserve(AllMembers = true)]
    public class Image : TestPoint {
        /// <summary>
        /// The threshold counts 1000 bytes per kB, so files of 400,000 bytes or more are resized.
        /// </summary>
        private static int MIN_FILE_SIZE_FOR_REDUCTION_kB = 400;
        private static int IMAGE_JPEG_QUALITY = 90;
        public Image(Guid id, Dictionary<string, string> assets, DateTime time, Location location, string comment, IEnumerable<string> tags) : base(id, assets, time, location, comment, tags) {
        }
        public Image(XElement element) : base(element) {
        }
        public Image(Version1.Image image) : base(image) {
            this.Assets["Image"] = image.Filename;
        }
        /// <summary>
        /// Null when no Image asset has been set.
        /// </summary>
        public string FileName { 
            get {
                return this.Assets.ContainsKey("Image") ? this.Assets["Image"] : null;
            }
        }
        public static iTextSharp.text.Image Get(string path) {
            return iTextSharp.text.Image.GetInstance(path);
        }
        public static iTextSharp.text.Image GetReduced(string path, int maxWidth, int maxHeight) {
            FileInfo fileInfo = new FileInfo(path);
            // Example: a 520,000-byte file is at least 400,000 bytes, so it is resized to fit
            // maxWidth by maxHeight as a JPEG at quality 90, and the log shows 520 kB by integer
            // division.
            if (new FileInfo(path).Length < MIN_FILE_SIZE_FOR_REDUCTION_kB * 1000) {
                return iTextSharp.text.Image.GetInstance(path);
            }
            else {
                DateTime startTime = DateTime.Now;
                Console.WriteLine("[Reports] Image too big ({0:0} kB). Resizing.", fileInfo.Length / 1000);
                byte[] reducedImage = ImageUtilities.ResizeImage(path, maxWidth, maxHeight, "jpg", IMAGE_JPEG_QUALITY, true, true);
                Console.WriteLine("[Reports] Resized to {0:0} kB in {1:0.0} ms", reducedImage.Length / 1000, new TimeSpan(System.DateTime.Now.Ticks - startTime.Ticks).TotalMilliseconds);
                return iTextSharp.text.Image.GetInstance(reducedImage);
            }
        }
    }
}
