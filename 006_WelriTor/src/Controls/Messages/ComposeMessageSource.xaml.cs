/*
 * User control offering three buttons that choose where a new message's recipient comes from, and
 * it reports the choice through one event: each click handler raises ComposeSourceSelectedHandler
 * with a fixed string.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace WelriTor.Controls.Messages
{
    public partial class ComposeMessageSource : UserControl
    {
        /// <summary>
        /// The selected source is one of "solnorenfriends", "contacts", or empty for cancel.
        /// </summary>
        public delegate void ComposeSourceSelected(string selectedSource);
        /// <summary>
        /// Raised directly by every button handler without a null check, so a subscriber must be
        /// attached before any button is clicked.
        /// </summary>
        public event ComposeSourceSelected ComposeSourceSelectedHandler;

        public ComposeMessageSource()
        {
            InitializeComponent();
        }

        #region Control Events

        private void btnFriends_Click(object sender, RoutedEventArgs e)
        {
            //Notify caller
            ComposeSourceSelectedHandler("solnorenfriends");
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            //Notify caller
            ComposeSourceSelectedHandler("");
        }

        private void btnContacts_Click(object sender, RoutedEventArgs e)
        {
            //Notify caller
            ComposeSourceSelectedHandler("contacts");
        }



        #endregion

    }
}
