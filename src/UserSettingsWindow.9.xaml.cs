using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace alvatix
{
    public partial class UserSettingsWindow : Window
    {
        public UserSettingsWindow()
        {
            InitializeComponent();

            // Binds XAML expressions against this window's own members.
            DataContext = this;
        }

        #region Searchable Combo Box Logic
        private void SearchableCombo_TextChanged(object sender, TextChangedEventArgs e)
        {
        }
        #endregion

        private void CmbDatabases_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void BtnRefreshMenus_Click(object sender, RoutedEventArgs e)
        {

        }

        private void TxtSearchUser_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void LstUsers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void BtnRefreshLicense_Click(object sender, RoutedEventArgs e)
        {
        }

        private void ChkShowPassive_Changed(object sender, RoutedEventArgs e)
        {
            RefreshUsersList();
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {

        }

        #region Parameters Panel Logic

        private void LstParamCategories_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void SortComboBoxItems(ComboBox cmb)
        {
            // Zero or one item needs no sorting and leaves the selection untouched.
            if (cmb == null || cmb.Items.Count <= 1) return;

            var selected = cmb.SelectedItem;
            // Only string items survive; any other item type is dropped by the rebuild.
            var sorted = cmb.Items.OfType<string>().OrderBy(i => i).ToList();
            
            cmb.Items.Clear();
            foreach (var i in sorted) cmb.Items.Add(i);
            
            // Clearing the items drops the selection, so it is set again by value. A string equal
            // to the old one is selected again.
            if (selected != null) cmb.SelectedItem = selected;
        }

        private void ChkKisitli_Changed(object sender, RoutedEventArgs e)
        {
            // Checked/Unchecked can fire while InitializeComponent is still loading the XAML,
            // before the named panels and boxes are assigned, so each handler exits or treats a
            // missing box as unchecked.
            if (PnlMenuPermissions == null) return;
            bool isAllowed = ChkKisitli != null && ChkKisitli.IsChecked == true;
            
            foreach (var child in PnlMenuPermissions.Children)
            {
                var cb = child as CheckBox;
                if (cb != null && cb != ChkKisitli && cb != ChkMenuSelectAll)
                {
                    // Collapsing only hides the boxes and leaves their IsChecked values as they
                    // were.
                    cb.Visibility = isAllowed ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        private void ChkMenuSelectAll_Changed(object sender, RoutedEventArgs e)
        {
            if (PnlMenuPermissions == null) return;
            bool isChecked = ChkMenuSelectAll != null && ChkMenuSelectAll.IsChecked == true;
            
            foreach (var child in PnlMenuPermissions.Children)
            {
                var cb = child as CheckBox;
                // Only visible boxes are changed, so menu boxes collapsed by ChkKisitli keep their
                // earlier state.
                if (cb != null && cb != ChkKisitli && cb != ChkMenuSelectAll && cb.Visibility == Visibility.Visible)
                {
                    cb.IsChecked = isChecked;
                }
            }
        }

        private void ChkDashSelectAll_Changed(object sender, RoutedEventArgs e)
        {
            if (PnlDashViewPermissions == null) return;
            bool isChecked = ChkDashSelectAll != null && ChkDashSelectAll.IsChecked == true;
            
            foreach (var child in PnlDashViewPermissions.Children)
            {
                var cb = child as CheckBox;
                // Unlike the menu panel, every box is set here whatever its visibility.
                if (cb != null && cb != ChkDashSelectAll)
                {
                    cb.IsChecked = isChecked;
                }
            }
        }

        private void ChkMobilDashSelectAll_Changed(object sender, RoutedEventArgs e)
        {
            if (PnlMobilDashPermissions == null) return;
            bool isChecked = ChkMobilDashSelectAll != null && ChkMobilDashSelectAll.IsChecked == true;
            
            foreach (var child in PnlMobilDashPermissions.Children)
            {
                var cb = child as CheckBox;
                if (cb != null && cb != ChkMobilDashSelectAll)
                {
                    cb.IsChecked = isChecked;
                }
            }
        }



        #endregion

        /// <summary>
        /// Expects the select-all box to sit in a DockPanel whose parent Panel holds the category's
        /// checkboxes. Any other nesting does nothing.
        /// </summary>
        private void ChkCategorySelectAll_Changed(object sender, RoutedEventArgs e)
        {
            var checkbox = sender as CheckBox;
            if (checkbox != null && checkbox.Parent is DockPanel dock)
            {
                var parentPanel = dock.Parent as Panel;
                if (parentPanel != null)
                {
                    foreach (var child in parentPanel.Children)
                    {
                        // The select-all box is recognised only by its caption text, so changing
                        // that text in the XAML makes it toggle itself too. A null Content throws
                        // here.
                        if (child is CheckBox cb && cb.Content.ToString() != "Tümünü Seç/Kaldır")
                        {
                            // Copies IsChecked as is, so a three-state null passes on to every
                            // box.
                            cb.IsChecked = checkbox.IsChecked;
                        }
                    }
                }
            }
        }

        private void BtnNewUser_Click(object sender, RoutedEventArgs e)
        {

        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {

        }

        private void RefreshUsersList()
        {
        }

        private void BtnResimSec_Click(object sender, RoutedEventArgs e)
        {

        }

        private void BtnResimKaldir_Click(object sender, RoutedEventArgs e)
        {

        }

        private void CmbUste_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void BtnCopySettings_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
