/*
 * Lets the user manage project definition lookup tables in the company settings window and adds
 * helpers for the tax settings section. LoadProjeTanimlariAsync reads every row of the currently
 * selected definition table and rebuilds a panel with one editable row per record. Each row's
 * buttons carry the table name, row id and input controls in their Tag, so the update and delete
 * handlers need no other lookup. The add, update and delete handlers each open their own
 * connection, run one command, then call LoadProjeTanimlariAsync so the panel shows the stored
 * data again. The tax part maps each VergiTablo value to its table, key and editable columns, and
 * can create the income tax table when it is absent.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Data.Common;
using System.Globalization;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace alvatix
{
    public partial class CompanySettingsWindow : Window
    {
        /// <summary>
        /// Rebuilds the definition list for whichever table SeciliProjeTanimTablosu returns; every
        /// add, update and delete handler below calls it again after writing.
        /// </summary>
        async Task LoadProjeTanimlariAsync()
        {
            // Nothing is built if the panel has not been created yet.
            var panel = _projeTanimListPanel;
            if (panel == null) return;
            (string isim, string tablo, string baslik, string ikinci, string tip, string[] secenekler) t = SeciliProjeTanimTablosu();
            try
            {
                // A missing connection string ends the method without a message or any change to
                // the panel.
                var connStr = GetConnectionString();
                if (string.IsNullOrEmpty(connStr)) return;

                // All rows are read into this list before the panel is touched, so a read failure
                // jumps to the catch block and leaves the previous rows on screen.
                var items = new List<(int id, string ad, string ikinci)>();
                using (var conn = new SqlConnection(connStr))
                {
                    await conn.OpenAsync();
                    // The table is ensured before the SELECT, so a table that does not exist yet
                    // gives an empty list instead of an error.
                    await EnsureProjeTanimTablosuAsync(conn, t.tablo);
                    // Tables without a second column are read as id and name only; otherwise the
                    // second column is aliased to ikinci so the reader below uses fixed names.
                    var selectSql = t.ikinci == null
                        ? $"SELECT id, {t.baslik} AS ad FROM {t.tablo} ORDER BY id ASC"
                        : $"SELECT id, {t.baslik} AS ad, {t.ikinci} AS ikinci FROM {t.tablo} ORDER BY id ASC";
                    using var cmd = new SqlCommand(selectSql, conn);
                    using var r = await cmd.ExecuteReaderAsync();
                    // Each value is converted with the invariant culture and a null result becomes
                    // an empty string; the third field stays empty for tables without a second
                    // column.
                    while (await r.ReadAsync())
                        items.Add((
                            Convert.ToInt32(r["id"]),
                            Convert.ToString(r["ad"], CultureInfo.InvariantCulture) ?? "",
                            t.ikinci != null ? Convert.ToString(r["ikinci"], CultureInfo.InvariantCulture) ?? "" : ""
                        ));
                }

                // Cleared only here, after the read has finished.
                panel.Children.Clear();
                var muted = Hex("#8892A4");
                var tbStyle = (Style)FindResource("DarkTb");
                var comboStyle = (Style)FindResource("DarkCombo");

                // With no rows a hint is shown instead, with a separate text for the label table,
                // and no rows or buttons are built.
                if (items.Count == 0)
                {
                    panel.Children.Add(new TextBlock
                    {
                        Text = t.tablo == "CALDEVAN_proje_labelleri"
                            ? "Henüz ek input tanımlanmamış — proje kartındaki \"Ek Inputlar\" sekmesi bu yüzden boş görünür."
                            : "Henüz kayıt yok — formdaki seçim listesinin dolması için buradan ekleyin.",
                        Foreground = muted,
                        FontSize = 12,
                        Margin = new Thickness(0, 2, 0, 2),
                        TextWrapping = TextWrapping.Wrap
                    });
                    return;
                }

                foreach (var (id, ad, ikinci) in items)
                {
                    // Five columns: 0 colour swatch, 1 name box (takes the spare width), 2
                    // second-value control, 3 update button, 4 delete button; columns 0 and 2 stay
                    // empty when a table does not use them.
                    var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    // Color-type tables get a small swatch showing the stored colour ahead of the
                    // name box.
                    if (t.tip == "renk")
                    {
                        var swatch = new Border
                        {
                            Width = 20, Height = 20, CornerRadius = new CornerRadius(4),
                            Margin = new Thickness(0, 0, 8, 0),
                            VerticalAlignment = VerticalAlignment.Center
                        };
                        // An empty value, or one that fails in RenkNormalize or Hex, falls back to
                        // the same grey, so a bad stored colour never stops the list from loading.
                        try { swatch.Background = string.IsNullOrWhiteSpace(ikinci) ? Hex("#6c757d") : Hex(RenkNormalize(ikinci)); }
                        catch { swatch.Background = Hex("#6c757d"); }
                        row.Children.Add(swatch);
                    }

                    var txtAd = new TextBox { Text = ad, Height = 32, Style = tbStyle };
                    Grid.SetColumn(txtAd, 1);
                    row.Children.Add(txtAd);

                    // İkincil alan: combo (labeller için türü) veya renk kutusu
                    Control? ikinciCtrl = null;
                    // Combo-type tables show the stored second value as a choice among the table's
                    // fixed options.
                    if (t.tip == "combo")
                    {
                        var cmb = new ComboBox
                        {
                            Height = 32,
                            Width = 110,
                            Margin = new Thickness(8, 0, 0, 0),
                            Style = comboStyle
                        };
                        foreach (var opt in t.secenekler)
                            cmb.Items.Add(new ComboBoxItem { Content = opt });
                        // The stored text is matched against the options ignoring case; for
                        // example a stored "METIN" selects an option "metin".
                        int eslesen = Array.FindIndex(t.secenekler, x => string.Equals(x, ikinci, StringComparison.OrdinalIgnoreCase));
                        // An empty or unknown stored value selects the first option, so pressing
                        // Update on such a row saves that first option.
                        cmb.SelectedIndex = eslesen >= 0 ? eslesen : 0;
                        Grid.SetColumn(cmb, 2);
                        row.Children.Add(cmb);
                        ikinciCtrl = cmb;
                    }
                    else if (t.tip == "renk")
                    {
                        // Color-type tables show the raw colour text for editing; it is normalised
                        // only when saved.
                        var txtRenk = new TextBox
                        {
                            Text = ikinci,
                            Height = 32,
                            Width = 90,
                            Margin = new Thickness(8, 0, 0, 0),
                            Style = tbStyle,
                            ToolTip = "Rozet rengi (hex, boş bırakılabilir)"
                        };
                        Grid.SetColumn(txtRenk, 2);
                        row.Children.Add(txtRenk);
                        ikinciCtrl = txtRenk;
                    }

                    // The Tag is a four-part tuple (table, id, name box, second control); the
                    // second control is null for tables with no second column.
                    var btnGuncelle = new Button
                    {
                        Content = "Güncelle",
                        Height = 32,
                        Margin = new Thickness(8, 0, 0, 0),
                        Padding = new Thickness(12, 0, 12, 0),
                        Style = (Style)FindResource("TbBtn"),
                        Tag = (t.tablo, id, txtAd, ikinciCtrl)
                    };
                    btnGuncelle.Click += BtnProjeTanimGuncelle_Click;
                    Grid.SetColumn(btnGuncelle, 3);
                    row.Children.Add(btnGuncelle);

                    // The delete Tag holds only table, id and name box; the name box supplies the
                    // text for the confirmation prompt.
                    var btnSil = new Button
                    {
                        Content = "Sil",
                        Height = 32,
                        Margin = new Thickness(8, 0, 0, 0),
                        Padding = new Thickness(12, 0, 12, 0),
                        Style = (Style)FindResource("TbBtnDanger"),
                        Tag = (t.tablo, id, txtAd)
                    };
                    btnSil.Click += BtnProjeTanimSil_Click;
                    Grid.SetColumn(btnSil, 4);
                    row.Children.Add(btnSil);

                    panel.Children.Add(row);
                }
            }
            catch (Exception ex)
            {
                // Any failure while opening, ensuring, reading or building rows ends up in this
                // single error message.
                MessageBox.Show("Tanım listesi yüklenemedi:\n" + ex.Message, "Hata",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads the second value from whichever control the row uses: the selected item's text for
        /// a combo, the text for a text box, and an empty string for null or any other control.
        /// </summary>
        static string ProjeTanimIkinciDegerOku(Control ctrl)
        {
            if (ctrl is ComboBox cmb) return (cmb.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
            if (ctrl is TextBox txt) return txt.Text ?? "";
            return "";
        }

        /// <summary>
        /// Adds a record to the selected definition table from the separate new-entry inputs, not
        /// from any listed row.
        /// </summary>
        async void BtnProjeTanimEkle_Click(object sender, RoutedEventArgs e)
        {
            (string isim, string tablo, string baslik, string ikinci, string tip, string[] secenekler) t = SeciliProjeTanimTablosu();
            var ad = _txtYeniProjeTanimAd?.Text?.Trim() ?? "";
            // The trimmed name is required; the warning names the selected definition type.
            if (ad == "") { MessageBox.Show($"{t.isim} adı boş olamaz.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            try
            {
                var connStr = GetConnectionString();
                if (string.IsNullOrEmpty(connStr)) return;
                using var conn = new SqlConnection(connStr);
                await conn.OpenAsync();
                await EnsureProjeTanimTablosuAsync(conn, t.tablo);
                // Rejects the insert if a row with the same name already exists; the comparison
                // follows the database's own string rules.
                using var checkCmd = new SqlCommand($"SELECT COUNT(*) FROM {t.tablo} WHERE {t.baslik} = @ad", conn);
                checkCmd.Parameters.AddWithValue("@ad", ad);
                if (Convert.ToInt32(await checkCmd.ExecuteScalarAsync()) > 0)
                {
                    MessageBox.Show("Bu adla bir kayıt zaten var.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                string insSql = t.ikinci == null
                    ? $"INSERT INTO {t.tablo} ({t.baslik}) VALUES (@ad)"
                    : $"INSERT INTO {t.tablo} ({t.baslik}, {t.ikinci}) VALUES (@ad, @ikinci)";
                using var insCmd = new SqlCommand(insSql, conn);
                insCmd.Parameters.AddWithValue("@ad", ad);
                if (t.ikinci != null)
                {
                    // For colour tables the new-colour box is normalised; for other two-column
                    // tables the new-entry combo's selected option is stored.
                    var ikinciVal = t.tip == "renk" ? RenkNormalize(_txtYeniProjeTanimRenk?.Text) : ProjeTanimIkinciDegerOku(_cmbYeniProjeTanimTip!);
                    insCmd.Parameters.AddWithValue("@ikinci", ikinciVal ?? "");
                }
                await insCmd.ExecuteNonQueryAsync();
                // Only the name box is cleared, so the colour or type choice stays set for the
                // next entry.
                if (_txtYeniProjeTanimAd != null) _txtYeniProjeTanimAd.Text = "";
                await LoadProjeTanimlariAsync();
            }
            catch (Exception ex) { MessageBox.Show("Kayıt eklenemedi:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Saves one listed row's name and, when the table has one, its second value, then reloads
        /// the list.
        /// </summary>
        async void BtnProjeTanimGuncelle_Click(object sender, RoutedEventArgs e)
        {
            // The Tag must be exactly the four-part tuple built in LoadProjeTanimlariAsync; any
            // other Tag makes the click do nothing.
            if ((sender as Button)?.Tag is not ValueTuple<string, int, TextBox, Control> tag) return;
            var (tablo, id, txtAd, ikinciCtrl) = tag;
            (string isim, string tablo, string baslik, string ikinci, string tip, string[] secenekler) t = Array.Find(PROJE_SOZLESME_TANIMLARI, x => x.Item2 == tablo);
            // Array.Find returns a default tuple when no definition matches the table name, and
            // its null table name ends the handler.
            if (t.tablo == null) return;
            var ad = txtAd.Text?.Trim() ?? "";
            // An emptied name box is refused before any database work.
            if (ad == "") { MessageBox.Show("Ad boş olamaz.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            try
            {
                var connStr = GetConnectionString();
                if (string.IsNullOrEmpty(connStr)) return;
                using var conn = new SqlConnection(connStr);
                await conn.OpenAsync();
                // Both forms address the row only by id, so the name can be changed to any
                // non-empty text.
                string updSql = t.ikinci == null
                    ? $"UPDATE {t.tablo} SET {t.baslik} = @ad WHERE id = @id"
                    : $"UPDATE {t.tablo} SET {t.baslik} = @ad, {t.ikinci} = @ikinci WHERE id = @id";
                using var updCmd = new SqlCommand(updSql, conn);
                updCmd.Parameters.AddWithValue("@ad", ad);
                if (t.ikinci != null)
                {
                    var ikinciVal = ProjeTanimIkinciDegerOku(ikinciCtrl);
                    // Colour values go through the same RenkNormalize step used on insert.
                    if (t.tip == "renk") ikinciVal = RenkNormalize(ikinciVal);
                    updCmd.Parameters.AddWithValue("@ikinci", ikinciVal ?? "");
                }
                updCmd.Parameters.AddWithValue("@id", id);
                await updCmd.ExecuteNonQueryAsync();
                await LoadProjeTanimlariAsync();
            }
            catch (Exception ex) { MessageBox.Show("Kayıt güncellenemedi:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        async void BtnProjeTanimSil_Click(object sender, RoutedEventArgs e)
        {
            // Deletes one listed row after confirmation; the pattern only matches the three-part
            // tuple built for the delete button.
            if ((sender as Button)?.Tag is not (string tablo, int id, TextBox txtAd)) return;
            // The warning differs for the label table, whose entries have values entered on
            // project cards.
            var ek = tablo == "CALDEVAN_proje_labelleri"
                ? "\n\nBu ek input silinince proje kartlarında girilmiş değerleri de artık görünmez."
                : "\n\nBu kaydı kullanan projelerde ilgili alan boş görünür.";
            // Anything but Yes cancels before any connection is opened.
            if (MessageBox.Show($"'{txtAd.Text?.Trim()}' kaydı silinsin mi?{ek}", "Kayıt Sil",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                var connStr = GetConnectionString();
                if (string.IsNullOrEmpty(connStr)) return;
                using var conn = new SqlConnection(connStr);
                await conn.OpenAsync();
                // Only the table taken from the Tag and the row id decide what is deleted.
                using var delCmd = new SqlCommand($"DELETE FROM {tablo} WHERE id = @id", conn);
                delCmd.Parameters.AddWithValue("@id", id);
                await delCmd.ExecuteNonQueryAsync();
                await LoadProjeTanimlariAsync();
            }
            catch (Exception ex) { MessageBox.Show("Kayıt silinemedi:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        // ----- Vergi Tanımları (Vergi Ayarları bölümü) -----
        // Vergi için seçilen tablo (varsayılan: Fon).
        VergiTablo SeciliVergiTablosu()
        {
            // Index 1 selects the income tax table; index 0, no selection (-1) or a missing combo
            // all give the fund table.
            return ((_cmbVergiTuru?.SelectedIndex ?? 0) == 1) ? VergiTablo.GelirVergisi : VergiTablo.FonTanimlari;
        }

        // Tabloya göre düzenlenebilir alanlar: (kolon, etiket, tip) — tip: "int" | "decimal" | "string".
        static (string col, string label, string type)[] VergiAlanlari(VergiTablo t)
        {
            // Each table exposes eight editable columns, listed in display order; the type string
            // tells how the input text is to be parsed.
            return t == VergiTablo.FonTanimlari
                ? new[] {
                    ("vf_sira_no", "Sıra No", "int"),
                    ("vf_kodu", "Vergi Kodu", "string"),
                    ("vf_uzun_adi", "Vergi Adı", "string"),
                    ("vf_kisa_adi", "Kısaltma", "string"),
                    ("vf_orani", "Oran (%)", "decimal"),
                    ("vf_giris_masraf_kodu", "Giriş Masraf Kodu", "string"),
                    ("vf_giris_muh_kodu", "Giriş Muhasebe Kodu", "string"),
                    ("vf_cikis_muh_kodu", "Çıkış Muhasebe Kodu", "string")
                }
                : new[] {
                    ("VNo", "Vergi No", "int"),
                    ("VergiAdi", "Vergi Adı", "string"),
                    ("VergiStopajYuzdesi", "Stopaj Yüzdesi", "decimal"),
                    ("VergiFonYuzdesi", "Fon Yüzdesi", "decimal"),
                    ("VergiMuhKodu", "Vergi Muhasebe Kodu", "string"),
                    ("FonMuhKodu", "Fon Muhasebe Kodu", "string"),
                    ("MuhtasarOdemeTuru", "Muhtasar Ödeme Türü", "string"),
                    ("FaturaVergiKodu", "Fatura Vergi Kodu", "string")
                };
        }

        /// <summary>
        /// This and the next three helpers map the two table choices to their table name, key
        /// column, title column and code column.
        /// </summary>
        static string VergiTabloAdi(VergiTablo t) => t == VergiTablo.FonTanimlari ? "VERGI_FON_TANIMLARI" : "GVERGISI_FON_PARAMETRELERI";
        static string VergiGuidKolonu(VergiTablo t) => t == VergiTablo.FonTanimlari ? "vf_Guid" : "VergiGuid";
        static string VergiBaslikKolonu(VergiTablo t) => t == VergiTablo.FonTanimlari ? "vf_uzun_adi" : "VergiAdi";
        /// <summary>
        /// The fund table's code is a text column while the income tax table uses the integer VNo.
        /// </summary>
        static string VergiKodKolonu(VergiTablo t) => t == VergiTablo.FonTanimlari ? "vf_kodu" : "VNo";

        /// <summary>
        /// Creates the income tax parameter table on first use; it must run on an already opened
        /// connection.
        /// </summary>
        static async System.Threading.Tasks.Task EnsureGelirVergisiTablosuAsync(Microsoft.Data.SqlClient.SqlConnection conn)
        {
            // The existence check looks only at the table name, so an existing table is left
            // unchanged even if its columns differ from this definition; VergiGuid is NOT NULL
            // with no default, so every insert must supply it.
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'GVERGISI_FON_PARAMETRELERI' AND TABLE_TYPE = 'BASE TABLE')
                    CREATE TABLE GVERGISI_FON_PARAMETRELERI (
                        VergiGuid uniqueidentifier NOT NULL, VNo int NULL,
                        VergiCreateUser smallint NULL, VergiCreateDate datetime NULL,
                        VergiLastupUser smallint NULL, VergiLastupDate datetime NULL,
                        VergiAdi nvarchar(50) NULL, VergiStopajYuzdesi decimal(18, 4) NULL,
                        VergiFonYuzdesi decimal(18, 4) NULL, VergiMuhKodu nvarchar(50) NULL,
                        FonMuhKodu nvarchar(50) NULL, MuhtasarOdemeTuru nvarchar(50) NULL,
                        FaturaVergiKodu nvarchar(50) NULL);", conn);
            // Runs once per call; when the table already exists the statement changes nothing.
            await cmd.ExecuteNonQueryAsync();
        }
    }

}
