/*
 * Builds the tax and fund parameters card of the company settings window and runs its own list,
 * edit, save and delete cycle against one of two SQL Server tables, picked in a combo box. The
 * pieces share state: _vergiListPanel holds one button per row, _vergiFormKutulari maps each
 * column code to its TextBox, and _vergiDuzenlenenGuid is null for a new record or holds the GUID
 * of the row being edited. Clicking a list button fills the form and sets that GUID. Save then
 * inserts or updates and reloads the list, and Delete removes the row and clears the form. All of
 * these writes hit the database at once, separate from the window's general save; a small
 * slug-to-label lookup for SMTP prefixes sits at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Data.SqlClient;

namespace alvatix
{
    public partial class CompanySettingsWindow : Window
    {
        /* ------------- Vergi / Fon Parametreleri ----------------
         * VERGI_FON_TANIMLARI (stok vergi oranlari) ve GVERGISI_FON_PARAMETRELERI
         * (gelir vergisi + fon paylari) tablolari icin listeden-sec + form-doldur +
         * kaydet/sil akisi. Bu bolumun kaydet ve sil islemleri, genel
         * "Kaydet" butonundan BAGIMSIZ olarak aninda veritabanina islenir. */

        private void AddVergiFonParametreleriSection()
        {
            var cardBg = Hex("#1E2230");
            var rimColor = Hex("#2A2D3E");
            var headerBg = Hex("#252A3A");
            var textColor = Hex("#E2E8F0");
            var muted = Hex("#8892A4");
            _ = (Style)FindResource("DarkTb");
            var darkCombo = (Style)FindResource("DarkCombo");

            // Rounded card whose child stack holds a header strip and the content panel; the
            // finished card is appended to PnlCompanyContent at the end of this method.
            var card = new Border
            {
                Background = cardBg,
                BorderBrush = rimColor,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 0, 0, 14)
            };

            var stack = new StackPanel();

            var headerBorder = new Border
            {
                Background = headerBg,
                CornerRadius = new CornerRadius(8, 8, 0, 0),
                Padding = new Thickness(14, 10, 14, 10),
                Child = new TextBlock { Text = "Vergi & Fon Parametreleri", Foreground = textColor, FontSize = 14, FontWeight = FontWeights.SemiBold }
            };
            stack.Children.Add(headerBorder);

            var contentPanel = new StackPanel { Margin = new Thickness(14, 8, 14, 12) };

            contentPanel.Children.Add(new TextBlock
            {
                Text = "Evraklarda kullanılan vergi/fon tanımları ve gelir vergisi–fon payı oranları. Listeden bir kayda tıklayın; alanlar alttaki forma dolar. 'Yeni Kayıt' ile boş forma dönersiniz. Kaydet/Sil anında uygulanır (üstteki genel kaydet butonundan bağımsızdır).",
                Foreground = muted,
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 10),
                TextWrapping = TextWrapping.Wrap
            });

            // Three-column row: the table combo sits in the auto-sized first column, the star
            // column pushes the New Record button to the right edge, and that button takes the
            // last column.
            var header2 = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            header2.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header2.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _cmbVergiTuru = new ComboBox { Height = 32, Width = 230, Style = darkCombo };
            _cmbVergiTuru.Items.Add(new ComboBoxItem { Content = "Vergi & Fon Tanımları" });
            _cmbVergiTuru.Items.Add(new ComboBoxItem { Content = "Gelir Vergisi & Fon Payları" });
            _cmbVergiTuru.SelectedIndex = 0;
            // Switching tables rebuilds the form first, which also drops the edited GUID, so Save
            // or Delete can never act on a GUID from the other table. The list for the new
            // selection is reloaded after that.
            _cmbVergiTuru.SelectionChanged += async (s, ev) =>
            {
                VergiFormunuKur();
                await LoadVergiKayitlariAsync();
            };
            header2.Children.Add(_cmbVergiTuru);
            var yeniBtn = new Button
            {
                Content = "🆕 Yeni Kayıt",
                Height = 32,
                Padding = new Thickness(14, 0, 14, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                Style = (Style)FindResource("TbBtn")
            };
            yeniBtn.Click += (s, ev) =>
            {
                // Back to new-record mode, so the next Save inserts a row with a fresh GUID
                // instead of updating the last selected one.
                _vergiDuzenlenenGuid = null;
                VergiFormunuTemizle();
            };
            Grid.SetColumn(yeniBtn, 2);
            header2.Children.Add(yeniBtn);
            contentPanel.Children.Add(header2);

            // LoadVergiKayitlariAsync empties and refills this panel on every reload.
            _vergiListPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            contentPanel.Children.Add(_vergiListPanel);

            contentPanel.Children.Add(new Border { Height = 1, Background = Hex("#2A2D3E"), Margin = new Thickness(0, 4, 0, 10) });

            // Title shows "Yeni Kayıt" in new-record mode and "Kayıt Düzenleniyor" once a row is
            // loaded or saved.
            _vergiFormBaslik = new TextBlock { Text = "Yeni Kayıt", Foreground = textColor, FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
            contentPanel.Children.Add(_vergiFormBaslik);

            // VergiFormunuKur fills this panel with one label and text box row per field of the
            // selected table.
            _vergiFormPanel = new StackPanel();
            contentPanel.Children.Add(_vergiFormPanel);

            var formActions = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            formActions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            formActions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            formActions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Delete and Save sit in the two auto-sized columns, so both stay right-aligned after
            // the star column.
            var vergiSilBtn = new Button
            {
                Content = "Sil",
                Height = 32,
                Padding = new Thickness(14, 0, 14, 0),
                Style = (Style)FindResource("TbBtnDanger")
            };
            vergiSilBtn.Click += BtnVergiSil_Click;
            Grid.SetColumn(vergiSilBtn, 1);
            formActions.Children.Add(vergiSilBtn);
            var vergiKaydetBtn = new Button
            {
                Content = "💾 Kaydet",
                Height = 32,
                Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(18, 0, 18, 0),
                Style = (Style)FindResource("TbBtnPrimary")
            };
            vergiKaydetBtn.Click += BtnVergiKaydet_Click;
            Grid.SetColumn(vergiKaydetBtn, 2);
            formActions.Children.Add(vergiKaydetBtn);
            contentPanel.Children.Add(formActions);

            stack.Children.Add(contentPanel);
            card.Child = stack;
            PnlCompanyContent.Children.Add(card);

            // The form is built before the first list load. The load is started without awaiting,
            // and LoadVergiKayitlariAsync catches its own errors and shows them in a message box.
            VergiFormunuKur();
            _ = LoadVergiKayitlariAsync();
        }

        // Secili tablonun kayitlarini listeye yukler
        private async Task LoadVergiKayitlariAsync()
        {
            // Keeps a local reference and returns if the section has not been built yet, since the
            // panel is created in AddVergiFonParametreleriSection.
            var panel = _vergiListPanel;
            if (panel == null) return;
            var t = SeciliVergiTablosu();
            var tablo = VergiTabloAdi(t);
            try
            {
                var connStr = GetConnectionString();
                // With no connection string the method returns silently and the list keeps
                // whatever it showed before.
                if (string.IsNullOrEmpty(connStr)) return;
                var kayitlar = new List<(Guid Guid, string Kod, string Ad)>();
                using (var conn = new SqlConnection(connStr))
                {
                    await conn.OpenAsync();
                    if (t == VergiTablo.GelirVergisi)
                    {
                        // The income-tax table goes through EnsureGelirVergisiTablosuAsync on the
                        // open connection before it is read.
                        await EnsureGelirVergisiTablosuAsync(conn);
                    }
                    else
                    {
                        // The definitions table is only read if INFORMATION_SCHEMA lists it. When
                        // the count is 0, a note replaces the list and no SELECT runs against the
                        // missing table.
                        using var chk = new SqlCommand("SELECT COUNT(1) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME='VERGI_FON_TANIMLARI'", conn);
                        var varSayisi = Convert.ToInt32(await chk.ExecuteScalarAsync());
                        if (varSayisi == 0)
                        {
                            panel.Children.Clear();
                            panel.Children.Add(new TextBlock { Text = "Bu Mikro sürümünde VERGI_FON_TANIMLARI tablosu yok.", Foreground = Hex("#8892A4"), FontSize = 12, TextWrapping = TextWrapping.Wrap });
                            return;
                        }
                    }
                    // Column names come from the per-table helper methods and are aliased to g,
                    // kod and ad, so the reader below works the same for both tables. Rows come
                    // back sorted by code in ascending order.
                    var sql = $@"SELECT {VergiGuidKolonu(t)} AS g, {VergiKodKolonu(t)} AS kod, {VergiBaslikKolonu(t)} AS ad
                         FROM {tablo} ORDER BY {VergiKodKolonu(t)} ASC";
                    using var cmd = new SqlCommand(sql, conn);
                    using var r = await cmd.ExecuteReaderAsync();
                    while (await r.ReadAsync())
                    {
                        // NULL GUID'li kayitlar listede gosterilmiyor
                        if (r["g"] != DBNull.Value)
                        kayitlar.Add(((Guid)r["g"], Convert.ToString(r["kod"], CultureInfo.InvariantCulture) ?? "", Convert.ToString(r["ad"], CultureInfo.InvariantCulture) ?? ""));
                    }
                }
                // The panel is cleared only after all rows were read, so a failed query leaves the
                // previous list on screen.
                panel.Children.Clear();
                var mutedBrush = Hex("#8892A4");
                var textBrush = Hex("#E2E8F0");
                if (kayitlar.Count == 0)
                {
                    // Empty-table state: a hint is shown in place of buttons.
                    panel.Children.Add(new TextBlock { Text = "Henüz kayıt yok — alttaki formu doldurup Kaydet'e basın.", Foreground = mutedBrush, FontSize = 12 });
                    return;
                }
                foreach (var (guidVal, kodVal, adVal) in kayitlar)
                {
                    // Each row becomes a full-width button labelled "code — name", for example
                    // "KDV18  —  KDV %18", with its GUID stored in Tag.
                    var itemBtn = new Button
                    {
                        Content = $"{kodVal}  —  {adVal}",
                        Height = 30,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        HorizontalContentAlignment = HorizontalAlignment.Left,
                        Margin = new Thickness(0, 2, 0, 2),
                        Padding = new Thickness(10, 0, 10, 0),
                        Foreground = textBrush,
                        Background = Hex("#252836"),
                        BorderBrush = Hex("#2A2D3E"),
                        BorderThickness = new Thickness(1),
                        Tag = guidVal
                    };
                    // The click reads the GUID back from the sender's Tag rather than the loop
                    // variable and loads that row into the form.
                    itemBtn.Click += async (s, ev) => await VergiKaydiniFormaYukleAsync((Guid)((Button)s).Tag);
                    panel.Children.Add(itemBtn);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Vergi kayıtları yüklenemedi:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Listeden bir kaydin secildigi yer: ilgili satir cekilip alanlara dolduruluyor
        private async Task VergiKaydiniFormaYukleAsync(Guid guid)
        {
            var t = SeciliVergiTablosu();
            try
            {
                var connStr = GetConnectionString();
                if (string.IsNullOrEmpty(connStr)) return;
                var alanlar = VergiAlanlari(t);
                // The SELECT column list is built from the same field list that built the form, so
                // every selected column has a matching text box key.
                var kolonlar = string.Join(", ", alanlar.Select(a => a.Item1));
                using (var conn = new SqlConnection(connStr))
                {
                    await conn.OpenAsync();
                    var sql = $@"SELECT {kolonlar} FROM {VergiTabloAdi(t)} WHERE {VergiGuidKolonu(t)} = @g";
                    using var cmd = new SqlCommand(sql, conn);
                    cmd.Parameters.AddWithValue("@g", guid);
                    using var r = await cmd.ExecuteReaderAsync();
                    // If the row no longer exists, the method returns without touching the form,
                    // the edited GUID or the title.
                    if (!await r.ReadAsync()) return;
                    foreach (var (kod, etiket, tip) in alanlar)
                    {
                        // A field without a text box is skipped.
                        if (!_vergiFormKutulari.TryGetValue(kod, out var tb)) continue;
                        var deger = r[kod];
                        // NULL shows as an empty box. Other values are formatted with the
                        // invariant culture, so a decimal 18.5 shows as "18.5", which Save parses
                        // back to the same value.
                        tb.Text = deger == DBNull.Value || deger == null ? "" : (Convert.ToString(deger, CultureInfo.InvariantCulture) ?? "");
                    }
                }
                // The GUID is set only after every box was filled, so a failed read leaves the
                // previous edit state in place.
                _vergiDuzenlenenGuid = guid;
                if (_vergiFormBaslik != null) _vergiFormBaslik.Text = "Kayıt Düzenleniyor";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Kayıt yüklenemedi:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Secili tablonun alanlarina gore form kutulari kuruluyor;
        // combo degistiginde de yeniden kuruluyor
        private void VergiFormunuKur()
        {
            // Does nothing until the section's form panel exists.
            if (_vergiFormPanel == null) return;
            _vergiFormPanel.Children.Clear();
            // The box dictionary is rebuilt together with the panel, so keys always match the
            // selected table's fields. The edited GUID is dropped because the new form belongs to
            // a fresh new-record state.
            _vergiFormKutulari.Clear();
            _vergiDuzenlenenGuid = null;
            var labelBrush = Hex("#E2E8F0");
            var darkTb = (Style)FindResource("DarkTb");
            foreach (var (kod, etiket, tip) in VergiAlanlari(SeciliVergiTablosu()))
            {
                var satir = new Grid { Margin = new Thickness(0, 3, 0, 3) };
                satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                satir.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                satir.Children.Add(new TextBlock { Text = etiket, Foreground = labelBrush, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 24, 0) });
                var tb = new TextBox { Height = 32, Width = 260, Style = darkTb };
                Grid.SetColumn(tb, 1);
                satir.Children.Add(tb);
                // The column code is the dictionary key; loading, validation and Save all look
                // boxes up by the same code.
                _vergiFormKutulari[kod] = tb;
                _vergiFormPanel.Children.Add(satir);
            }
            VergiFormunuTemizle();
        }

        // Forma girilmis olanlari temizler (Yeni Kayıt / Sil sonrasi 'sonraki kayit eklenebilir' goruntusu)
        private void VergiFormunuTemizle()
        {
            // Clears every box, drops the edited GUID and resets the title, leaving the form ready
            // for a new record.
            foreach (var tb in _vergiFormKutulari.Values)
                tb.Text = "";
            _vergiDuzenlenenGuid = null;
            if (_vergiFormBaslik != null) _vergiFormBaslik.Text = "Yeni Kayıt";
        }

        private async void BtnVergiKaydet_Click(object sender, RoutedEventArgs e)
        {
            var t = SeciliVergiTablosu();
            var alanlar = VergiAlanlari(t);
            var tabloAdi = VergiTabloAdi(t);
            var guidKolon = VergiGuidKolonu(t);
            var baslikKolon = VergiBaslikKolonu(t);

            // The title column is the only required field, and it is checked only when the form
            // has a box for it. Text made of spaces alone also fails.
            if (_vergiFormKutulari.TryGetValue(baslikKolon, out var zorunluTb) && string.IsNullOrWhiteSpace(zorunluTb.Text))
            {
                MessageBox.Show("Vergi adı boş olamaz.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Every field is parsed before the connection opens, so one bad value stops the save
            // without any database work.
            var degerler = new Dictionary<string, object?>();
            foreach (var (kod, etiket, tip) in alanlar)
            {
                // A field with no box is treated as empty input; whitespace at either end is
                // trimmed.
                var raw = _vergiFormKutulari.TryGetValue(kod, out var kutu) ? (kutu.Text ?? "").Trim() : "";
                switch (tip)
                {
                    case "int":
                        // An empty int field is stored as 0. Text such as "12.0" or "1 000" fails
                        // TryParse, and the save is cancelled with a warning naming the field.
                        if (raw == "") { degerler[kod] = 0; break; }
                        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var intVal))
                        {
                            MessageBox.Show($"'{etiket}' tam sayı olmalı.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                        degerler[kod] = intVal;
                        break;
                    case "decimal":
                        if (raw == "") { degerler[kod] = 0m; break; }
                        // Commas become dots before parsing with the invariant culture, so "18,5"
                        // and "18.5" both give 18.5m. "1.234,5" becomes "1.234.5" and is rejected.
                        // An empty box is stored as 0m.
                        if (!decimal.TryParse(raw.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var decVal))
                        {
                            MessageBox.Show($"'{etiket}' sayı olmalı.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                        degerler[kod] = decVal;
                        break;
                    default:
                        // Any other type is stored as the trimmed text, so an empty box saves an
                        // empty string.
                        degerler[kod] = raw;
                        break;
                }
            }
            try
            {
                var connStr = GetConnectionString();
                if (string.IsNullOrEmpty(connStr)) return;
                using (var conn = new SqlConnection(connStr))
                {
                    await conn.OpenAsync();
                    if (t == VergiTablo.GelirVergisi)
                    {
                        await EnsureGelirVergisiTablosuAsync(conn);
                    }
                    // A null edited GUID means insert with a newly generated GUID; otherwise the
                    // same GUID drives an UPDATE.
                    var yeni = _vergiDuzenlenenGuid == null;
                    var guid = _vergiDuzenlenenGuid ?? Guid.NewGuid();
                    if (yeni)
                    {
                        // Yeni kayit: sabit/audit kolonlari varsayilan degerlerle,
                        // diger alanlar formdan gelen kullanici girdileriyle
                        var tanimlarSutun = @"(vf_Guid, vf_DBCno, vf_SpecRECno, vf_iptal, vf_fileid, vf_hidden, vf_kilitli, vf_degisti,
                               vf_checksum, vf_create_user, vf_create_date, vf_lastup_user, vf_lastup_date,
                               vf_special1, vf_special2, vf_special3, vf_firma_no, vf_sira_no, vf_kodu, vf_uzun_adi,
                               vf_kisa_adi, vf_orani, vf_sabit_tutar, vf_giris_masraf_kodu, vf_giris_muh_kodu,
                               vf_cikis_muh_kodu, vf_kdvli, vf_bsbayadahil)";
                        // Each placeholder other than @g is a field code with "@" in front. Every
                        // one of them must appear in the field list, otherwise the statement fails
                        // for an undeclared variable.
                        var tanimlarDeger = @"(@g, 0, 0, 0, 608, 0, 0, 0, 0, 0, GETDATE(), 0, GETDATE(), '', '', '', 0,
                               @vf_sira_no, @vf_kodu, @vf_uzun_adi, @vf_kisa_adi, @vf_orani, 0,
                               @vf_giris_masraf_kodu, @vf_giris_muh_kodu, @vf_cikis_muh_kodu, 0, 0)";
                        var gelirSutun = @"(VergiGuid, VNo, VergiCreateUser, VergiCreateDate, VergiLastupUser, VergiLastupDate,
                               VergiAdi, VergiStopajYuzdesi, VergiFonYuzdesi, VergiMuhKodu, FonMuhKodu,
                               MuhtasarOdemeTuru, FaturaVergiKodu)";
                        var gelirDeger = @"(@g, @VNo, 0, GETDATE(), 0, GETDATE(), @VergiAdi, @VergiStopajYuzdesi,
                               @VergiFonYuzdesi, @VergiMuhKodu, @FonMuhKodu, @MuhtasarOdemeTuru, @FaturaVergiKodu)";
                        // The table name is picked with the same table test as the SQL text chosen
                        // above.
                        var insertSql = t == VergiTablo.GelirVergisi ? $"INSERT INTO GVERGISI_FON_PARAMETRELERI {gelirSutun} VALUES {gelirDeger}" : $"INSERT INTO VERGI_FON_TANIMLARI {tanimlarSutun} VALUES {tanimlarDeger}";
                        using var cmd = new SqlCommand(insertSql, conn);
                        cmd.Parameters.AddWithValue("@g", guid);
                        // One parameter is added per form field, named "@" plus its column code,
                        // with the value parsed earlier.
                        foreach (var (kod, etiket, tip) in alanlar)
                            cmd.Parameters.AddWithValue("@" + kod, degerler[kod] ?? DBNull.Value);
                        await cmd.ExecuteNonQueryAsync();
                    }
                    else
                    {
                        // Builds the SET clause from the field list, for example "VNo = @VNo,
                        // VergiAdi = @VergiAdi". Parameter names follow the same pattern as in the
                        // insert.
                        var setlar = string.Join(", ", alanlar.Select(a => $"{a.Item1} = @{a.Item1}"));
                        if (t == VergiTablo.GelirVergisi)
                        {
                            // Only the income-tax table gets its last-update columns refreshed on
                            // edit; the definitions table's update changes form fields alone.
                            setlar += @", VergiLastupUser = 0, VergiLastupDate = GETDATE()";
                        }
                        using var cmd = new SqlCommand($@"UPDATE {tabloAdi} SET {setlar} WHERE {guidKolon} = @g", conn);
                        cmd.Parameters.AddWithValue("@g", guid);
                        foreach (var (kod, etiket, tip) in alanlar)
                            cmd.Parameters.AddWithValue("@" + kod, degerler[kod] ?? DBNull.Value);
                        await cmd.ExecuteNonQueryAsync();
                    }
                    // After an insert the form switches to edit mode for the new row. A second
                    // Save on the same form updates that row and does not insert it again.
                    _vergiDuzenlenenGuid = guid;
                    if (_vergiFormBaslik != null) _vergiFormBaslik.Text = "Kayıt Düzenleniyor";
                    // The list is reloaded before the success message, so the saved row is already
                    // visible when the message appears.
                    await LoadVergiKayitlariAsync();
                    MessageBox.Show("Kayıt başarıyla kaydedildi.", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Kayıt kaydedilemedi:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnVergiSil_Click(object sender, RoutedEventArgs e)
        {
            // Deleting needs a row loaded from the list or just saved; in new-record mode only a
            // warning is shown.
            if (_vergiDuzenlenenGuid == null) { MessageBox.Show("Önce listeden silinecek kaydı seçin.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            var t = SeciliVergiTablosu();
            // Asks for confirmation, warning that documents using this tax will show the field as
            // empty. Any answer other than Yes stops here.
            if (MessageBox.Show("Seçili vergi kaydı silinsin mi?\n\nBu vergiyi kullanan evraklarda ilgili alan boş görünür.", "Kayıt Sil", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            try
            {
                var connStr = GetConnectionString();
                if (string.IsNullOrEmpty(connStr)) return;
                using (var conn = new SqlConnection(connStr))
                {
                    await conn.OpenAsync();
                    // The row is removed by GUID alone. If it is already gone, the DELETE affects
                    // no rows and the list still refreshes.
                    using var cmd = new SqlCommand($@"DELETE FROM {VergiTabloAdi(t)} WHERE {VergiGuidKolonu(t)} = @g", conn);
                    cmd.Parameters.AddWithValue("@g", _vergiDuzenlenenGuid.Value);
                            await cmd.ExecuteNonQueryAsync();
                    // The form is cleared before the reload, so the deleted GUID can't be used by
                    // a later Save or Delete.
                    VergiFormunuTemizle();
                    await LoadVergiKayitlariAsync();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Kayıt silinemedi:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns the label of the first SMTP_PREFIXLERI pair whose slug equals the argument. If
        /// none matches, it returns the slug itself, so an unknown "abc" comes back as "abc".
        /// </summary>
        private static string SmtpPrefixEtiketi(string slug)
        {
            foreach (var (s, e) in SMTP_PREFIXLERI)
                if (s == slug) return e;
            return slug;
        }
    }
}
