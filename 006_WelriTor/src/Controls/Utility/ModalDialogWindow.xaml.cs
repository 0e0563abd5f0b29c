/*
 * A small modal panel whose only behaviour is showing caller-supplied text in tbModal.
 */
using System.Windows;
using System.Windows.Controls;

namespace WelriTor.Controls.Utility
{
    public partial class ModalDialogWindow : UserControl
    {
        public ModalDialogWindow()
        {
            InitializeComponent();
        }

        public void SetModalText(string modalText)
        {
            tbModal.Text = modalText;
        }
    }
}
