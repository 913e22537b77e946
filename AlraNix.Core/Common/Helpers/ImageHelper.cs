/*
 * Loads, rotates, shrinks and encodes images with ImageSharp, and maps file names to an
 * ImageFormat. The stream overload of ResetImageOrientation applies the EXIF-based rotation, then
 * re-encodes the image into a new MemoryStream. ScaleImage uses one ratio for both sides, so the
 * aspect ratio is kept. Save and GetImageFormat both fall back to PNG for anything they do not
 * recognise.
 */
using AlraNix.Common.Enums;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Tiff;
using SixLabors.ImageSharp.Processing;
using System;
using System.IO;
using System.Linq;

namespace AlraNix.Common.Helpers
{
    public static class ImageHelper
    {
        public static MemoryStream ResetImageOrientation(Stream filestream)
        {
            var image = Image.Load(filestream);
            image.ResetImageOrientation();//回転対策

            var ms = new MemoryStream();
            // The output is JPEG whatever the input format was.
            image.Save(ms, SixLabors.ImageSharp.Formats.Jpeg.JpegFormat.Instance);
            // Rewound so the caller can read the encoded bytes from the start.
            ms.Position = 0;
            return ms;
        }

        /// <summary>Excifの回転を除去して画像を回転させる</summary>
        public static Image ResetImageOrientation(this Image image)
        {
            // Mutates the image in place and returns the same instance, unlike ScaleImage, which
            // clones.
            image.Mutate(s => s.AutoOrient());
            return image;
        }

        public static Image ScaleImage(this Image image, int maxWidth)
        {
            return ScaleImage(image, maxWidth, null);
        }

        /// <summary>画像を大きい場合に左側にあわせて小さくする。小さい場合は変化なし</summary>
        public static Image ScaleImage(this Image image, int maxWidth, int? maxHeight)
        {
            var ratioX = (double)maxWidth / image.Width;
            var ratioY = maxHeight.HasValue ? (double)maxHeight.Value / image.Height : 0;
            // Example: a 2000x1000 image with maxWidth 500 and maxHeight 400 gives ratioX 0.25 and
            // ratioY 0.4, so the ratio is 0.25 and the result is 500x250.
            var ratio = maxHeight.HasValue ? Math.Min(ratioX, ratioY) : ratioX;
            // The ratio is capped at 1 so smaller images are never enlarged.
            ratio = Math.Min(ratio, 1);

            // The cast truncates toward zero rather than rounding.
            var newWidth = (int)(image.Width * ratio);
            var newHeight = (int)(image.Height * ratio);

            // Clone leaves the source image unchanged and returns a resized copy.
            return image.Clone(s => s.Resize(newWidth, newHeight));
        }

        public static Image ScaleImage(this Stream filestream, int maxWidth, int? maxHeight)
        {
            return ScaleImage(Image.Load(filestream), maxWidth, maxHeight);
        }

        public static void Save(this Image image, Stream filestream, ImageFormat format)
        {
            switch (format)
            {
                case ImageFormat.Jpeg:
                    image.Save(filestream, new JpegEncoder());
                    break;
                case ImageFormat.Png:
                // Because default shares this branch, any unlisted format value is encoded as PNG.
                default:
                    image.Save(filestream, new PngEncoder());
                    break;
                case ImageFormat.Gif:
                    image.Save(filestream, new GifEncoder());
                    break;
                case ImageFormat.Bmp:
                    image.Save(filestream, new BmpEncoder());
                    break;
                case ImageFormat.Tiff:
                    image.Save(filestream, new TiffEncoder());
                    break;
            }
        }

        public static ImageFormat GetImageFormat(this string name)
        {
            // A dot at index 0, as in ".png", fails this test and falls through to PNG.
            if (!string.IsNullOrEmpty(name) && name.IndexOf(".", StringComparison.Ordinal) > 0)
            {
                // This takes everything after the first dot, so "a.b.jpg" yields "b.jpg" and maps
                // to PNG, as does "tif".
                var ext = name.Substring(name.IndexOf(".", StringComparison.Ordinal) + 1).ToLower();
                switch (ext)
                {
                    case "jpg":
                        return ImageFormat.Jpeg;
                    case "jpeg":
                        return ImageFormat.Jpeg;
                    case "gif":
                        return ImageFormat.Gif;
                    case "bmp":
                        return ImageFormat.Bmp;
                    case "tiff":
                        return ImageFormat.Tiff;
                    default:
                        return ImageFormat.Png;
                }
            }
            else
            {
                return ImageFormat.Png;
            }
        }
    }
}
