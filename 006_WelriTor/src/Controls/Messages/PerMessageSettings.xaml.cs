/*
 * Edits the current account's delete-on-read and message time-to-live settings and hands the
 * result to its host through an event. Init loads the stored values into the checkbox, the TTL
 * text and the selection list. Tapping the TTL text opens a full-size selection overlay, and
 * tapping an entry stores that entry's numeric value and closes the overlay. Apply raises the
 * event with a new model built from the checkbox and the chosen TTL, while Cancel raises it with
 * null, so null marks a cancel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SolnoRen.Models;
using System.Windows.Input;
using SolnoRen.BOL;
using SolnoRen.Utility;
using SolnoRen.Models.User;
using System.Collections.Generic;
using SolnoRen.Models.Messages;
using Microsoft.Phone.Shell;
using System.Windows.Controls.Primitives;
using WelriTor.Controls.Utility;
using SolnoRen.BOL.Messages;

namespace WelriTor.Controls.Messages
{
    public partial class PerMessageSettings : UserControl
    {
        #region properties

        /// <summary>
        /// Holds the TTL value itself, not its list index. It is seeded from the account in
        /// LoadCurrentSettings and replaced by each tap in the selection list.
        /// </summary>
        private int _ttl_setting = 0;

        #endregion

        public delegate void SettingsWindowClosed(AccountSettingsViewModel accountSettingsModel);
        /// <summary>
        /// Apply and Cancel do nothing when no handler is attached.
        /// </summary>
        public event SettingsWindowClosed SettingsWindowClosedHandler;

        public PerMessageSettings()
        {
            InitializeComponent();
        }

        #region public methods

        public void Init()
        {
            LoadCurrentSettings();
        }

        #endregion 


        #region Load Existing Settings

        protected void LoadCurrentSettings()
        {
            var accountModel = SolnoRen.BOL.User.Account.GetCurrentAccount();

            // Only the exact string "1" counts as checked, so any other stored value shows
            // unchecked.
            this.cbDeleteOnRead.IsChecked = accountModel.deleteonread_setting == "1";

            List<MessageTtlModel> ttlMessageDropDownValues = MessageUtility.GetTtlDisplayList();

            _ttl_setting = accountModel.ttl_setting;
            // The stored TTL value is mapped to its position in the display list, and that one
            // index drives both the shown text and the list's preselected row.
            int ttlDisplayListIndex = MessageUtility.GetTtlDisplayListIndex(accountModel.ttl_setting);
            this.tbMessageTtl.Text = ttlMessageDropDownValues[ttlDisplayListIndex].ttl_display;

            lbKeyValueSelection.ItemsSource = MessageUtility.GetTtlDisplayList();
            lbKeyValueSelection.SelectedIndex = ttlDisplayListIndex;
        }

        #endregion

        #region Selection List

        private void tbSelectionValue_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The tapped TextBlock's parent Grid holds the raw TTL value as text in its first
            // child. Convert.ToInt32 turns it back into a number and throws FormatException if the
            // text is not numeric.
            Grid clickedItem = (Grid)((TextBlock)e.OriginalSource).Parent;
            string strSetting = ((TextBlock)clickedItem.Children[0]).Text;
            _ttl_setting = Convert.ToInt32(strSetting);

            List<MessageTtlModel> ttlMessageDropDownValues = MessageUtility.GetTtlDisplayList();
            borderKeyValueSelection.Visibility = System.Windows.Visibility.Collapsed;
            this.tbMessageTtl.Text = ttlMessageDropDownValues[MessageUtility.GetTtlDisplayListIndex(_ttl_setting)].ttl_display;
        }

        private void grdMessageTtlTextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            //give the focus back to the Info Grid so we don't see the select all textbox
            btnDummyFocusBottom.Focus();

            borderKeyValueSelection.Width = this.ActualWidth;
            // The overlay is 48 units taller than the control, and it is sized again on every open
            // so it follows the current layout.
            borderKeyValueSelection.Height = this.ActualHeight + 48;
            borderKeyValueSelection.Visibility = System.Windows.Visibility.Visible;
            txtKeyValueSelectionHeader.Text = "CHOOSE AN ITEM";
        }

        public bool HandleBackKeyPress()
        {
            // Returns true only when it closed the overlay, so the host can cancel the Back press.
            // Otherwise Back is left to the host.
            if (borderKeyValueSelection.Visibility == System.Windows.Visibility.Visible)
            {
                borderKeyValueSelection.Visibility = System.Windows.Visibility.Collapsed;
                return true;
            }

            return false;
        }
        #endregion

        private void btnApplySettings_Click(object sender, RoutedEventArgs e)
        {
            if (SettingsWindowClosedHandler != null)
            {
                var accountSettingsModel = new AccountSettingsViewModel();

                // The checkbox is nullable, so only an explicit true maps to "1"; false or null
                // gives "0".
                accountSettingsModel.deleteonread_setting = (this.cbDeleteOnRead.IsChecked == true
                                                            ? "1"
                                                            : "0");

                accountSettingsModel.ttl_setting = _ttl_setting;

                SettingsWindowClosedHandler(accountSettingsModel);
            }
        }

        private void btnCancelSettings_Click(object sender, RoutedEventArgs e)
        {
            if (SettingsWindowClosedHandler != null)
            {
                SettingsWindowClosedHandler(null);
            }
        }
    }
}
