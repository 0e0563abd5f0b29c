using System;
using System.IO;
using System.Windows.Media.Imaging;
using SolnoRen.BOL;
using SolnoRen.BOL.Interfaces;

namespace WelriTor.Class_Library.Utility
{
    /// <summary>
    /// Shrinks a chosen or captured photo for upload. Compose and Conversation create it by name.
    /// </summary>
    public class PhotoResizer : IPhotoResizer
    {
        private const int START_JPEG_QUALITY = 90;
        private const int JPEG_QUALITY_STEP = 10;

        public PhotoResizer()
        {
        }

        /// <summary>
        /// Decodes the photo, scales it to fit within the upload width and height keeping its shape
        /// (never enlarging it), and encodes it as JPEG, lowering the quality until the bytes are
        /// within the upload size or the lowest quality is reached.
        /// </summary>
        public byte[] ResizePhoto(Stream photoStream)
        {
            BitmapImage bitmapImage = new BitmapImage();
            bitmapImage.SetSource(photoStream);
            WriteableBitmap writeableBitmap = new WriteableBitmap(bitmapImage);

            double scale = Math.Min(1.0, Math.Min((double)AppSettings.MaxUploadPhotoWidth / writeableBitmap.PixelWidth, (double)AppSettings.MaxUploadPhotoHeight / writeableBitmap.PixelHeight));
            int targetWidth = Math.Max(1, (int)(writeableBitmap.PixelWidth * scale));
            int targetHeight = Math.Max(1, (int)(writeableBitmap.PixelHeight * scale));

            byte[] photoBytes;
            int quality = START_JPEG_QUALITY;
            do
            {
                using (MemoryStream jpegStream = new MemoryStream())
                {
                    writeableBitmap.SaveJpeg(jpegStream, targetWidth, targetHeight, 0, quality);
                    photoBytes = jpegStream.ToArray();
                }
                quality -= JPEG_QUALITY_STEP;
            }
            while (photoBytes.Length > AppSettings.MaxUploadPhotoSize && quality > 0);

            return photoBytes;
        }
    }
}
