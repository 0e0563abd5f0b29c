/*
 * Lets the compose screen shrink a chosen photo through a supplied IPhotoResizer and return the
 * bytes synchronously through ProcessPhotoCompletedHandler.
 */
using System.IO;
using SolnoRen.BOL.Interfaces;

namespace SolnoRen.ViewModels.Messages
{
    public class ComposeViewModel : ViewModelBase
    {
        public delegate void ProcessPhotoCompleted(byte[] processedImageBytes);

        public event ProcessPhotoCompleted ProcessPhotoCompletedHandler;

        public ComposeViewModel()
        {
        }

        public override void Dispose()
        {
        }

        public void ResizePhoto(Stream photoStream, IPhotoResizer iPhotoResizer)
        {
            var resizedImageBytes = iPhotoResizer.ResizePhoto(photoStream);
            // Raised on the calling thread; with no subscriber the null delegate throws.
            ProcessPhotoCompletedHandler(resizedImageBytes);
        }
    }
}
