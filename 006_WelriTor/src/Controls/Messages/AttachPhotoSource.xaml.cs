/*
 * Presents three buttons for choosing where an attached photo comes from, and reports the choice
 * as a string through the single AttachPhotoSourceSelectedHandler event.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace WelriTor.Controls.Messages
{
    public partial class AttachPhotoSource : UserControl
    {
        public delegate void AttachPhotoSourceSelected(string selectedSource);
        public event AttachPhotoSourceSelected AttachPhotoSourceSelectedHandler;

        public AttachPhotoSource()
        {
            InitializeComponent();
        }

        private void btnCamera_Click(object sender, RoutedEventArgs e)
        {
            this.AttachPhotoSourceSelectedHandler("camera");
        }

        private void btnPictures_Click(object sender, RoutedEventArgs e)
        {
            this.AttachPhotoSourceSelectedHandler("pictures");
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // An empty string stands for cancel, so subscribers must read it as no source chosen.
            this.AttachPhotoSourceSelectedHandler("");
        }
    }
}
