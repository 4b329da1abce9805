/*
 * Lets the user pick a company database from the stored configuration and then prepares and loads
 * the settings screen for it. The constructor folds the "Parametreler" category list into
 * collapsible groups and fills the database combo, selecting the first entry when nothing is
 * selected. Each database selection resets the chosen user and then, in order, ensures the
 * application tables, loads the menu and dashboard permissions, the code/name lookups and
 * departments, and finally the users. Lookup lists are bound by reflection to every ComboBox field
 * whose name ends in "Var", according to that name's suffix. Saved codes are put back on screen
 * through KodSec.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Data.SqlClient;
using System.Globalization;
using QRCoder;

namespace alvatix
{
    public partial class UserSettingsWindow : Window
    {
        private List<UserItem> _allUsers = new List<UserItem>();

        private readonly List<CheckBox> _menuCheckBoxes = new List<CheckBox>();

        public List<string> PackageProducts { get; set; } = new List<string>();

        public int RestrictedUserLimit { get; set; } = -1;
        public int LicensedUserLimit { get; set; } = -1;

        private readonly List<(FrameworkElement El, string MenuName)> _rootMenuControls = new();

        private string _fatCariRadioLoaded = "";
        private string _fatSeriRadioLoaded = "";

        /// <summary>
        /// Each list starts empty and is replaced as a whole by LoadDefaultLookupsAsync, so binding
        /// before a database is chosen gives empty combos rather than null sources.
        /// </summary>
        private List<KodAdItem> _lkDepolar    = new();
        private List<KodAdItem> _lkProjeler   = new();
        private List<KodAdItem> _lkSormlar    = new();
        private List<KodAdItem> _lkPersoneller = new();
        private List<KodAdItem> _lkTeslimTurleri = new();
        private List<KodAdItem> _lkOdemePlanlari = new();
        private List<KodAdItem> _lkDovizler   = new();
        private List<KodAdItem> _lkKapamaSekilleri = new();

        private string _currentResimBase64 = "";

        public UserSettingsWindow()
        {
            // InitializeComponent must run first because InitParamGroups reads the items of
            // LstParamCategories, which it creates.
            InitializeComponent();
            // With the window as DataContext, bindings can reach public members such as
            // PackageProducts and the user limits.
            DataContext = this;
            InitParamGroups();
            // The returned task is not awaited; the method runs synchronously and returns an
            // already completed task.
            InitializeAsync();
        }

        // ------------------------------------------------------------------
        // "Parametreler" sekmesi katlanabilir kategori listesi: Tag'i "grp"
        // ile başlayan öğeler kategori başlığıdır.
        // ------------------------------------------------------------------
        private static bool IsParamGroupHeader(ListBoxItem it)
            => ((it as FrameworkElement)?.Tag as string)?.StartsWith("grp") == true;

        private void ParamGroupHeader_Click(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops it from routing further, so only the group toggle
            // reacts to the click on a header.
            e.Handled = true;
            if (sender is not ListBoxItem header) return;
            // Only a header tagged exactly "grp:closed" opens; "grp:open" or any other "grp…" tag
            // is treated as open and closes.
            SetParamGroupOpen(header, (header as FrameworkElement)?.Tag as string == "grp:closed");
        }

        private void SetParamGroupOpen(ListBoxItem header, bool open)
        {
            header.Tag = open ? "grp:open" : "grp:closed";
            // Existing arrow glyphs and spaces are trimmed first so repeated toggles don't stack
            // prefixes: "▸  Genel" becomes "Genel", then "▾  Genel".
            var baseText = (header.Content?.ToString() ?? "").TrimStart('▸', '▾', ' ');
            header.Content = (open ? "▾  " : "▸  ") + baseText;
            var items = LstParamCategories.Items.OfType<ListBoxItem>().ToList();
            int start = items.IndexOf(header) + 1;
            for (int i = start; i < items.Count; i++)
            {
                // The scan stops at the next header, so only the items between this header and the
                // next one are shown or hidden.
                if (IsParamGroupHeader(items[i])) break; // sonraki grubun başlığı
                items[i].Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void InitParamGroups()
        {
            var items = LstParamCategories.Items.OfType<ListBoxItem>().ToList();
            // The selection is read before any group is collapsed, so the group holding it can be
            // found and left open.
            var selected = LstParamCategories.SelectedItem as ListBoxItem;
            for (int i = 0; i < items.Count; i++)
            {
                if (!IsParamGroupHeader(items[i])) continue;
                int start = i + 1;
                bool containsSelected = false;
                // The inner scan covers the same range SetParamGroupOpen will toggle: from the
                // header to the next header or the end of the list.
                for (int j = start; j < items.Count && !IsParamGroupHeader(items[j]); j++)
                    if (items[j] == selected) { containsSelected = true; break; }
                // Yalnızca seçili öğeyi içeren grup açık başlar.
                SetParamGroupOpen(items[i], containsSelected);
            }
        }

        private Task InitializeAsync()
        {
            LoadDatabases();
            // A database is selected only when none is selected yet, so an existing choice is
            // kept.
            if (CmbDatabases.Items.Count > 0 && CmbDatabases.SelectedIndex == -1) CmbDatabases.SelectedIndex = 0;
            return Task.CompletedTask;
        }

        // ------------------------------------------------------------------
        // Lookup verileri: her liste bir kez çekilip ilgili ComboBox'lara
        // Kod/Ad olarak bağlanır.
        // ------------------------------------------------------------------

        private static async Task<List<KodAdItem>> LookupCekAsync(string connStr, string sql, string etiket)
        {
            // Each call opens its own connection. The first column is read as the code and the
            // second as the display name, both converted to text with the invariant culture.
            var liste = new List<KodAdItem>();
            try
            {
                await using var conn = new SqlConnection(connStr);
                await conn.OpenAsync();
                await using var cmd = new SqlCommand(sql, conn);
                cmd.CommandTimeout = 30;
                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var rawKod = reader.IsDBNull(0) ? "" : Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture) ?? "";
                    var rawAd  = reader.IsDBNull(1) ? "" : Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture) ?? "";
                    // Rows with a null or empty code are skipped; an empty name falls back to the
                    // code, so " 5 " with a null name becomes Kod "5", Ad "5".
                    if (rawKod.Length == 0) continue;
                    liste.Add(new KodAdItem { Kod = rawKod.Trim(), Ad = string.IsNullOrWhiteSpace(rawAd) ? rawKod.Trim() : rawAd.Trim() });
                }
            }
            catch (Exception)
            {
                // Lookup hatası // diğer lookup'ları BLOKLAMAZIZ.
            }
            // On any failure the rows read so far are returned, possibly none, so one broken query
            // doesn't stop the other lookups.
            return liste;
        }

        private static void LookupBagla(ComboBox? cb, List<KodAdItem> kaynak)
        {
            if (cb is null) return;
            cb.DisplayMemberPath = "Ad";
            cb.SelectedValuePath = "Kod";
            cb.IsTextSearchEnabled = true;
            // A copy is bound so that KodSec inserting a placeholder into one combo's list changes
            // neither the shared lookup list nor other combos.
            cb.ItemsSource = new List<KodAdItem>(kaynak);
        }

        /// <summary>
        /// Returns "" for a null combo or an empty selection, never null.
        /// </summary>
        private static string Kod(ComboBox? cb) => cb?.SelectedValue?.ToString() ?? "";

        /// <summary>
        /// Index and stored code differ for the middle entries: index 1→1, 2→3, 3→2, and any other
        /// index (including -1 for none) →0.
        /// </summary>
        private static int EvrakYetkiKod(ComboBox? cb) => cb?.SelectedIndex switch
        {
            1 => 1, 2 => 3, 3 => 2, _ => 0
        };

        private static void EvrakYetkiSec(ComboBox? cb, JsonElement el)
        {
            if (cb is null) return;
            // Inverse of EvrakYetkiKod: stored 3 selects index 2 and stored 2 selects index 3;
            // unknown values select index 0.
            cb.SelectedIndex = JsonIntTolerant(el, 0) switch
            {
                1 => 1, 3 => 2, 2 => 3, _ => 0
            };
        }

        private static void KodSec(ComboBox? cb, string deger)
        {
            if (cb is null) return;
            deger = (deger ?? "").Trim();
            // An empty or whitespace value clears the selection instead of searching.
            if (deger.Length == 0) { cb.SelectedValue = null; return; }

            // When the combo was never bound to a List<KodAdItem>, an empty one is attached so a
            // placeholder can still be added.
            var kaynak = cb.ItemsSource as List<KodAdItem>;
            if (kaynak is null)
            {
                kaynak = new List<KodAdItem>();
                cb.DisplayMemberPath = "Ad";
                cb.SelectedValuePath = "Kod";
                cb.ItemsSource = kaynak;
            }

            // A case-insensitive code match is tried first; if none is found and the value is an
            // integer, codes are compared numerically, so "05" selects an item with Kod "5".
            var bulunan = kaynak.FirstOrDefault(x => string.Equals(x.Kod, deger, StringComparison.OrdinalIgnoreCase))
                       ?? (int.TryParse(deger, out var sayi) ? kaynak.FirstOrDefault(x => int.TryParse(x.Kod, out var k) && k == sayi) : null);

            if (bulunan is null)
            {
                // An unknown saved code is kept as a visible "(listede yok)" entry at the top, so
                // selecting it does not silently drop the stored value.
                bulunan = new KodAdItem { Kod = deger, Ad = deger + "  (listede yok)" };
                kaynak.Insert(0, bulunan);
                // List<T> raises no change notifications, so the source is detached and reattached
                // to make the combo show the inserted item.
                cb.ItemsSource = null; cb.ItemsSource = kaynak; // yeniden bağla
            }
            cb.SelectedValue = bulunan.Kod;
        }

        /// <summary>
        /// Depo/Proje/Sorm/Personel/Teslim/Odeme_Plan/Doviz lookup listelerini çeker ve
        /// varsayılan seçim kutularına bağlar.
        /// </summary>
        private async Task LoadDefaultLookupsAsync()
        {
            try
            {
                var connStr = GetConnectionString();
                // With no connection string, the previous lists and bindings stay as they were.
                if (string.IsNullOrEmpty(connStr)) return;

                // The queries run one after another; a failing one leaves only its own list empty.
                _lkDepolar       = await LookupCekAsync(connStr, "SELECT msg_S_0873, (CAST(msg_S_0873 AS NVARCHAR(20)) + ' - ' + msg_S_0874) FROM DEPOLAR_CHOOSE_2 WITH (NOLOCK) ORDER BY msg_S_0873 ASC", "depolar");
                _lkProjeler      = await LookupCekAsync(connStr, "SELECT msg_S_0078, (msg_S_0078 + ' - ' + msg_S_0870) FROM PROJELER_CHOOSE_2 WITH (NOLOCK) ORDER BY msg_S_0078 ASC", "projeler");
                _lkSormlar       = await LookupCekAsync(connStr, "SELECT msg_S_0078, (msg_S_0078 + ' - ' + msg_S_0870) FROM SORUMLULUK_MERKEZLERI_CHOOSE_2 WITH (NOLOCK) ORDER BY msg_S_0078 ASC", "sorumluluk merkezleri");
                _lkPersoneller   = await LookupCekAsync(connStr, "SELECT cari_per_kod, (cari_per_kod + ' - ' + cari_per_adi + ' ' + cari_per_soyadi) FROM CARI_PERSONEL_TANIMLARI WITH (NOLOCK) ORDER BY cari_per_kod ASC", "cari personeller");
                _lkTeslimTurleri = await LookupCekAsync(connStr, "SELECT msg_S_1135, (msg_S_1135 + ' - ' + msg_S_1136) FROM TESLIM_TURLERI_CHOOSE_2 WITH (NOLOCK) ORDER BY msg_S_1135 ASC", "teslim türleri");
                _lkOdemePlanlari = await LookupCekAsync(connStr, "SELECT msg_S_1421, (msg_S_1041 + ' - ' + msg_S_1042) FROM ODEME_PLANLARI_CHOOSE_2 WITH (NOLOCK) ORDER BY msg_S_1421 ASC", "ödeme planları");
                // Code "0" is ensured at the top so "no payment plan" can always be selected and
                // shown, even when the view has no such row.
                if (!_lkOdemePlanlari.Any(x => x.Kod == "0")) _lkOdemePlanlari.Insert(0, new KodAdItem { Kod = "0", Ad = "0 - (Ödeme planı yok)" });
                _lkDovizler      = await LookupCekAsync(connStr, "SELECT KUR_NUMARASI, (CAST(KUR_NUMARASI AS NVARCHAR(10)) + ' - ' + KUR_ISMI) FROM KUR_ISIMLERI_VIEW WITH (NOLOCK) ORDER BY KUR_NUMARASI ASC", "döviz isimleri");
                // Kapama şekilleri sabit bir listedir (ERP'de seçim görünümü yok); kod, evrakın
                // kapama alanına yazılan sayıdır.
                _lkKapamaSekilleri = new List<KodAdItem>
                {
                    new KodAdItem { Kod = "0", Ad = "0 - Açık Hesap" },
                    new KodAdItem { Kod = "1", Ad = "1 - Nakit (Kasa)" },
                    new KodAdItem { Kod = "2", Ad = "2 - Banka" },
                    new KodAdItem { Kod = "3", Ad = "3 - Kredi Kartı" }
                };

                // Binding happens only after every list is assigned, because LookupBagla copies
                // the list's current contents.
                VarsayilanSecimKutulariniBagla();

                await LoadDepartmanlarComboAsync(connStr);
            }
            catch (Exception)
            {
                // Lookup sorgu hatalarında boş listelerle devam et.
            }
        }

        /// <summary>
        /// Adı "Var" ile biten her ComboBox alanını, adının son ekine göre ilgili
        /// lookup listesine bağlar.
        /// </summary>
        private void VarsayilanSecimKutulariniBagla()
        {
            // XAML-named elements are generated as instance fields, which this reflection scan
            // finds among public and non-public fields.
            foreach (var field in GetType().GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
            {
                // Only fields declared exactly as ComboBox are considered; fields of derived types
                // are skipped.
                if (field.FieldType != typeof(ComboBox)) continue;
                var cb = field.GetValue(this) as ComboBox;
                if (cb is null) continue;
                var name = field.Name ?? "";
                if (name.Length == 0 || !name.EndsWith("Var", StringComparison.Ordinal)) continue;
                // The first matching suffix wins; a field ending in "Var" with none of these
                // suffixes keeps its current items.
                if (name.EndsWith("_DepoVar", StringComparison.Ordinal) || name.EndsWith("_KaynakVar", StringComparison.Ordinal) || name.EndsWith("_HedefVar", StringComparison.Ordinal))
                    LookupBagla(cb, _lkDepolar);
                else if (name.EndsWith("_ProjeVar", StringComparison.Ordinal))
                    LookupBagla(cb, _lkProjeler);
                else if (name.EndsWith("_SormVar", StringComparison.Ordinal) || name.EndsWith("_SrmVar", StringComparison.Ordinal))
                    LookupBagla(cb, _lkSormlar);
                else if (name.EndsWith("_SaticiVar", StringComparison.Ordinal) || name.EndsWith("_SorumluVar", StringComparison.Ordinal))
                    LookupBagla(cb, _lkPersoneller);
                else if (name.EndsWith("_TeslimVar", StringComparison.Ordinal))
                    LookupBagla(cb, _lkTeslimTurleri);
                else if (name.EndsWith("_OdemePlanVar", StringComparison.Ordinal))
                    LookupBagla(cb, _lkOdemePlanlari);
                else if (name.EndsWith("_DovizVar", StringComparison.Ordinal))
                    LookupBagla(cb, _lkDovizler);
                else if (name.EndsWith("_KapamaVar", StringComparison.Ordinal))
                    LookupBagla(cb, _lkKapamaSekilleri);
            }
        }

        private async Task LoadDepartmanlarComboAsync(string connStr)
        {
            try
            {
                var list = new List<DepartmanItem>();
                await using var conn = new SqlConnection(connStr);
                await conn.OpenAsync();
                var hasAdi = false;
                // The query checks whether CALDEVAN_departmanlar has an "adi" column, so the same
                // code works with or without it.
                await using (var colCmd = new SqlCommand("SELECT COUNT(1) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'CALDEVAN_departmanlar' AND COLUMN_NAME = 'adi'", conn))
                    hasAdi = Convert.ToInt32(await colCmd.ExecuteScalarAsync()) > 0;
                // When "adi" exists, it is used as the name wherever departman_adi is null or
                // empty.
                var sql = hasAdi
                    ? "SELECT id, ISNULL(NULLIF(departman_adi, ''), adi) AS departman_adi FROM CALDEVAN_departmanlar ORDER BY departman_adi"
                    : "SELECT id, departman_adi FROM CALDEVAN_departmanlar ORDER BY departman_adi";
                await using var cmd = new SqlCommand(sql, conn);
                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // The id column is read with GetInt32, so it must be an int column; null names
                    // become "".
                    list.Add(new DepartmanItem { id = reader.GetInt32(0), departman_adi = reader.IsDBNull(1) ? "" : reader.GetString(1) });
                }
                // The combo gets the list only after all rows are read; on error its previous
                // source stays.
                CmbDepartman.ItemsSource = list;
            }
            catch (Exception)
            {
                // CALDEVAN_departmanlar tablosu yoksa // combo boş kalsın
            }
        }

        private void LoadDatabases()
        {
            try
            {
                // The value read here is the JSON text itself, which is parsed directly below.
                string configPath = alvatix.Config.ConfigVault.ReadText("db_config.json");

                if (configPath != null)
                {
                    string json = configPath;
                    using (JsonDocument doc = JsonDocument.Parse(json))
                    {
                        JsonElement root = doc.RootElement;
                        // Items are cleared only after the JSON parses, so invalid text leaves the
                        // combo as it was.
                        CmbDatabases.Items.Clear();

                        if (root.TryGetProperty("Companies", out JsonElement compArr) && compArr.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var item in compArr.EnumerateArray())
                            {
                                // GetString throws on a non-string array element, which ends
                                // loading at that point and keeps the names added so far.
                                string? dbName = item.GetString();
                                if (!string.IsNullOrEmpty(dbName)) CmbDatabases.Items.Add(dbName);
                            }
                        }

                        // Companies boşsa aktif Db eklenir.
                        if (CmbDatabases.Items.Count == 0 && root.TryGetProperty("Db", out JsonElement aktifDb))
                        {
                            // The single "Db" entry is the fallback only when "Companies" is
                            // missing, not an array, or yields no non-empty names.
                            CmbDatabases.Items.Add(aktifDb.GetString());
                        }
                    }
                }
            }
            catch (Exception )
            {
                // Sessizce geç
            }
        }

        private async void CmbDatabases_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbDatabases.SelectedItem == null) return;

            // The previous selection is cleared first so the detail panel can't act on a user from
            // the database that was just left.
            _selectedUserId = null;
            PnlDetails.IsEnabled = false;
            TxtSelectedUserName.Text = "Lütfen bir kullanıcı seçin";

            try
            {
                string connStr = GetConnectionString();
                // The application tables are ensured before the permission and user loads run
                // against this database.
                await EnsureApplicationTablesExistAsync(connStr);

                await PopulateMenuPermissionsAsync();
                await PopulateDashboardPermissionsAsync();

                await LoadDefaultLookupsAsync();

                await LoadUsersAsync();
            }
            catch (Exception ex)
            {
                // Errors from any of these steps stop the remaining ones and are shown in a
                // message box; lookup errors never get here because LoadDefaultLookupsAsync
                // catches its own.
                MessageBox.Show("Veritabanı hazırlanırken hata: " + ex.Message);
            }
        }
    }
}
