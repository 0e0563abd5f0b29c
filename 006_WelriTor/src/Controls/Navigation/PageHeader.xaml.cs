using System.Windows.Controls;

namespace WelriTor.Controls.Navigation
{
    /// <summary>
    /// The app name and page title at the top of every page; a page sets its DataContext to a
    /// PageModel.
    /// </summary>
    public partial class PageHeader : UserControl
    {
        public PageHeader()
        {
            InitializeComponent();
        }
    }
}
