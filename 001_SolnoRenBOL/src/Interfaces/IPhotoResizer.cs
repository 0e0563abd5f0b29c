/*
 * Contract that turns a photo stream into the resized image's bytes.
 */
using System.IO;

namespace SolnoRen.BOL.Interfaces
{
    public interface IPhotoResizer
    {
        byte[] ResizePhoto(Stream photoStream); 
    }
}
