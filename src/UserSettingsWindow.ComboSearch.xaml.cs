/*
 * Sorts a combo box's string items alphabetically while keeping its selection, and makes a
 * select-all checkbox copy its checked state to its sibling checkboxes.
 */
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
        #region Searchable Combo Box Logic
        private void SearchableCombo_TextChanged(object sender, TextChangedEventArgs e)
        {
        }
        #endregion

        #region Parameters Panel Logic

        private void SortComboBoxItems(ComboBox cmb)
        {
            if (cmb == null || cmb.Items.Count <= 1) return;

            var selected = cmb.SelectedItem;
            // OfType<string> keeps only string items, so only those are put back when the list is
            // rebuilt below.
            var sorted = cmb.Items.OfType<string>().OrderBy(i => i).ToList();
            
            // Clearing also clears the selection, which is why it was saved first and is reapplied
            // after the refill.
            cmb.Items.Clear();
            foreach (var i in sorted) cmb.Items.Add(i);
            
            if (selected != null) cmb.SelectedItem = selected;
        }

        #endregion

        private void ChkCategorySelectAll_Changed(object sender, RoutedEventArgs e)
        {
            var checkbox = sender as CheckBox;
            // Only acts when the checkbox sits in a DockPanel whose parent Panel holds the
            // category checkboxes.
            if (checkbox != null && checkbox.Parent is DockPanel dock)
            {
                var parentPanel = dock.Parent as Panel;
                if (parentPanel != null)
                {
                    foreach (var child in parentPanel.Children)
                    {
                        // Only the direct children of that panel are reached, and the select-all
                        // box is skipped by its label text.
                        if (child is CheckBox cb && cb.Content.ToString() != "Tümünü Seç/Kaldır")
                        {
                            // A null (indeterminate) state is copied as well.
                            cb.IsChecked = checkbox.IsChecked;
                        }
                    }
                }
            }
        }

        private void RefreshUsersList()
        {
        }

        private void CmbUste_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
    }
}
