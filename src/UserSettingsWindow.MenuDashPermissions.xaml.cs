/*
 * Builds the permission check boxes of the user settings window: a menu tree read from the
 * CALDEVAN_menu table, and two fixed dashboard card panels, one for desktop and one for mobile.
 * The select-all and per-item handlers keep each panel's select-all box in step with its items.
 * Two flags, _dashBulkToggling and _dashSelectAllSyncing, stop those handlers from re-entering one
 * another while one of them sets IsChecked in code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Data.SqlClient;

namespace alvatix
{
    public partial class UserSettingsWindow : Window
    {
        /// <summary>
        /// Rebuilds the menu permission panel on every call. Any failure, including a failed
        /// connection or query, is shown in a message box rather than thrown.
        /// </summary>
        private async Task PopulateMenuPermissionsAsync()
        {
            try
            {
                string? connectionString = GetConnectionString();
                // Without a connection string the method returns before anything is cleared, so
                // the panel keeps its previous content.
                if (string.IsNullOrEmpty(connectionString)) return;

                // The panel and both lookup collections are cleared together so a second call
                // leaves no boxes or root entries from the previous load.
                PnlMenuPermissions.Children.Clear();
                _menuCheckBoxes.Clear();
                _rootMenuControls.Clear();

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync();
                    // Rows are read into memory first, ordered by order_no then menu_name, so the
                    // tree can be built from the whole list. A null menu_name falls back to
                    // menu_key, and a null parent_key becomes an empty string.
                    var menus = new List<dynamic>();
                    string sqlM = "SELECT menu_key, menu_name, parent_key FROM CALDEVAN_menu ORDER BY order_no, menu_name";
                    using (SqlCommand cmd = new SqlCommand(sqlM, conn))
                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                        while (await reader.ReadAsync())
                            menus.Add(new { Key = reader.GetString(0), Name = reader.IsDBNull(1) ? reader.GetString(0) : reader.GetString(1), Parent = reader.IsDBNull(2) ? "" : reader.GetString(2) });

                    // A row is a root when its parent is empty (a null parent_key included) or the
                    // string "0". For example, rows with parents "", "0" and "sales" give two
                    // roots.
                    foreach (var root in menus.Where(m => string.IsNullOrEmpty(m.Parent) || m.Parent == "0"))
                    {
                        // Each root's UI comes from BuildMenuRecursive, which is given the full
                        // list. Roots keep the query order.
                        var rootUi = BuildMenuRecursive(root, menus);
                        PnlMenuPermissions.Children.Add(rootUi);
                        if (rootUi is FrameworkElement fe)
                            _rootMenuControls.Add((fe, (string)root.Name));
                    }

                    // ApplyKisitliFilter runs after every root is in the panel.
                    ApplyKisitliFilter();
                }
            }
            catch (Exception ex) { MessageBox.Show("Menüler yüklenirken hata: " + ex.Message); }
        }

        // Dashboard kartları, gruplarıyla. MenuKey, izin kutusunun Tag'inde ("dash_" + MenuKey),
        // CALDEVAN_parametreler'de (param_key) ve yetki JSON'unda (Dashboard.DashGorunum[].Key) geçer.
        private static readonly (string Grup, (string Ad, string MenuKey)[] Ogeler)[] DashGorunumGruplari =
        {
            ("CRM", new[]
            {
                ("Fırsatlar", "firsatlar"),
                ("Aktiviteler", "aktiviteler"),
                ("Teknik Servis", "teknik_servis"),
                ("Görevler", "gorevler"),
                ("Ziyaretler", "ziyaretler")
            }),
            ("Satış", new[]
            {
                ("Verilen Teklifler", "verilen_teklifler"),
                ("Alınan Siparişler", "alinan_siparisler"),
                ("Yapılan Satışlar", "yapilan_satislar"),
                ("Satış İrsaliyesi", "satis_irsaliyesi")
            }),
            ("Satın Alma", new[]
            {
                ("Verilen Siparişler", "verilen_siparisler"),
                ("Alış Faturaları", "alis_faturalari"),
                ("Alış İrsaliyesi", "alis_irsaliyesi")
            }),
            ("Finans ve Stok", new[]
            {
                ("Mevcut Stok Değeri", "mevcut_stok_degeri"),
                ("Kasalar", "kasalar"),
                ("Bankalar", "bankalar")
            })
        };

        // Mobil (v2) dashboard kartları. Anahtarlar "mobil_" ile başlar, çünkü iki panelin
        // kutuları aynı parametre anahtar alanına yazılır (GetCurrentParams).
        private static readonly (string Grup, (string Ad, string MenuKey)[] Ogeler)[] MobilV2DashGruplari =
        {
            ("CRM", new[]
            {
                ("Fırsatlar", "mobil_firsatlar"),
                ("Aktiviteler", "mobil_aktiviteler"),
                ("Teknik Servis", "mobil_teknik_servis"),
                ("Görevler", "mobil_gorevler"),
                ("Ziyaretler", "mobil_ziyaretler")
            }),
            ("Satış", new[]
            {
                ("Verilen Teklifler", "mobil_verilen_teklifler"),
                ("Alınan Siparişler", "mobil_alinan_siparisler"),
                ("Yapılan Satışlar", "mobil_yapilan_satislar"),
                ("Satış İrsaliyesi", "mobil_satis_irsaliyesi")
            }),
            ("Satın Alma", new[]
            {
                ("Verilen Siparişler", "mobil_verilen_siparisler"),
                ("Alış Faturaları", "mobil_alis_faturalari"),
                ("Alış İrsaliyesi", "mobil_alis_irsaliyesi")
            }),
            ("Finans ve Stok", new[]
            {
                ("Mevcut Stok Değeri", "mobil_mevcut_stok_degeri"),
                ("Kasalar", "mobil_kasalar"),
                ("Bankalar", "mobil_bankalar")
            })
        };

        /// <summary>
        /// Builds both dashboard panels synchronously and returns a completed task. An exception is
        /// swallowed, so if the first build throws, the mobile panel is not built.
        /// </summary>
        private Task PopulateDashboardPermissionsAsync()
        {
            try
            {
                BuildDashPermissionPanel(PnlDashViewPermissions, DashGorunumGruplari);
                BuildDashPermissionPanel(PnlMobilDashPermissions, MobilV2DashGruplari);
            }
            catch (Exception) { }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Clears the panel, then adds a heading and a wrapping row of check boxes for each group,
        /// with one box per card. For the desktop CRM group that is one heading and five boxes,
        /// tagged "dash_firsatlar" through "dash_ziyaretler".
        /// </summary>
        private void BuildDashPermissionPanel(Panel panel, (string Grup, (string Ad, string MenuKey)[] Ogeler)[] gruplar)
        {
            panel.Children.Clear();
            foreach (var (grup, ogeler) in gruplar)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = grup,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(147, 197, 253)),
                    Margin = new Thickness(0, 8, 0, 2)
                });
                var satir = new WrapPanel { Orientation = Orientation.Horizontal };
                foreach (var (ad, menuKey) in ogeler)
                {
                    // The prefix is added to keys that may already carry "mobil_", giving tags
                    // such as "dash_mobil_kasalar". Every box starts checked.
                    var cb = new CheckBox
                    {
                        Content = ad,
                        Tag = $"dash_{menuKey}",
                        IsChecked = true,
                        Margin = new Thickness(0, 4, 18, 4),
                        MinWidth = 210
                    };
                    cb.Checked += DashPermItem_Changed;
                    cb.Unchecked += DashPermItem_Changed;
                    satir.Children.Add(cb);
                }
                panel.Children.Add(satir);
            }
            SyncDashSelectAllState(panel);
        }

        /// <summary>
        /// Finds which panel owns the changed box by visual ancestry and re-syncs only that panel's
        /// select-all box.
        /// </summary>
        private void DashPermItem_Changed(object sender, RoutedEventArgs e)
        {
            // During a bulk toggle, each item change would otherwise trigger a full re-sync. The
            // select-all handler syncs once at the end instead.
            if (_dashBulkToggling) return;
            if (sender is not CheckBox cb) return;
            if (PnlDashViewPermissions != null && PnlDashViewPermissions.IsAncestorOf(cb))
                SyncDashSelectAllState(PnlDashViewPermissions);
            else if (PnlMobilDashPermissions != null && PnlMobilDashPermissions.IsAncestorOf(cb))
                SyncDashSelectAllState(PnlMobilDashPermissions);
        }

        /// <summary>
        /// Sets the select-all box to true when all boxes are checked, false when none are, and
        /// null otherwise; a box with null IsChecked counts as unchecked. With three boxes and two
        /// checked, both tests fail and the result is null.
        /// </summary>
        private void SyncDashSelectAllState(Panel panel)
        {
            var selectAll = ReferenceEquals(panel, PnlDashViewPermissions) ? ChkDashSelectAll
                          : ReferenceEquals(panel, PnlMobilDashPermissions) ? ChkMobilDashSelectAll
                          : null;
            if (selectAll == null) return;

            var boxes = FindVisualChildren<CheckBox>(panel).ToList();
            // With no boxes the select-all box is left as it is, since All over an empty list
            // would make both tests true.
            if (boxes.Count == 0) return;

            bool all = boxes.All(c => c.IsChecked == true);
            bool none = boxes.All(c => c.IsChecked != true);
            // The flag marks this change as coming from code, so the select-all handlers do not
            // push it back onto the items.
            _dashSelectAllSyncing = true;
            selectAll.IsChecked = all ? true : none ? false : null;
            _dashSelectAllSyncing = false;
        }

        /// <summary>
        /// Applies the desktop select-all state to every box in its panel. A null state counts as
        /// unchecked, so it clears all boxes.
        /// </summary>
        private void ChkDashSelectAll_Changed(object sender, RoutedEventArgs e)
        {
            if (_dashSelectAllSyncing || PnlDashViewPermissions == null) return;
            bool isChecked = ChkDashSelectAll.IsChecked == true;
            // Stays raised while the items are set, so DashPermItem_Changed skips its per-item
            // sync.
            _dashBulkToggling = true;
            foreach (var cb in FindVisualChildren<CheckBox>(PnlDashViewPermissions))
                cb.IsChecked = isChecked;
            _dashBulkToggling = false;
            // A single sync after the loop brings the select-all box to its final state.
            SyncDashSelectAllState(PnlDashViewPermissions);
        }

        /// <summary>
        /// Same steps as ChkDashSelectAll_Changed, for the mobile panel and ChkMobilDashSelectAll.
        /// </summary>
        private void ChkMobilDashSelectAll_Changed(object sender, RoutedEventArgs e)
        {
            if (_dashSelectAllSyncing || PnlMobilDashPermissions == null) return;
            bool isChecked = ChkMobilDashSelectAll.IsChecked == true;
            _dashBulkToggling = true;
            foreach (var cb in FindVisualChildren<CheckBox>(PnlMobilDashPermissions))
                cb.IsChecked = isChecked;
            _dashBulkToggling = false;
            SyncDashSelectAllState(PnlMobilDashPermissions);
        }
    }
}
