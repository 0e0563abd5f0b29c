/*
 * Wraps a single text box where the user types either a username or a phone number. It exposes the
 * raw text and hands it to UIHelper to be split into those two values.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

using SolnoRen.Utility;

namespace WelriTor.Controls.UI
{
    public partial class UsernamePhoneInput : UserControl
    {
        public UsernamePhoneInput()
        {
            InitializeComponent();
        }

        #region Common Properties

        /// <summary>
        /// Reads and writes the text box directly, with no trimming or checks.
        /// </summary>
        public string UsernamePhone
        {
            get
            {
                return this.txtUsernamePhone.Text;
            }
            set
            {
                this.txtUsernamePhone.Text = value;
            }
        }

        #endregion

        #region Handle Username or Phone Entry

        /// <summary>
        /// Return username and phone as dictionary
        /// </summary>
        /// <returns>Dictionary object with "username" and "phone" keys</returns>
        public System.Collections.Generic.Dictionary<string, string> GetUsernameAndPhoneValues()
        {
            // Passes the text unchanged; how it is split is decided by
            // UIHelper.GetUsernameAndPhoneValues.
            return UIHelper.GetUsernameAndPhoneValues(this.txtUsernamePhone.Text);
        }

        #endregion
    }
}
