/*
 * Builds the definition cards of the company settings window and writes each edit straight to SQL
 * Server. AddCrmTanimGrupKarti builds one card per group, with one tab for each list it manages. A
 * tab click stores the index in the card's Secili field, restyles the tabs and reloads that list.
 * Add, update, delete and set-default each open their own connection and run their commands, and
 * add, update and delete then reload the card's list through LoadCrmTanimListAsync. The project
 * and contract section instead uses one combo box whose index selects a row of
 * PROJE_SOZLESME_TANIMLARI, and failures are shown in message boxes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Data.SqlClient;

namespace alvatix
{
    /// <summary>
    /// Şirket Ayarları Penceresi: Kurumun firmasının bilgilerini girdiği modal pencere.
    /// </summary>
    public partial class CompanySettingsWindow : Window
    {
        // Bir grup kartı: üstte liste seçme sekmeleri, altında o anki listenin
        // ekle/güncelle/sil alanı. Değişiklikler doğrudan SQL'e yazılır.
        private void AddCrmTanimGrupKarti(
            string grup,
            string aciklama,
            (string Etiket, string Tablo, bool Varsayilan)[] listeler)
        {
            // Same palette as AddProjeSozlesmeTanimlariSection, so CRM cards and the project card
            // share one look.
            var cardBrush = Hex("#1E2230"); var cardBorder = Hex("#2A2D3E"); var accentBg = Hex("#252A3A");
            var textBrush = Hex("#E2E8F0"); var muteBrush = Hex("#8892A4");
            // FindResource throws when the key is not found, so the DarkTb style must be defined
            // in the window's reachable resources.
            var tbStyle = (Style)FindResource("DarkTb");

            // The card object carries every piece of per-card state (selected index, tabs, inputs,
            // list panel) that the handlers below share; it is registered in _crmTanimKartlari.
            var kart = new CrmTanimKarti { Grup = grup, Listeler = listeler };
            _crmTanimKartlari.Add(kart);

            var card = new Border
            {
                Background = cardBrush, BorderBrush = cardBorder,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 0, 0, 14)
            };
            var stack = new StackPanel();
            stack.Children.Add(new Border
            {
                Background = accentBg,
                CornerRadius = new CornerRadius(8, 8, 0, 0),
                Padding = new Thickness(14, 10, 14, 10),
                Child = new TextBlock
                    { Text = grup + " Tanımları", Foreground = textBrush, FontSize = 14, FontWeight = FontWeights.SemiBold }
            });

            var inner = new StackPanel { Margin = new Thickness(14, 8, 14, 12) };
            // The hint about the default status is appended only when at least one of the group's
            // lists has its Varsayilan flag set.
            string varsBilgi = listeler.Any(l => l.Varsayilan)
                ? " Durum sekmesindeki 'Varsayılan', yeni kaydın başlangıç durumudur."
                : "";
            inner.Children.Add(new TextBlock
            {
                Text = aciklama + " Sekmeden liste seçin; ekle/güncelle/sil anında kaydedilir." + varsBilgi,
                Foreground = muteBrush, FontSize = 12, Margin = new Thickness(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap
            });

            // Liste seçme sekmeleri — birden fazla listesi olan grupta hangisini yöneteceğinizi seçersiniz.
            var tabPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            // One tab per list, in array order, so a tab's position equals its index in listeler
            // and in kart.Sekmeler.
            for (int i = 0; i < listeler.Length; i++)
            {
                // A copy is needed because the lambda would otherwise capture the shared loop
                // variable and see listeler.Length after the loop ends.
                int idx = i;
                // Only the first tab starts with the primary style, so the card's initial look
                // treats the first list as selected.
                var tab = new Button
                {
                    Content = listeler[i].Etiket, Height = 30, MinWidth = 78, Margin = new Thickness(0, 0, 6, 0),
                    Padding = new Thickness(12, 0, 12, 0),
                    Style = (Style)FindResource(i == 0 ? "TbBtnPrimary" : "TbBtn")
                };
                tab.Click += async (_, _) =>
                {
                    // Clicking the already active tab returns early, avoiding a needless database
                    // reload.
                    if (kart.Secili == idx) return;
                    kart.Secili = idx;
                    // Tabs are restyled before the await, so the highlight moves at once even
                    // while the list is still loading.
                    CrmSekmeleriTazele(kart);
                    await LoadCrmTanimListAsync(kart);
                };
                // CrmSekmeleriTazele relies on Sekmeler keeping the same order as listeler.
                kart.Sekmeler.Add(tab);
                tabPanel.Children.Add(tab);
            }
            inner.Children.Add(tabPanel);

            // Ekleme satırı
            var addRow = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            // The name box stretches, while the colour picker and the add button take only the
            // width they need.
            addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            kart.TxtAd = new TextBox { Height = 32, Style = tbStyle, ToolTip = "Eklenecek kaydın adı" };
            // Pressing Enter in the name box runs the same insert as the add button.
            kart.TxtAd.KeyDown += async (_, ev) => { if (ev.Key == Key.Enter) await CrmTanimEkleAsync(kart); };
            addRow.Children.Add(kart.TxtAd);

            // The picker's root element is placed in column 1; its chosen colour is read back
            // through kart.Renk.Renk when inserting.
            kart.Renk = CrmRenkSeciciOlustur("#3498db");
            kart.Renk.Kok.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(kart.Renk.Kok, 1);
            addRow.Children.Add(kart.Renk.Kok);

            var addBtn = new Button
            {
                Content = "➕ Ekle", Height = 32, Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(14, 0, 14, 0), Style = (Style)FindResource("TbBtnPrimary")
            };
            addBtn.Click += async (_, _) => await CrmTanimEkleAsync(kart);
            Grid.SetColumn(addBtn, 2);
            addRow.Children.Add(addBtn);
            inner.Children.Add(addRow);

            kart.ListPanel = new StackPanel();
            inner.Children.Add(kart.ListPanel);

            stack.Children.Add(inner);
            card.Child = stack;
            // Cards are appended to PnlCompanyContent, so they appear in the order this method is
            // called.
            PnlCompanyContent.Children.Add(card);

            // Kart oluşturulurken liste bir kez doldurulur.
            _ = LoadCrmTanimListAsync(kart);
        }

        /// <summary>
        /// Gives the primary style to the tab whose index equals Secili and the plain style to the
        /// rest; a Secili outside the range leaves every tab plain.
        /// </summary>
        private void CrmSekmeleriTazele(CrmTanimKarti kart)
        {
            for (int i = 0; i < kart.Sekmeler.Count; i++)
                kart.Sekmeler[i].Style = (Style)FindResource(i == kart.Secili ? "TbBtnPrimary" : "TbBtn");
        }

        /// <summary>
        /// Idempotent schema setup: each statement checks INFORMATION_SCHEMA first, so repeated
        /// calls change nothing. A table created earlier with only id and ad gains renk, and gains
        /// varsayilan too when the list uses defaults.
        /// </summary>
        private static async Task EnsureCrmTanimTablosuAsync(SqlConnection conn, string tablo, bool varsayilanVar)
        {
            // With varsayilanVar the column is part of CREATE TABLE, so the later ALTER for
            // varsayilan finds it and is skipped.
            string varsayilanKolon = varsayilanVar ? ", varsayilan BIT NOT NULL DEFAULT 0" : "";
            using (var cmd = new SqlCommand($@"
                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = '{tablo}')
                    CREATE TABLE {tablo} (id INT IDENTITY(1,1) PRIMARY KEY, ad NVARCHAR(200) NULL, renk NVARCHAR(20) NULL{varsayilanKolon});", conn))
                await cmd.ExecuteNonQueryAsync();

            // Runs even right after creation; the IF NOT EXISTS guard stops a second renk column
            // from being added.
            using (var cmd = new SqlCommand($@"
                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = '{tablo}' AND COLUMN_NAME = 'renk')
                    ALTER TABLE {tablo} ADD renk NVARCHAR(20) NULL;", conn))
                await cmd.ExecuteNonQueryAsync();

            if (varsayilanVar)
            {
                using var cmd2 = new SqlCommand($@"
                    IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = '{tablo}' AND COLUMN_NAME = 'varsayilan')
                        ALTER TABLE {tablo} ADD varsayilan BIT NOT NULL DEFAULT 0;", conn);
                await cmd2.ExecuteNonQueryAsync();
            }
        }

        private async Task CrmTanimEkleAsync(CrmTanimKarti kart)
        {
            // A null text box or null text becomes an empty string, which the blank check below
            // rejects.
            string ad = kart.TxtAd?.Text?.Trim() ?? "";
            var (tablo, etiket, varsayilanVar) = kart.SeciliListe();
            // The warning names both the group and the selected list's label, so the user sees
            // which list rejected the blank name.
            if (ad == "") { MessageBox.Show(kart.Grup + " " + etiket + " adı boş olamaz.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            try
            {
                string? connStr = GetConnectionString();
                // Without a connection string the method returns with no message of its own.
                if (string.IsNullOrEmpty(connStr)) return;
                // The picker colour goes through RenkNormalize, as in the update path, so inserted
                // and updated rows store colour in the same form.
                string renk = RenkNormalize(kart.Renk?.Renk);

                using (var conn = new SqlConnection(connStr))
                {
                    await conn.OpenAsync();
                    // The schema is ensured before the duplicate check so the SELECT below does
                    // not fail on a table that does not exist yet.
                    await EnsureCrmTanimTablosuAsync(conn, tablo, varsayilanVar);

                    // The name is matched exactly after trimming; whether case matters depends on
                    // the column's collation.
                    using (var checkCmd = new SqlCommand($"SELECT COUNT(*) FROM {tablo} WHERE ad = @ad", conn))
                    {
                        checkCmd.Parameters.AddWithValue("@ad", ad);
                        // COUNT(*) comes back as an object and is converted; any count above zero
                        // blocks the insert.
                        if (Convert.ToInt32(await checkCmd.ExecuteScalarAsync()) > 0)
                        {
                            MessageBox.Show("Bu adla bir kayıt zaten var.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                    }

                    // varsayilan/sira kolonları her tanımda aynı tiplerde — tablo-bazlı değil
                    // generic helper'a (CrmTanimEkleSqlAsync) devredilir.
                    await MikroV16Service.CrmTanimEkleSqlAsync(conn, tablo, ad, renk, varsayilanVar, 0);

                    // Varsayılan tanım sorgusu hep TOP 1 bekliyor — ilk eklenen kayıt varsayılan olsun
                    if (varsayilanVar)
                    {
                        // If no row is flagged, the lowest id becomes the default. Example:
                        // inserting into an empty table flags id 1, and a second insert leaves id
                        // 1 flagged. If the flagged row was deleted earlier, the next insert flags
                        // the oldest remaining row, not necessarily the new one.
                        using var varsCmd = new SqlCommand($@"
                        IF NOT EXISTS (SELECT 1 FROM {tablo} WHERE varsayilan = 1)
                            UPDATE t SET varsayilan = 1 FROM (SELECT TOP 1 * FROM {tablo} ORDER BY id ASC) t;", conn);
                        await varsCmd.ExecuteNonQueryAsync();
                    }

                    // The name box is cleared only after a successful insert; on a duplicate or an
                    // error the typed text stays for correction.
                    if (kart.TxtAd != null) kart.TxtAd.Text = "";
                    await LoadCrmTanimListAsync(kart);
                }
            }
            catch (Exception ex) { MessageBox.Show("Kayıt eklenemedi:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Receives the row's id plus the text box and colour picker of that row, so the edited
        /// values are read at save time.
        /// </summary>
        private async Task CrmTanimGuncelleAsync(CrmTanimKarti kart, string tablo, int id, TextBox adTb, CrmRenkSecim renkSecim)
        {
            string ad = adTb.Text?.Trim() ?? "";
            // The same blank-name rule as insert applies, but the message does not name the list.
            if (ad == "") { MessageBox.Show("Ad boş olamaz.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            try
            {
                string? connStr = GetConnectionString();
                if (string.IsNullOrEmpty(connStr)) return;
                using (var conn = new SqlConnection(connStr))
                {
                    await conn.OpenAsync();
                    using (var updCmd = new SqlCommand($"UPDATE {tablo} SET ad = @ad, renk = @renk WHERE id = @id", conn))
                    {
                        updCmd.Parameters.AddWithValue("@ad", ad);
                        // When no picker is supplied, null is passed to RenkNormalize.
                        updCmd.Parameters.AddWithValue("@renk", RenkNormalize(renkSecim?.Renk));
                        updCmd.Parameters.AddWithValue("@id", id);
                        // No duplicate-name check is made here, unlike insert, so an update can
                        // give two rows the same name.
                        await updCmd.ExecuteNonQueryAsync();
                        // The list is reloaded only after a successful UPDATE; after an error the
                        // row keeps the user's edited text.
                        await LoadCrmTanimListAsync(kart);
                    }
                }
            }
            catch (Exception ex) { MessageBox.Show("Kayıt güncellenemedi:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async Task CrmTanimSilAsync(CrmTanimKarti kart, string tablo, int id, string? ad)
        {
            // Any answer other than Yes cancels; a null name shows as empty quotes in the prompt.
            if (MessageBox.Show("'" + ad?.Trim() + "' kaydı silinsin mi?\n\nBu kaydı kullanan fırsat/aktivite/ziyaret kayıtlarında ilgili alan boş görünür.", "Kayıt Sil", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            try
            {
                string? connStr = GetConnectionString();
                if (string.IsNullOrEmpty(connStr)) return;
                using (var conn = new SqlConnection(connStr))
                {
                    await conn.OpenAsync();
                    // Only the row with that id is deleted; other tables that reference it are not
                    // touched, which is why the prompt warns those fields will show blank.
                    using (var delCmd = new SqlCommand($"DELETE FROM {tablo} WHERE id = @id", conn))
                    {
                        delCmd.Parameters.AddWithValue("@id", id);
                        await delCmd.ExecuteNonQueryAsync();
                        await LoadCrmTanimListAsync(kart);
                    }
                }
            }
            catch (Exception ex) { MessageBox.Show("Kayıt silinemedi:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        // Varsayılan bayrağı: tablodaki tüm kayıtlarda temizlenir, ardından hedef id işaretlenir.
        private async Task CrmTanimVarsayilanYapAsync(string tablo, int id)
        {
            // Clearing every flag first and then setting the target leaves exactly one default
            // when the id exists; if the id no longer exists, no row remains flagged. This method
            // does not reload the list itself.
            try
            {
                string? connStr = GetConnectionString();
                if (string.IsNullOrEmpty(connStr)) return;
                using (var conn = new SqlConnection(connStr))
                {
                    await conn.OpenAsync();
                    using (var cmd0 = new SqlCommand($"UPDATE {tablo} SET varsayilan = 0 WHERE varsayilan = 1", conn))
                        await cmd0.ExecuteNonQueryAsync();
                    using (var cmd = new SqlCommand($"UPDATE {tablo} SET varsayilan = 1 WHERE id = @id", conn))
                    {
                        cmd.Parameters.AddWithValue("@id", id);
                        await cmd.ExecuteNonQueryAsync();
                    }
                }
            }
            catch (Exception ex) { MessageBox.Show("Varsayılan ayarlanamadı:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        // ── Proje & Sözleşme Tanımları ────────────────────────────────
        // Proje ek inputları, proje durumları, proje tipleri ve sözleşme etiketleri aynı kart
        // içinde açılır listeden seçilerek tanımlanır; ekle/güncelle/sil anında tabloya yazılır.
        private (string Baslik, string Tablo, string ColKey, string? ColValue, string? ColExtra, string[]? ExtraSecenek) SeciliProjeTanimTablosu()
        {
            // A missing combo box or an out-of-range index falls back to 0. Example: SelectedIndex
            // -1, or 7 with four entries, both return the first definition.
            int idx = _cmbProjeTanimTuru?.SelectedIndex ?? 0;
            if (idx < 0 || idx >= PROJE_SOZLESME_TANIMLARI.Length) idx = 0;
            return PROJE_SOZLESME_TANIMLARI[idx];
        }

        private static async Task EnsureProjeTanimTablosuAsync(SqlConnection conn, string tablo)
        {
            // Each known table has its own column set, e.g. CALDEVAN_proje_tipleri gets only id
            // and ad; any other name yields null.
            string? kolonDdl = tablo switch
            {
                "CALDEVAN_proje_labelleri" => "id INT IDENTITY(1,1) PRIMARY KEY, label NVARCHAR(100) NULL, tip NVARCHAR(20) NULL, data NVARCHAR(MAX) NULL",
                "CALDEVAN_proje_durumlari" => "id INT IDENTITY(1,1) PRIMARY KEY, adi NVARCHAR(100) NULL, renk NVARCHAR(20) NULL",
                "CALDEVAN_proje_tipleri"   => "id INT IDENTITY(1,1) PRIMARY KEY, ad NVARCHAR(100) NULL",
                "CALDEVAN_sozlesme_etiketleri" => "id INT IDENTITY(1,1) PRIMARY KEY, label NVARCHAR(255) NOT NULL DEFAULT '', data NVARCHAR(MAX) NULL",
                _ => null
            };
            // Unknown table names return without running any SQL.
            if (kolonDdl == null) return;
            // Only creates a missing table; unlike the CRM helper, it never adds columns to an
            // existing one.
            using var cmd = new SqlCommand($@"
                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = '{tablo}')
                    CREATE TABLE {tablo} ({kolonDdl});", conn);
            await cmd.ExecuteNonQueryAsync();
        }

        // "Proje & Sözleşme Tanımları" bölümünü dinamik oluşturur.
        private void AddProjeSozlesmeTanimlariSection()
        {
            var cardBrush = Hex("#1E2230"); var cardBorder = Hex("#2A2D3E"); var accentBg = Hex("#252A3A");
            var textBrush = Hex("#E2E8F0"); var muteBrush = Hex("#8892A4");
            var tbStyle = (Style)FindResource("DarkTb");
            var cmbStyle = (Style)FindResource("DarkCombo");

            var card = new Border
            {
                Background = cardBrush, BorderBrush = cardBorder,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 0, 0, 14)
            };
            var stack = new StackPanel();
            stack.Children.Add(new Border
            {
                Background = accentBg,
                CornerRadius = new CornerRadius(8, 8, 0, 0),
                Padding = new Thickness(14, 10, 14, 10),
                Child = new TextBlock
                    { Text = "Proje & Sözleşme Tanımları (Ek Inputlar / Durum / Tip / Etiket)", Foreground = textBrush, FontSize = 14, FontWeight = FontWeights.SemiBold }
            });
            var inner = new StackPanel { Margin = new Thickness(14, 8, 14, 12) };
            inner.Children.Add(new TextBlock
            {
                Text = "Müşterinin kendi tanımladığı alanlar. 'Proje Ek Inputu' eklediğinizde proje kartındaki \"Ek Inputlar\" sekmesinde o alan belirir — sekme boş görünüyorsa henüz hiç tanım yapılmamış demektir. Tip 'Parasal' seçilirse alan raporlarda toplanabilir. Ekle / Güncelle / Sil anında kaydedilir (üstteki genel kaydet butonundan bağımsızdır).",
                Foreground = muteBrush, FontSize = 12, Margin = new Thickness(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap
            });

            var addRow = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _cmbProjeTanimTuru = new ComboBox { Height = 32, Width = 165, Style = cmbStyle, Margin = new Thickness(0, 0, 8, 0) };
            // Items are added in array order, so the combo's SelectedIndex maps directly onto
            // PROJE_SOZLESME_TANIMLARI.
            foreach (var t in PROJE_SOZLESME_TANIMLARI)
                _cmbProjeTanimTuru.Items.Add(new ComboBoxItem { Content = t.Baslik });
            // The index is set before SelectionChanged is attached, so construction does not
            // trigger a reload; the initial load runs at the end of this method.
            _cmbProjeTanimTuru.SelectedIndex = 0;
            // Input visibility is updated before the reload, so the inputs match the new
            // definition while its list loads.
            _cmbProjeTanimTuru.SelectionChanged += async (_, _) => { ProjeTanimGirisAlanlariniGuncelle(); await LoadProjeTanimlariAsync(); };
            addRow.Children.Add(_cmbProjeTanimTuru);

            _txtYeniProjeTanimAd = new TextBox { Height = 32, Style = tbStyle };
            // Enter calls the add handler directly with null event args.
            _txtYeniProjeTanimAd.KeyDown += (s, ev) => { if (ev.Key == Key.Enter) BtnProjeTanimEkle_Click(s, null!); };
            Grid.SetColumn(_txtYeniProjeTanimAd, 1);
            addRow.Children.Add(_txtYeniProjeTanimAd);

            _cmbYeniProjeTanimTip = new ComboBox { Height = 32, Width = 110, Margin = new Thickness(8, 0, 0, 0), Style = cmbStyle, ToolTip = "Alan tipi" };
            Grid.SetColumn(_cmbYeniProjeTanimTip, 2);
            addRow.Children.Add(_cmbYeniProjeTanimTip);

            // Shown only for definitions whose ColExtra column is renk, as decided in
            // ProjeTanimGirisAlanlariniGuncelle.
            _txtYeniProjeTanimRenk = new TextBox { Height = 32, Width = 90, Margin = new Thickness(8, 0, 0, 0), Style = tbStyle, Text = "#3498db", ToolTip = "Rozet rengi (hex, opsiyonel)" };
            Grid.SetColumn(_txtYeniProjeTanimRenk, 3);
            addRow.Children.Add(_txtYeniProjeTanimRenk);

            var addBtn = new Button
            {
                Content = "➕ Ekle", Height = 32, Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(14, 0, 14, 0), Style = (Style)FindResource("TbBtnPrimary")
            };
            addBtn.Click += BtnProjeTanimEkle_Click;
            Grid.SetColumn(addBtn, 4);
            addRow.Children.Add(addBtn);
            inner.Children.Add(addRow);

            _projeTanimListPanel = new StackPanel();
            inner.Children.Add(_projeTanimListPanel);

            stack.Children.Add(inner);
            card.Child = stack;
            PnlCompanyContent.Children.Add(card);

            // Called after all three inputs exist, so the first definition's input layout applies
            // before any user action.
            ProjeTanimGirisAlanlariniGuncelle();
            _ = LoadProjeTanimlariAsync();
        }

        /// <summary>
        /// Shapes the add row for the selected definition: the type combo, colour box and name
        /// tooltip follow its ExtraSecenek, ColExtra and Baslik.
        /// </summary>
        private void ProjeTanimGirisAlanlariniGuncelle()
        {
            var td = SeciliProjeTanimTablosu();
            if (_cmbYeniProjeTanimTip != null)
            {
                // Options are rebuilt and the first selected only when ExtraSecenek has entries;
                // otherwise the combo is hidden and keeps its old items.
                if (td.ExtraSecenek is { Length: > 0 })
                {
                    _cmbYeniProjeTanimTip.Items.Clear();
                    foreach (var v in td.ExtraSecenek)
                        _cmbYeniProjeTanimTip.Items.Add(new ComboBoxItem { Content = v });
                    _cmbYeniProjeTanimTip.SelectedIndex = 0;
                    _cmbYeniProjeTanimTip.Visibility = Visibility.Visible;
                }
                else
                    _cmbYeniProjeTanimTip.Visibility = Visibility.Collapsed;
            }
            if (_txtYeniProjeTanimRenk != null)
                _txtYeniProjeTanimRenk.Visibility = td.ColExtra == "renk" ? Visibility.Visible : Visibility.Collapsed;
            if (_txtYeniProjeTanimAd != null)
                _txtYeniProjeTanimAd.ToolTip = td.Baslik + " adı";
        }
    }
}
