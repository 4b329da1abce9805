/*
 * Builds and manages the checkbox tree that picks menus in the user settings window.
 * BuildMenuRecursive turns a flat list of dynamic menu records into nested Expanders and bordered
 * checkboxes, and registers every checkbox in _menuCheckBoxes. Checking a parent cascades to its
 * subtree through SetChildrenChecked unless _suppressMenuCascade is set; select-all raises that
 * flag while it sets each box directly. The restricted option collapses and unchecks root menus
 * whose normalized names are missing from PackageProducts, and select-all re-runs that filter
 * afterwards.
 */
using Microsoft.Data.SqlClient;
using PuppeteerSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace alvatix
{
    public partial class UserSettingsWindow
    {
        private UIElement BuildMenuRecursive(dynamic currentMenu, List<dynamic> allMenus)
        {
            // Children are the records whose Parent equals this Key; leaving out a record that is
            // its own parent keeps that record from recursing into itself forever.
            var children = allMenus
                .Where(m => m.Parent == currentMenu.Key && m.Key != currentMenu.Key)
                .ToList();

            // A menu with children becomes an Expander with a header checkbox; a leaf becomes a
            // checkbox inside a padded Border. SetChildrenChecked and GetRootCheckBox recognize
            // exactly these two shapes. Both checkboxes carry the menu Key in Tag.
            if (children.Count > 0)
            {
                var expander = new Expander();
                var mainCheckBox = new CheckBox { Content = currentMenu.Name, Tag = currentMenu.Key };

                mainCheckBox.FontWeight = FontWeights.SemiBold;
                mainCheckBox.FontSize = 13.5;
                mainCheckBox.VerticalContentAlignment = VerticalAlignment.Center;

                expander.Header = mainCheckBox;
                expander.IsExpanded = false;
                expander.Margin = new Thickness(0, 4, 0, 4);
                // FindResource throws if no DarkExpander resource can be found.
                expander.Style = (Style)FindResource("DarkExpander");


                // The parent is registered before its children, so _menuCheckBoxes is filled in
                // depth-first pre-order.
                _menuCheckBoxes.Add(mainCheckBox);

                var childPanel = new StackPanel { Margin = new Thickness(25, 5, 5, 5) };
                foreach (var child in children)
                {
                    childPanel.Children.Add(BuildMenuRecursive(child, allMenus));
                }

                // The guard lets select-all set every box itself without each parent walking its
                // subtree again.
                mainCheckBox.Checked += (s, e) => { if (!_suppressMenuCascade) SetChildrenChecked(childPanel, true); };
                mainCheckBox.Unchecked += (s, e) => { if (!_suppressMenuCascade) SetChildrenChecked(childPanel, false); };

                expander.Content = childPanel;
                return expander;
            }
            else
            {
                var itemBorder = new Border { Padding = new Thickness(10, 5, 10, 5) };
                var itemCheckBox = new CheckBox { Content = currentMenu.Name, Tag = currentMenu.Key };

                itemCheckBox.VerticalContentAlignment = VerticalAlignment.Center;
                itemCheckBox.FontSize = 13;

                itemBorder.Child = itemCheckBox;

                _menuCheckBoxes.Add(itemCheckBox);
                return itemBorder;
            }
        }

        private void SetChildrenChecked(Panel panel, bool isChecked)
        {
            foreach (var b in panel.Children)
            {
                // Elements that are neither an Expander with a checkbox header, a Border holding a
                // checkbox, nor a Panel are skipped.
                if (b is Expander exp && exp.Header is CheckBox cb)
                {
                    cb.IsChecked = isChecked;
                    if (exp.Content is Panel childPanel)
                        SetChildrenChecked(childPanel, isChecked);
                }
                else if (b is Border bord && bord.Child is CheckBox subCb)
                {
                    subCb.IsChecked = isChecked;
                }
                else if (b is Panel p)
                {
                    SetChildrenChecked(p, isChecked);
                }
            }
        }

        private void ChkKisitli_Changed(object sender, RoutedEventArgs e)
        {

            // The flag lets code set the restricted checkbox without running the filter.
            if (_suppressKisitli) return;
            ApplyKisitliFilter();
        }

        private static string NormalizeMenuName(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            // Example: " Stok Yönetimi " becomes "stok yönetimi", then "stok yonetimi", and
            // finally "stokyonetimi" once the loop drops the space.
            s = s.Trim()
                 .ToLowerInvariant()
                 .Replace("ı", "i").Replace("ş", "s").Replace("ç", "c")
                 .Replace("ö", "o").Replace("ü", "u").Replace("ğ", "g");

            var sb = new System.Text.StringBuilder(s.Length);
            foreach (var ch in s)
            {
                // Spaces and punctuation are dropped; letters outside the six replacements are
                // kept as they are.
                if (char.IsLetterOrDigit(ch)) sb.Append(ch);

            }
            return sb.ToString();
        }

        private static CheckBox? GetRootCheckBox(FrameworkElement ctrl)
        {
            // Any other element shape gives null.
            if (ctrl is Expander ex && ex.Header is CheckBox cb1) return cb1;
            if (ctrl is Border br && br.Child is CheckBox cb2) return cb2;
            return null;
        }

        /// <summary>
        /// A root menu a restricted user may have: one named in the licence's package products.
        /// An empty product set disables hiding entirely, so the restricted option never
        /// collapses every root when no package names are known.
        /// </summary>
        private bool LisansliKokMu(string menuName)
        {
            // The set is rebuilt on every call; names that normalize to empty are skipped.
            var products = new HashSet<string>();
            foreach (var p in PackageProducts)
            {
                var n = NormalizeMenuName(p);
                if (n.Length > 0) products.Add(n);
            }
            return products.Count == 0 || products.Contains(NormalizeMenuName(menuName));
        }

        private void ApplyKisitliFilter()
        {
            // A null or unchecked box counts as off, so every root is shown.
            var enabled = ChkKisitli?.IsChecked == true;
            foreach (var r in _rootMenuControls)
            {
                // Turning the filter off makes hidden roots visible again but does not re-check
                // anything.
                var hideRoot = enabled && !LisansliKokMu(r.MenuName);

                r.El.Visibility = hideRoot ? Visibility.Collapsed : Visibility.Visible;

                if (hideRoot)
                {
                    // Hidden roots are also unchecked, with their whole subtree, so nothing
                    // under them can stay selected while out of view.
                    var rootCb = GetRootCheckBox(r.El);
                    if (rootCb != null) rootCb.IsChecked = false;
                    if (r.El is Expander ex && ex.Content is Panel childPanel)
                        SetChildrenChecked(childPanel, false);
                }
            }
        }
        private void ChkMenuSelectAll_Changed(object sender, RoutedEventArgs e)
        {

            if (_suppressMenuCascade) return;

            var isChecked = ChkMenuSelectAll.IsChecked == true;
            // The flag is cleared in finally, so an exception while setting boxes does not leave
            // cascading switched off.
            _suppressMenuCascade = true;
            try
            {
                foreach (var cb in _menuCheckBoxes)
                    cb.IsChecked = isChecked;
            }
            finally
            {
                _suppressMenuCascade = false;
            }
            // Select-all reaches the roots hidden for a restricted user too; the filter clears them.
            ApplyKisitliFilter();
        }


        /// <summary>
        /// Walks the visual tree depth-first and yields each matching element before its
        /// descendants; a null start yields nothing.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

    }
}
