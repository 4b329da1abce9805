/*
 * Code-behind handlers for the company settings window: they load e-document criteria into a list,
 * fill a combo of ready UBL paths, upload XSLT designs, save default document prefixes and sync
 * series. Each handler that touches the database builds its own connection from
 * GetConnectionString. Each reports its outcome in a text block, green on success and red with the
 * exception message on failure, rather than throwing. The kriterYukleniyor flag and the kriterMap
 * dictionary are shared between the criteria loader and the list's selection handler. The flag
 * keeps the handler from reacting while the list is rebuilt.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace alvatix
{
    public partial class CompanySettingsWindow
    {
        /// <summary>
        /// Rebuilds the list so that row index equals criterion key minus one, which is the rule
        /// LstKriter_SelectionChanged relies on. For example, stored keys 2 and 45 give 45 rows,
        /// and row 0 shows just "1". Keys of zero or below are dropped and never shown.
        /// </summary>
        private async Task YukleKriterAsync(int? seciliKey = null)
        {
            // Clearing and refilling Items raises SelectionChanged, so the flag makes the handler
            // ignore those events instead of wiping the edit fields.
            kriterYukleniyor = true;
            try
            {
                lstKriter.Items.Clear();
                kriterMap.Clear();
                var cs = GetConnectionString();
                // An empty connection string returns silently with an empty list; finally still
                // resets the flag.
                if (string.IsNullOrEmpty(cs)) return;
                await using var con = new SqlConnection(cs);
                await con.OpenAsync();
                var liste = await EislemKriterleriStore.ListAsync(con, KriterTipId());
                foreach (var k in liste)
                    if (k.KriterKey > 0) kriterMap[k.KriterKey] = k;

                // At least 30 rows are always shown, so unused keys can still be picked; with no
                // records, maxKey is 30.
                int maxKey = Math.Max(30, kriterMap.Count == 0 ? 0 : kriterMap.Keys.Max());
                for (int key = 1; key <= maxKey; key++)
                {
                    // Rows without a stored record show only their number; rows with a record show
                    // the value, or "(boş)" if it is empty, plus a passive marker.
                    if (kriterMap.TryGetValue(key, out var k))
                        lstKriter.Items.Add($"{key} — {(string.IsNullOrEmpty(k.Deger) ? "(boş)" : k.Deger)}{(k.Pasif ? "  [pasif]" : "")}");
                    else
                        lstKriter.Items.Add($"{key}");
                }

                // A requested key outside 1..maxKey is ignored, leaving the list with no
                // selection.
                if (seciliKey is { } sk && sk >= 1 && sk <= maxKey)
                {
                    // The flag is cleared first so that setting SelectedIndex does run the
                    // selection handler and fills the form for the reselected key.
                    kriterYukleniyor = false;
                    lstKriter.SelectedIndex = sk - 1;
                    return;
                }
            }
            catch (Exception ex)
            {
                // On failure the rows added so far stay in the list.
                txtKriterSonuc.Text = $"❌ {ex.Message}";
                txtKriterSonuc.Foreground = Hex("#F87171");
            }
            finally
            {
                // Runs on the early returns too, so the flag cannot stay set.
                kriterYukleniyor = false;
            }
        }

        /// <summary>Seçili e-işlem tipi (cmbKriterTip Tag'i): 1 e-Fatura, 3 e-İrsaliye.</summary>
        private int KriterTipId() =>
            (cmbKriterTip?.SelectedItem as ComboBoxItem)?.Tag is int tip ? tip : 1;

        /// <summary>Hazır UBL yollarını seçili tipe göre doldurur; ilk öğe boş Tag'li yer tutucudur.</summary>
        private void loadKriterYolCombo()
        {
            cmbKriterYol.Items.Clear();
            cmbKriterYol.Items.Add(new ComboBoxItem { Content = "(hazır yol seç)", Tag = "" });
            // Only the e-İrsaliye type gets the despatch path; any other type id, including the
            // fallback 1, gets the invoice paths.
            string[] yollar = KriterTipId() == KriterTipEIrsaliye
                ? new[] { "DespatchAdvice/Note" }
                : new[] { "Invoice/Note", "InvoiceTypeCode", "Invoice/AdditionalDocumentReference" };
            foreach (var yol in yollar)
                cmbKriterYol.Items.Add(new ComboBoxItem { Content = yol, Tag = yol });
            // Index 0 is the placeholder whose Tag is an empty string.
            cmbKriterYol.SelectedIndex = 0;
        }

        /// <summary>
        /// Items.Refresh regenerates the displayed items from the current collection, so changed
        /// entries are redrawn.
        /// </summary>
        private static void ForceGridRefresh(ListBox liste) => liste.Items.Refresh();

        /// <summary>Liste satırı seçilince (satır no = anahtar) kayıtlı kriteri düzenleme alanlarına yazar.</summary>
        private void LstKriter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Suppressed while YukleKriterAsync is rebuilding the list.
            if (kriterYukleniyor) return;
            // With no selection SelectedIndex is -1, so key becomes 0 and the form is cleared by
            // the else branch.
            int key = lstKriter.SelectedIndex + 1;
            if (key > 0 && kriterMap.TryGetValue(key, out var k))
            {
                // kriterSecili holds the record being edited; null means the selected row has no
                // stored criterion.
                kriterSecili = k;
                txtKriterDeger.Text = k.Deger;
                txtKriterSorgu.Text = k.Sorgu;
                chkKriterPasif.IsChecked = k.Pasif;
            }
            else
            {
                kriterSecili = null;
                txtKriterDeger.Text = "";
                txtKriterSorgu.Text = "";
                chkKriterPasif.IsChecked = false;
            }
            txtKriterSonuc.Text = "";
        }

        /// <summary>
        /// Same reset as the selection handler's empty case, but the result text is left as it is.
        /// </summary>
        private void FormuTemizle()
        {
            kriterSecili = null;
            txtKriterDeger.Text = "";
            txtKriterSorgu.Text = "";
            chkKriterPasif.IsChecked = false;
        }

        /// <summary>
        /// Reads the chosen file as text and inserts it as a general "efatura" design with the
        /// default flag set to true.
        /// </summary>
        private async void OnLoadDizayn(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "XSLT/XML dosyaları (*.xslt;*.xml)|*.xslt;*.xml|Tüm dosyalar (*.*)|*.*",
                Title = "Fatura Dizaynı Seç"
            };
            // Cancelling the dialog returns without any change.
            if (dlg.ShowDialog() != true) return;

            try
            {
                // The file is read inside try, so read errors appear in the red result text.
                string xslt = System.IO.File.ReadAllText(dlg.FileName);
                var cs = GetConnectionString();
                // Unlike the criteria loader, a missing connection string is reported in a message
                // box.
                if (string.IsNullOrEmpty(cs)) { MessageBox.Show("Bağlantı dizgesi oluşturulamadı.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error); return; }
                await using var con = new SqlConnection(cs);
                await con.OpenAsync();
                await EbelgeDizaynStore.InsertGenelAsync(con, xslt, "efatura", true);
                // Splitting on both separators shows only the file name whichever slash the path
                // uses.
                txtDizaynSonuc.Text = $"✅ Dizayn yüklendi ({dlg.FileName.Split('\\', '/').Last()}) ve varsayılan yapıldı.";
                txtDizaynSonuc.Foreground = Hex("#4ADE80");
            }
            catch (Exception ex)
            {
                txtDizaynSonuc.Text = $"❌ {ex.Message}";
                txtDizaynSonuc.Foreground = Hex("#F87171");
            }
        }

        /// <summary>
        /// Same flow as OnLoadDizayn, but with the "earsiv" kind and its own result text.
        /// </summary>
        private async void OnLoadDizaynArsiv(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "XSLT/XML dosyaları (*.xslt;*.xml)|*.xslt;*.xml|Tüm dosyalar (*.*)|*.*",
                Title = "e-Arşiv Dizaynı Seç"
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                string xslt = System.IO.File.ReadAllText(dlg.FileName);
                var cs = GetConnectionString();
                if (string.IsNullOrEmpty(cs)) { MessageBox.Show("Bağlantı dizgesi oluşturulamadı.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error); return; }
                await using var con = new SqlConnection(cs);
                await con.OpenAsync();
                await EbelgeDizaynStore.InsertGenelAsync(con, xslt, "earsiv", true);
                txtDizaynSonucArsiv.Text = $"✅ Dizayn yüklendi ({dlg.FileName.Split('\\', '/').Last()}) ve varsayılan yapıldı.";
                txtDizaynSonucArsiv.Foreground = Hex("#4ADE80");
            }
            catch (Exception ex)
            {
                txtDizaynSonucArsiv.Text = $"❌ {ex.Message}";
                txtDizaynSonucArsiv.Foreground = Hex("#F87171");
            }
        }

        /// <summary>
        /// Saves the e-Fatura (type 1) prefix. It first ensures the table exists, then clears the
        /// default flag on every mikro type-1 row, then inserts the new row as default. This order
        /// leaves the new row as the only default among those rows.
        /// </summary>
        private async void OnSaveOnEk(object sender, RoutedEventArgs e)
        {
            // The text is trimmed, so input made only of whitespace is rejected before any
            // database access.
            var onEk = txtOnEk.Text.Trim();
            if (string.IsNullOrEmpty(onEk)) { MessageBox.Show("Ön ek boş olamaz.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            try
            {
                var cs = GetConnectionString();
                // An empty connection string returns silently here, with no message.
                if (string.IsNullOrEmpty(cs)) return;
                await using var con = new SqlConnection(cs);
                await con.OpenAsync();
                await EbelgeOnEkleriStore.EnsureTableAsync(con);
                await using var dcmd = new SqlCommand("UPDATE CALDEVAN_ebelge_on_ekleri SET varsayilan=0 WHERE entegrator='mikro' AND eBelgeTipi=1", con);
                await dcmd.ExecuteNonQueryAsync();
                await EbelgeOnEkleriStore.InsertAsync(con, new EbelgeOnEkRow { EBelgeTipi = 1, OnEk = onEk, Sube = 0, Varsayilan = true, Entegrator = "mikro" });
                txtOnEkSonuc.Text = $"✅ '{onEk}' varsayılan e-Fatura ön eki olarak kaydedildi.";
                txtOnEkSonuc.Foreground = Hex("#4ADE80");
            }
            catch (Exception ex)
            {
                txtOnEkSonuc.Text = $"❌ {ex.Message}";
                txtOnEkSonuc.Foreground = Hex("#F87171");
            }
        }

        /// <summary>
        /// Same sequence as OnSaveOnEk for e-Arşiv, with eBelgeTipi 2 in both the update and the
        /// insert.
        /// </summary>
        private async void OnSaveOnEkArsiv(object sender, RoutedEventArgs e)
        {
            var onEk = txtOnEkArsiv.Text.Trim();
            if (string.IsNullOrEmpty(onEk)) { MessageBox.Show("Ön ek boş olamaz.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            try
            {
                var cs = GetConnectionString();
                if (string.IsNullOrEmpty(cs)) return;
                await using var con = new SqlConnection(cs);
                await con.OpenAsync();
                await EbelgeOnEkleriStore.EnsureTableAsync(con);
                await using var dcmd = new SqlCommand("UPDATE CALDEVAN_ebelge_on_ekleri SET varsayilan=0 WHERE entegrator='mikro' AND eBelgeTipi=2", con);
                await dcmd.ExecuteNonQueryAsync();
                await EbelgeOnEkleriStore.InsertAsync(con, new EbelgeOnEkRow { EBelgeTipi = 2, OnEk = onEk, Sube = 0, Varsayilan = true, Entegrator = "mikro" });
                txtOnEkSonucArsiv.Text = $"✅ '{onEk}' varsayılan e-Arşiv ön eki olarak kaydedildi.";
                txtOnEkSonucArsiv.Foreground = Hex("#4ADE80");
            }
            catch (Exception ex)
            {
                txtOnEkSonucArsiv.Text = $"❌ {ex.Message}";
                txtOnEkSonucArsiv.Foreground = Hex("#F87171");
            }
        }

        /// <summary>
        /// Disabling the button prevents overlapping sync runs; finally re-enables it, even after
        /// the early return.
        /// </summary>
        private async void OnSeriSenkronClick(object sender, RoutedEventArgs e)
        {
            btnSeriSenkron.IsEnabled = false;
            txtSeriSenkronSonuc.Text = "⏳ Mikro/GİB'ten seriler çekiliyor...";
            txtSeriSenkronSonuc.Foreground = mutedFg;
            try
            {
                var cs = GetConnectionString();
                if (string.IsNullOrEmpty(cs)) { MessageBox.Show("Bağlantı dizgesi oluşturulamadı.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error); return; }
                // A default token is passed, so the call cannot be cancelled from here.
                var sonuc = await new EBelgeMikroService(cs).EbelgeSyncSeriAsync(default);
                // The result is serialized to a JsonElement so that status, message and count can
                // be read by name. A status that is not a string is compared by its text.
                var doc = System.Text.Json.JsonSerializer.SerializeToElement(sonuc);
                string status = doc.TryGetProperty("status", out var stEl)
                    ? (stEl.ValueKind == System.Text.Json.JsonValueKind.String ? stEl.GetString() ?? "" : stEl.ToString())
                    : "";
                string message = doc.TryGetProperty("message", out var msgEl) ? (msgEl.GetString() ?? "") : "";
                if (status == "success")
                {
                    // A missing count shows as 0.
                    int count = doc.TryGetProperty("count", out var c) ? c.GetInt32() : 0;
                    txtSeriSenkronSonuc.Text = $"✅ {message} ({count} seri)";
                    txtSeriSenkronSonuc.Foreground = Hex("#4ADE80");
                }
                else
                {
                    txtSeriSenkronSonuc.Text = $"❌ {message}";
                    txtSeriSenkronSonuc.Foreground = Hex("#F87171");
                }
                // The series list is reloaded whether or not status is "success", but not when an
                // exception skips this line.
                await SeriLoadAsync();
            }
            catch (Exception ex)
            {
                txtSeriSenkronSonuc.Text = $"❌ {ex.Message}";
                txtSeriSenkronSonuc.Foreground = Hex("#F87171");
            }
            finally
            {
                btnSeriSenkron.IsEnabled = true;
            }
        }
    }
}
