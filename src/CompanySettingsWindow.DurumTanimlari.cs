/*
 * Manages two lists of status rows in SQL Server from the settings window:
 * CALDEVAN_gorev_durumlari, with name, badge colour, text colour, order, default flag and delete,
 * and CALDEVAN_is_durumlari, with add, edit and ordering. Every handler reads the connection
 * string, opens its own SqlConnection, runs parameterised commands and then calls a reload method.
 * The gorev handlers, except the default-radio handler, first run EnsureGorevDurumTablosuAsync so
 * the table, its columns and its seed rows exist. Each row's edit controls reach the click
 * handlers through a tuple in the button's Tag. The add-row controls live in fields that are
 * recreated on every load.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;


namespace alvatix
{
    /// <summary>Admin müşteri durumlarını veritabanında yönetir (CALDEVAN_gorev_durumlari); rozet rengi DB'den okunur.</summary>
    public partial class CompanySettingsWindow : Window
    {
        // ─── Müşteri Durumları (veritabanı) ──────────────────────────────────

        /// <summary>Rozet yazı rengi combobox'ı (Beyaz #fff / Siyah #000).</summary>
        private static ComboBox YaziRenkComboOlustur(Style darkCombo, string seciliHex)
        {
            // Builds a two-item picker whose Tag strings are the stored values. Item order
            // matters: index 0 is white ("#fff") and index 1 is black ("#000"), and the selection
            // logic below relies on those positions.
            var cmb = new ComboBox { Height = 32, Width = 90, Margin = new Thickness(8, 0, 0, 0), Style = darkCombo, ToolTip = "Rozet yazı rengi" };
            cmb.Items.Add(new ComboBoxItem { Content = "Beyaz", Tag = "#fff" });
            cmb.Items.Add(new ComboBoxItem { Content = "Siyah", Tag = "#000" });
            // The stored value is normalised before matching, so "#000", "000", "#000000" and "
            // #000 " are treated alike. A null value becomes an empty string and so falls through
            // to white.
            string t = (seciliHex ?? "").Replace("#", "").Trim().ToLowerInvariant();
            // Only a black value selects index 1. Everything else, including "#FFF", "#123" or an
            // empty string, selects white.
            cmb.SelectedIndex = (t == "000" || t == "000000") ? 1 : 0;
            return cmb;
        }

        /// <summary>
        /// Reads the Tag string of the selected item. It returns "#fff" when nothing is selected or
        /// the item carries no string tag, so callers never get null.
        /// </summary>
        private static string YaziRenkComboDegeri(ComboBox cmb)
            => ((cmb.SelectedItem as ComboBoxItem)?.Tag as string) ?? "#fff";

        /// <summary>Renk metnini hex'e çevirir: boşsa nötr gri, '#' yoksa eklenir.</summary>
        private static string RenkNormalize(string renk)
        {
            // Only '#' is added. A value that does not parse as a colour throws a FormatException.
            // For example, "abc" is returned as "#abc", and an empty or blank value becomes "#6c757d".
            string r = (renk ?? "").Trim();
            // Blank input is not treated as an error. It stores the same neutral grey that the
            // load query uses when bgBadge is NULL.
            if (r == "") return "#6c757d";
            if (!r.StartsWith("#")) r = "#" + r;
            // The parse result is discarded; the call only validates. The rethrown FormatException
            // carries the offending text, and callers show it through their own "could not add" or
            // "could not update" message boxes.
            try { ColorConverter.ConvertFromString(r); }
            catch (FormatException) { throw new FormatException("Geçersiz renk: " + r); }
            return r;
        }

        /// <summary>
        /// Decides whether a row is the protected "completed" status. It matches either by id 1 or
        /// by a name starting with "tamamland" in any casing after leading blanks are dropped. For
        /// example, id 7 named " TAMAMLANDI" counts, while id 2 named "Yapılacak" does not. The
        /// parameter ad must not be null; the callers here pass "" or a reader string.
        /// </summary>
        private static bool TamamlandiDurumuMu(int id, string ad)
            => id == 1 || ad.TrimStart().StartsWith("tamamland", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>Tabloyu ve eksik sütunları oluşturur; satır yoksa varsayılan 3 kaydı ekler.</summary>
        private static async Task EnsureGorevDurumTablosuAsync(SqlConnection conn)
        {
            // Runs as three separate batches on the same open connection. The first creates the
            // table if it is missing. The second adds any missing column. The third seeds three
            // rows only when the table is empty and then repairs the color column. Every batch is
            // guarded, so repeating the method on each load or edit is harmless.
            var cmd = new SqlCommand(@"
                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'CALDEVAN_gorev_durumlari')
                    CREATE TABLE CALDEVAN_gorev_durumlari (
                        id INT IDENTITY(1,1) PRIMARY KEY, durum_adi NVARCHAR(200) NULL,
                        bgBadge NVARCHAR(50) NULL, textColor NVARCHAR(50) NULL, bgButton NVARCHAR(50) NULL,
                        varsayilan BIT NOT NULL DEFAULT 0, color NVARCHAR(50) NULL, sira INT NOT NULL DEFAULT 0);", conn);
            using (cmd)
                await cmd.ExecuteNonQueryAsync();
            // Eski kurulumlar (önceki arayüzün bıraktığı tablo) yeni alanlardan eksik kalabilir.
            cmd = new SqlCommand(@"
                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='CALDEVAN_gorev_durumlari' AND COLUMN_NAME='bgBadge') ALTER TABLE CALDEVAN_gorev_durumlari ADD bgBadge NVARCHAR(50) NULL;
                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='CALDEVAN_gorev_durumlari' AND COLUMN_NAME='textColor') ALTER TABLE CALDEVAN_gorev_durumlari ADD textColor NVARCHAR(50) NULL;
                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='CALDEVAN_gorev_durumlari' AND COLUMN_NAME='bgButton') ALTER TABLE CALDEVAN_gorev_durumlari ADD bgButton NVARCHAR(50) NULL;
                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='CALDEVAN_gorev_durumlari' AND COLUMN_NAME='varsayilan') ALTER TABLE CALDEVAN_gorev_durumlari ADD varsayilan BIT NOT NULL DEFAULT 0;
                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='CALDEVAN_gorev_durumlari' AND COLUMN_NAME='color') ALTER TABLE CALDEVAN_gorev_durumlari ADD color NVARCHAR(50) NULL;
                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='CALDEVAN_gorev_durumlari' AND COLUMN_NAME='sira') ALTER TABLE CALDEVAN_gorev_durumlari ADD sira INT NOT NULL DEFAULT 0;", conn);
            // Adding a NOT NULL column with a DEFAULT fills existing rows with 0, so older rows
            // get varsayilan = 0 and sira = 0. Those rows then sort first by sira and are ordered
            // among themselves by id.
            using (cmd)
                await cmd.ExecuteNonQueryAsync();
            // Only the seeded "Yapılacak" row is marked as default. The trailing UPDATE runs every
            // time and copies textColor into color where color had been set equal to the badge
            // background. For example, bgBadge '#28a745', color '#28a745' and textColor '#fff'
            // leaves color as '#fff'.
            cmd = new SqlCommand(@"
                IF NOT EXISTS (SELECT 1 FROM CALDEVAN_gorev_durumlari)
                    INSERT INTO CALDEVAN_gorev_durumlari (durum_adi, bgBadge, textColor, bgButton, varsayilan, color, sira) VALUES
                    (N'Tamamlandı', '#28a745', '#fff', '#28a745', 0, '#fff', 3),
                    (N'Yapılacak', '#ffc107', '#000', '#ffc107', 1, '#000', 1),
                    (N'Devam Ediyor', '#17a2b8', '#fff', '#17a2b8', 0, '#fff', 2);
                UPDATE CALDEVAN_gorev_durumlari SET color = textColor
                WHERE textColor IS NOT NULL AND textColor <> '' AND color = bgBadge AND textColor <> bgBadge;", conn);
            using (cmd)
                await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Queries every status row and rebuilds the whole card from scratch on each call. The card
        /// holds a header, a help text, the add row and one editable grid per row. The reader stays
        /// open while controls are created, so rows are streamed straight into the UI.
        /// </summary>
        private async Task LoadGorevDurumlariAsync()
        {
            string connStr = GetConnectionString();
            // A missing connection string ends the load silently, leaving any earlier content in
            // place.
            if (string.IsNullOrEmpty(connStr)) return;

            // Badge colour falls back from bgBadge to neutral grey; text colour falls back from
            // textColor to color, then white. Order is by
            // sira, with id breaking ties, so rows with equal sira keep insertion order.
            const string sql = @"SELECT id, ISNULL(durum_adi,N''), ISNULL(bgBadge,'#6c757d'), ISNULL(sira,0), varsayilan,
                                 ISNULL(textColor, ISNULL(color,'#fff'))
                                 FROM CALDEVAN_gorev_durumlari ORDER BY sira, id";
            try
            {
                using var conn = new SqlConnection(connStr);
                await conn.OpenAsync();
                await EnsureGorevDurumTablosuAsync(conn);
                using var cmd = new SqlCommand(sql, conn);
                using var rdr = await cmd.ExecuteReaderAsync();
                // The target panel is checked only after the query has run. An early return here
                // still disposes the reader, command and connection through the using
                // declarations.
                if (_gorevDurumListPanel == null) return;
                var pnl = _gorevDurumListPanel;
                pnl.Children.Clear();

                var pasifBtnStyle = (Style)FindResource("TbBtnSecondary");
                // Fixed dark-theme colours are built directly as ARGB values; they are shared by
                // the card, its header and the muted labels.
                var dark = new Color { A = 0xFF, R = 0x1E, G = 0x22, B = 0x30 };
                var border = new Color { A = 0xFF, R = 0x2A, G = 0x2D, B = 0x3E };
                var header = new Color { A = 0xFF, R = 0x25, G = 0x2A, B = 0x3A };
                var textSoft = new Color { A = 0xFF, R = 0xE2, G = 0xE8, B = 0xF0 };
                var muted = new Color { A = 0xFF, R = 0x88, G = 0x92, B = 0xA4 };
                var darkCombo = (Style)FindResource("DarkTb");

                var container = new Border
                {
                    Background = new SolidColorBrush(dark),
                    BorderBrush = new SolidColorBrush(border),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Margin = new Thickness(0, 0, 0, 14)
                };
                var stack = new StackPanel();
                stack.Children.Add(new Border
                {
                    Background = new SolidColorBrush(header),
                    CornerRadius = new CornerRadius(8, 8, 0, 0),
                    Padding = new Thickness(14, 10, 14, 10),
                    Child = new TextBlock { Text = "Servis Durumları (Teknik Servis Kanban Kolonları)", Foreground = new SolidColorBrush(textSoft), FontSize = 14, FontWeight = FontWeights.SemiBold }
                });
                var body = new StackPanel { Margin = new Thickness(14, 8, 14, 12) };
                body.Children.Add(new TextBlock { Text = "Teknik servis panosundaki kolonlar/durumlar. Renk = rozet arka planı (hex); Sıra = kolon sırası; Varsayılan = yeni servis kaydının başlangıç durumu. 'Tamamlandı' (id=1) sistemde sabittir — adı/rengi listede her zaman sabit gösterilir, silinemez. İşlemler anında kaydedilir.", Foreground = new SolidColorBrush(muted), FontSize = 12, Margin = new Thickness(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap });

                // Yeni durum ekleme satırı
                var addRow = new Grid { Margin = new Thickness(0, 0, 0, 10) };
                // Add-row layout: a stretching name box, then auto-sized columns for the badge
                // colour box, the text-colour picker and the button.
                addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // These fields are replaced on every load. The add handler therefore always reads
                // the controls currently on screen rather than ones from a previous rebuild.
                _txtYeniDurumAd = new TextBox { Height = 32, Style = darkCombo };
                // Enter in the name box runs the same path as the Add button. Passing null for the
                // event args is fine because the handler never reads them.
                _txtYeniDurumAd.KeyDown += (s, ev) => { if (ev.Key == System.Windows.Input.Key.Enter) BtnGorevDurumEkle_Click(s, null); };
                addRow.Children.Add(_txtYeniDurumAd);
                _txtYeniDurumRenk = new TextBox { Height = 32, Width = 90, Margin = new Thickness(8, 0, 0, 0), Style = darkCombo, Text = "#0065ff", ToolTip = "Rozet arka plan rengi (hex)" };
                Grid.SetColumn(_txtYeniDurumRenk, 1);
                addRow.Children.Add(_txtYeniDurumRenk);
                // New statuses start with white text, matching the picker's default index 0.
                _cmbYeniDurumYazi = YaziRenkComboOlustur(darkCombo, "#fff");
                Grid.SetColumn(_cmbYeniDurumYazi, 2);
                addRow.Children.Add(_cmbYeniDurumYazi);
                var btnAdd = new Button { Content = "➕ Ekle", Height = 32, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(14, 0, 14, 0), Style = (Style)FindResource("TbBtnPrimary") };
                btnAdd.Click += BtnGorevDurumEkle_Click;
                Grid.SetColumn(btnAdd, 3);
                addRow.Children.Add(btnAdd);
                body.Children.Add(addRow);

                // Columns are read by position from the SELECT: 0 id, 1 name, 2 badge colour, 3
                // sira, 4 varsayilan, 5 text colour. The ISNULLs already cover NULLs, and the
                // IsDBNull checks repeat the same fallbacks.
                while (await rdr.ReadAsync())
                {
                    int id = rdr.GetInt32(0);
                    string ad = rdr.IsDBNull(1) ? "" : rdr.GetString(1);
                    string renk = rdr.IsDBNull(2) ? "#6c757d" : rdr.GetString(2);
                    int sira = rdr.IsDBNull(3) ? 0 : rdr.GetInt32(3);

                    // Row layout: column 0 is order, 1 is the 40px badge preview, 2 is the
                    // stretching name, 3 is badge hex, 4 is the 100px text-colour picker, 5 is the
                    // 90px "#id" label, and 6 holds the buttons and the default radio.
                    var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    var badgePrev = Hex(renk);
                    var tbSira = new TextBox { Text = sira.ToString(), Height = 32, Style = darkCombo, ToolTip = "Kolon sırası (küçükten büyüğe)" };
                    Grid.SetColumn(tbSira, 0);
                    grid.Children.Add(tbSira);

                    var badgeBorder = new Border { Background = badgePrev, Width = 30, Height = 26, CornerRadius = new CornerRadius(5), Margin = new Thickness(0, 0, 8, 0) };
                    var hexBadgeText = new TextBlock { Text = "#", FontSize = 11, FontWeight = FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = new SolidColorBrush(Colors.White) };
                    badgeBorder.Child = hexBadgeText;
                    Grid.SetColumn(badgeBorder, 1);
                    grid.Children.Add(badgeBorder);

                    var tbAd = new TextBox { Text = ad, Height = 32, Style = darkCombo };
                    Grid.SetColumn(tbAd, 2);
                    grid.Children.Add(tbAd);
                    var tbRenk = new TextBox { Text = renk, Height = 32, Width = 90, Margin = new Thickness(8, 0, 0, 0), Style = darkCombo, ToolTip = "Rozet arka plan rengi (hex)" };
                    // Live preview of the badge colour. Any exception from Hex is swallowed, so
                    // half-typed text such as "#1f" keeps the previous preview colour instead of
                    // crashing the window.
                    tbRenk.TextChanged += (_, _) => { try { badgeBorder.Background = Hex(tbRenk.Text); } catch { } };
                    Grid.SetColumn(tbRenk, 3);
                    grid.Children.Add(tbRenk);
                    // Column 5 of the query feeds the text-colour picker. It falls back from
                    // textColor to color to "#fff", so a row whose textColor is NULL still shows
                    // its older color value.
                    var cmbYazi = YaziRenkComboOlustur(darkCombo, rdr.IsDBNull(5) ? "#fff" : rdr.GetString(5));
                    Grid.SetColumn(cmbYazi, 4);
                    grid.Children.Add(cmbYazi);
                    // Despite its name, this label shows the database id, for example "#4", not
                    // the order value.
                    var tbSiraDisplay = new TextBlock { Text = "#" + id, FontSize = 11, Foreground = new SolidColorBrush(muted), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
                    Grid.SetColumn(tbSiraDisplay, 5);
                    grid.Children.Add(tbSiraDisplay);
                    var btnPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(8, 0, 0, 0) };
                    // The Tag carries the row id plus the live controls, each cast to object. The
                    // update handler pattern-matches this exact five-element shape and reads
                    // whatever the user has typed by the time of the click.
                    var btnSave = new Button { Content = "💾", Width = 34, Height = 32, Style = pasifBtnStyle, Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Durumu Kaydet", Tag = (id, (object)tbAd, (object)tbRenk, (object)cmbYazi, (object)tbSira) };
                    btnSave.Click += BtnGorevDurumGuncelle_Click;
                    btnPanel.Children.Add(btnSave);
                    // The completed status gets no delete button. The delete handler repeats the
                    // check against the current name text.
                    if (!TamamlandiDurumuMu(id, ad))
                    {
                        var btnDel = new Button { Content = "🗑", Width = 34, Height = 32, Style = pasifBtnStyle, Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Durumu Sil", Margin = new Thickness(6, 0, 0, 0), Tag = (id, (object)tbAd) };
                        btnDel.Click += BtnGorevDurumSil_Click;
                        btnPanel.Children.Add(btnDel);
                    }
                    // IsChecked is set in the initialiser, before the Checked handler is attached
                    // on the next line. Loading the list therefore marks the stored default
                    // without writing to the database. A NULL varsayilan comes back as DBNull,
                    // fails the bool pattern and leaves the radio unchecked.
                    var rbVarsayilan = new RadioButton { Content = "Varsayılan", FontSize = 11, Foreground = new SolidColorBrush(muted), GroupName = "GorevDurumVarsayilan", Margin = new Thickness(6, 0, 0, 0), IsChecked = rdr["varsayilan"] is bool vb && vb, Tag = id, Style = darkCombo };
                    // The shared GroupName makes WPF uncheck the other rows' radios in the UI. The
                    // handler then makes the same change in the table.
                    rbVarsayilan.Checked += RadioGorevDurumVarsayilan_Checked;
                    btnPanel.Children.Add(rbVarsayilan);
                    Grid.SetColumn(btnPanel, 6);
                    grid.Children.Add(btnPanel);

                    body.Children.Add(grid);
                }
                stack.Children.Add(body);
                container.Child = stack;
                pnl.Children.Add(container);
            }
            catch (Exception ex)
            {
                // Any failure, from connecting, schema setup or reading to control creation, ends
                // in this single error box. Controls added before the failure stay in the cleared
                // panel, but the card itself is only attached at the end.
                MessageBox.Show("Müşteri durumları yüklenemedi:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Validates the name, normalises the colour, rejects duplicates, inserts the row and then
        /// calls GorevDurumlariYukleAsync. Every early return leaves the name box untouched so the
        /// user can correct it.
        /// </summary>
        private async void BtnGorevDurumEkle_Click(object sender, RoutedEventArgs e)
        {
            string ad = _txtYeniDurumAd?.Text?.Trim() ?? "";
            // The name is trimmed first, so input made only of blanks counts as empty.
            if (ad == "") { MessageBox.Show("Durum adı boş olamaz.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            try
            {
                string connStr = GetConnectionString();
                if (string.IsNullOrEmpty(connStr)) return;
                // Colour normalisation sits inside the try, so an invalid hex value such as "#zz"
                // surfaces as "Durum eklenemedi" with the "Geçersiz renk" text, and nothing is
                // written.
                string renk = RenkNormalize(_txtYeniDurumRenk?.Text);
                string yazi = _cmbYeniDurumYazi != null ? YaziRenkComboDegeri(_cmbYeniDurumYazi) : "#fff";
                using var conn = new SqlConnection(connStr);
                await conn.OpenAsync();
                await EnsureGorevDurumTablosuAsync(conn);
                // The duplicate test is exact equality in SQL. Whether "yapılacak" clashes with
                // "Yapılacak" depends on the column's collation, not on this code.
                using (var checkCmd = new SqlCommand("SELECT COUNT(*) FROM CALDEVAN_gorev_durumlari WHERE durum_adi = @ad", conn))
                {
                    checkCmd.Parameters.AddWithValue("@ad", ad);
                    if (Convert.ToInt32(await checkCmd.ExecuteScalarAsync()) > 0) { MessageBox.Show("Bu adla bir durum zaten kayıtlı.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                }
                // bgButton mirrors bgBadge, and color mirrors textColor. The new row goes to the
                // end of the order: with sira values 1, 2 and 3 it gets 4, and an empty table
                // gives ISNULL(NULL, 0) + 1 = 1. New rows are never the default.
                const string ins = @"INSERT INTO CALDEVAN_gorev_durumlari (durum_adi, bgBadge, textColor, bgButton, varsayilan, color, sira)
                    VALUES (@ad, @renk, @yazi, @renk, 0, @yazi, (SELECT ISNULL(MAX(sira), 0) + 1 FROM CALDEVAN_gorev_durumlari))";
                using (var checkCmd = new SqlCommand(ins, conn))
                {
                    checkCmd.Parameters.AddWithValue("@ad", ad);
                    checkCmd.Parameters.AddWithValue("@renk", renk);
                    checkCmd.Parameters.AddWithValue("@yazi", yazi);
                    await checkCmd.ExecuteNonQueryAsync();
                }
                // Only the name is cleared after a successful insert. The colour box and the
                // text-colour picker keep their values for the next entry.
                if (_txtYeniDurumAd != null) _txtYeniDurumAd.Text = "";
                await GorevDurumlariYukleAsync();
            }
            catch (Exception ex) { MessageBox.Show("Durum eklenemedi:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Saves one row from the controls carried in the button Tag: name, badge colour, text
        /// colour and order. Both colour column pairs are written, so bgButton and color stay equal
        /// to bgBadge and textColor.
        /// </summary>
        private async void BtnGorevDurumGuncelle_Click(object sender, RoutedEventArgs e)
        {
            // A Tag that is missing or differently shaped makes the click do nothing, with no
            // message.
            if ((sender as Button)?.Tag is not (int id, TextBox tbAd, TextBox tbRenk, ComboBox cmbYazi, TextBox tbSira)) return;
            string ad = tbAd.Text?.Trim() ?? "";
            if (ad == "") { MessageBox.Show("Durum adı boş olamaz.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            try
            {
                string connStr = GetConnectionString();
                if (string.IsNullOrEmpty(connStr)) return;
                string renk = RenkNormalize(tbRenk.Text);
                string yazi = YaziRenkComboDegeri(cmbYazi);
                // Order text that does not parse becomes 0. For example, "abc" or an empty box
                // saves sira = 0, which sorts the row ahead of rows with positive order,
                // tie-broken by id.
                int sira = int.TryParse(tbSira.Text?.Trim(), out int s) ? s : 0;
                using var conn = new SqlConnection(connStr);
                await conn.OpenAsync();
                await EnsureGorevDurumTablosuAsync(conn);
                // Unlike the add path, this update has no duplicate-name check and no protection
                // for the completed row. Its name and colours can be changed here, and only
                // deletion is blocked.
                using (var updCmd = new SqlCommand(@"UPDATE CALDEVAN_gorev_durumlari SET durum_adi=@ad, bgBadge=@renk, bgButton=@renk,
                    textColor=@yazi, color=@yazi, sira=@sira WHERE id=@id", conn))
                {
                    updCmd.Parameters.AddWithValue("@ad", ad);
                    updCmd.Parameters.AddWithValue("@renk", renk);
                    updCmd.Parameters.AddWithValue("@yazi", yazi);
                    updCmd.Parameters.AddWithValue("@sira", sira);
                    updCmd.Parameters.AddWithValue("@id", id);
                    await updCmd.ExecuteNonQueryAsync();
                }
                await GorevDurumlariYukleAsync();
            }
            catch (Exception ex) { MessageBox.Show("Durum güncellenemedi:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Refuses to delete the completed status and asks for confirmation. It deletes by id and
        /// then, in a second command, promotes a new default if none remains, before calling the
        /// reload method.
        /// </summary>
        private async void BtnGorevDurumSil_Click(object sender, RoutedEventArgs e)
        {
            // Only the id and the name box are needed. The name serves both the protection check
            // and the confirmation text.
            if ((sender as Button)?.Tag is not (int id, TextBox tbAd)) return;
            // This check uses the name currently typed in the row, so typing a name beginning with
            // "Tamamland" into any row also blocks its deletion.
            if (TamamlandiDurumuMu(id, tbAd.Text ?? "")) { MessageBox.Show("Tamamlandı durumu silinemez.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // Any answer other than Yes, including closing the dialog, cancels before a connection
            // is opened.
            if (MessageBox.Show($"'{tbAd.Text?.Trim()}' durumu silinsin mi?\n\nBu durumdaki görevler kanban'da kolonsuz kalır (durumları başka bir duruma taşınmaz).", "Durum Sil", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                string connStr = GetConnectionString();
                if (string.IsNullOrEmpty(connStr)) return;
                using var conn = new SqlConnection(connStr);
                await conn.OpenAsync();
                await EnsureGorevDurumTablosuAsync(conn);
                // Rows that referenced this status are not touched here; the confirmation text
                // tells the user they are left without a column.
                using (var delCmd = new SqlCommand("DELETE FROM CALDEVAN_gorev_durumlari WHERE id = @id", conn))
                {
                    delCmd.Parameters.AddWithValue("@id", id);
                    await delCmd.ExecuteNonQueryAsync();
                }
                // Silinen durum varsayılandı (veya hiç yoktu) -> ilk kullanıcı durumunu varsayılan yap.
                using (var delCmd = new SqlCommand(@"
                    IF NOT EXISTS (SELECT 1 FROM CALDEVAN_gorev_durumlari WHERE varsayilan = 1)
                        UPDATE t SET varsayilan = 1 FROM (SELECT TOP 1 * FROM CALDEVAN_gorev_durumlari
                            WHERE durum_adi NOT LIKE N'Tamamland%' AND durum_adi NOT LIKE N'TAMAMLAND%'
                            ORDER BY sira ASC, id ASC) t", conn))
                    await delCmd.ExecuteNonQueryAsync();
                // When no default is left, the lowest-ordered row whose name does not start with
                // "Tamamland" becomes default. For example, after deleting the default "Yapılacak"
                // (sira 1) while "Devam Ediyor" (sira 2) and "Tamamlandı" (sira 3) remain, "Devam
                // Ediyor" is promoted. Rows with a NULL name fail NOT LIKE and are skipped, and if
                // only completed rows remain, nothing changes.
                await GorevDurumlariYukleAsync();
            }
            catch (Exception ex) { MessageBox.Show("Durum silinemedi:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Fires only on user clicks, not during list construction. It writes the new default
        /// directly and does not reload the list, since the radio group already shows the change.
        /// </summary>
        private async void RadioGorevDurumVarsayilan_Checked(object sender, RoutedEventArgs e)
        {
            if ((sender as RadioButton)?.Tag is not int id) return;
            try
            {
                string connStr = GetConnectionString();
                if (string.IsNullOrEmpty(connStr)) return;
                using var conn = new SqlConnection(connStr);
                await conn.OpenAsync();
                // All defaults are cleared first so that, once the next command runs, only the
                // chosen id has varsayilan = 1.
                using (var cmd0 = new SqlCommand("UPDATE CALDEVAN_gorev_durumlari SET varsayilan = 0 WHERE varsayilan = 1", conn))
                    await cmd0.ExecuteNonQueryAsync();
                // The id comes from the radio's Tag and was set from the row's database id when
                // the row was built.
                using (var cmd0 = new SqlCommand("UPDATE CALDEVAN_gorev_durumlari SET varsayilan = 1 WHERE id = @id", conn))
                {
                    cmd0.Parameters.AddWithValue("@id", id);
                    await cmd0.ExecuteNonQueryAsync();
                }
            }
            catch (Exception ex) { MessageBox.Show("Varsayılan durum ayarlanamadı:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        // ─── Servis Durumları (teknik servis, ayrı tablo CALDEVAN_is_durumlari) ──

        private void AddServisDurumlariSection()
        {
            // Builds the card for the second table, CALDEVAN_is_durumlari, with the same dark
            // styling: a header, a help text, an add row with name, badge colour and button, and
            // an empty list panel for the rows.
            var dark = Hex("#1E2230"); var border = Hex("#2A2D3E"); var header = Hex("#252A3A");
            var textSoft = Hex("#E2E8F0"); var muted = Hex("#8892A4");
            var darkCombo = (Style)FindResource("DarkTb");

            var container = new Border
            {
                Background = dark, BorderBrush = border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 0, 0, 14)
            };
            var stack = new StackPanel();
            stack.Children.Add(new Border
            {
                Background = header, CornerRadius = new CornerRadius(8, 8, 0, 0), Padding = new Thickness(14, 10, 14, 10),
                Child = new TextBlock { Text = "Servis Durumları (Teknik Servis Kanban Kolonları)", Foreground = textSoft, FontSize = 14, FontWeight = FontWeights.SemiBold }
            });
            var body = new StackPanel { Margin = new Thickness(14, 8, 14, 12) };
            body.Children.Add(new TextBlock { Text = "Teknik servis panosundaki kolonlar/durumlar. Renk = rozet arka planı (hex); Sıra = kolon sırası; Varsayılan = yeni servis kaydının başlangıç durumu. 'Tamamlandı' (id=1) sistemde sabittir — adı/rengi listede her zaman sabit gösterilir, silinemez. İşlemler anında kaydedilir.", Foreground = muted, FontSize = 12, Margin = new Thickness(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap });

            var addRow = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _txtYeniServisDurumAd = new TextBox { Height = 32, Style = darkCombo };
            _txtYeniServisDurumAd.KeyDown += (s, ev) => { if (ev.Key == System.Windows.Input.Key.Enter) BtnServisDurumEkle_Click(s, null); };
            addRow.Children.Add(_txtYeniServisDurumAd);
            _txtYeniServisDurumRenk = new TextBox { Height = 32, Width = 90, Margin = new Thickness(8, 0, 0, 0), Style = darkCombo, Text = "#0065ff", ToolTip = "Rozet arka plan rengi (hex)" };
            Grid.SetColumn(_txtYeniServisDurumRenk, 1);
            addRow.Children.Add(_txtYeniServisDurumRenk);
            var btnAdd = new Button { Content = "➕ Ekle", Height = 32, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(14, 0, 14, 0), Style = (Style)FindResource("TbBtnPrimary") };
            btnAdd.Click += BtnServisDurumEkle_Click;
            Grid.SetColumn(btnAdd, 2);
            addRow.Children.Add(btnAdd);
            body.Children.Add(addRow);

            // The list panel is stored in a field so that LoadServisDurumlariAsync and later
            // reloads can find it after this method returns.
            _servisDurumListPanel = new StackPanel();
            body.Children.Add(_servisDurumListPanel);

            stack.Children.Add(body);
            container.Child = stack;
            // The card is appended to PnlCompanyContent, so where it appears depends on the order
            // in which sections are added.
            PnlCompanyContent.Children.Add(container);

            // The load is started without being awaited. This method returns at once, and the row
            // list fills in once the load completes.
            _ = LoadServisDurumlariAsync();
        }

        /// <summary>
        /// Mirrors the gorev add path for the second table, with only a name and badge colour. It
        /// does not run a schema check first, so the table and its durum_adi, renk, sira and
        /// varsayilan columns must already exist.
        /// </summary>
        private async void BtnServisDurumEkle_Click(object sender, RoutedEventArgs e)
        {
            string ad = _txtYeniServisDurumAd?.Text?.Trim() ?? "";
            if (ad == "") { MessageBox.Show("Durum adı boş olamaz.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            try
            {
                string connStr = GetConnectionString();
                if (string.IsNullOrEmpty(connStr)) return;
                string renk = RenkNormalize(_txtYeniServisDurumRenk?.Text);
                using var conn = new SqlConnection(connStr);
                await conn.OpenAsync();
                // The duplicate check runs before the insert, so a repeated name shows a warning
                // and nothing is written.
                using (var checkCmd = new SqlCommand("SELECT COUNT(*) FROM CALDEVAN_is_durumlari WHERE durum_adi = @ad", conn))
                {
                    checkCmd.Parameters.AddWithValue("@ad", ad);
                    if (Convert.ToInt32(await checkCmd.ExecuteScalarAsync()) > 0) { MessageBox.Show("Bu adla bir durum zaten kayıtlı.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                }
                // The new row goes to the end of the order: for example, existing sira values 1 to
                // 5 give 6. It is never the default.
                using (var insCmd = new SqlCommand(@"INSERT INTO CALDEVAN_is_durumlari (durum_adi, renk, sira, varsayilan)
                    VALUES (@ad, @renk, (SELECT ISNULL(MAX(sira), 0) + 1 FROM CALDEVAN_is_durumlari), 0)", conn))
                {
                    insCmd.Parameters.AddWithValue("@ad", ad);
                    insCmd.Parameters.AddWithValue("@renk", renk);
                    await insCmd.ExecuteNonQueryAsync();
                }
                // Only the name box is cleared after a successful insert; the colour box keeps its
                // value.
                if (_txtYeniServisDurumAd != null) _txtYeniServisDurumAd.Text = "";
                await LoadServisDurumlariAsync();
            }
            catch (Exception ex) { MessageBox.Show("Durum eklenemedi:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Saves one row of the second table from a four-element Tag holding the id and the name,
        /// colour and order boxes. The row with id 1 is handled separately, and only its order is
        /// saved.
        /// </summary>
        private async void BtnServisDurumGuncelle_Click(object sender, RoutedEventArgs e)
        {
            // If the Tag does not have this shape, for example if it lacks the text-colour picker
            // that gorev rows carry, the click is ignored.
            if ((sender as Button)?.Tag is not (int id, TextBox adTb, TextBox renkTb, TextBox siraTb)) return;
            try
            {
                string connStr = GetConnectionString();
                if (string.IsNullOrEmpty(connStr)) return;
                // Unparseable order text becomes 0, for example "x" → 0, which moves the row
                // toward the front.
                int sira = int.TryParse(siraTb.Text?.Trim(), out int s) ? s : 0;
                using var conn = new SqlConnection(connStr);
                await conn.OpenAsync();
                // For id 1, whatever is typed in the name and colour boxes is ignored and the
                // empty-name check is skipped; only sira is written.
                if (id == 1)
                {
                    // Tamamlandı: kolon, teknik servise özel — adı/rengi sabit, sadece sırası güncellenir.
                    using var updCmd = new SqlCommand(@"UPDATE CALDEVAN_is_durumlari SET sira=@sira WHERE id=1", conn);
                    updCmd.Parameters.AddWithValue("@sira", sira);
                    await updCmd.ExecuteNonQueryAsync();
                }
                else
                {
                    // The empty-name check runs after the connection is opened. Returning here
                    // still disposes the connection through its using declaration.
                    string ad = adTb.Text?.Trim() ?? "";
                    if (ad == "") { MessageBox.Show("Durum adı boş olamaz.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                    using var updCmd = new SqlCommand(@"UPDATE CALDEVAN_is_durumlari SET durum_adi=@ad, renk=@renk, sira=@sira WHERE id=@id", conn);
                    updCmd.Parameters.AddWithValue("@ad", ad);
                    // The colour is validated while the parameters are built. An invalid value
                    // throws before the UPDATE runs and is reported as "Durum güncellenemedi".
                    updCmd.Parameters.AddWithValue("@renk", RenkNormalize(renkTb.Text));
                    updCmd.Parameters.AddWithValue("@sira", sira);
                    updCmd.Parameters.AddWithValue("@id", id);
                    await updCmd.ExecuteNonQueryAsync();
                }
                await LoadServisDurumlariAsync();
            }
            catch (Exception ex) { MessageBox.Show("Durum güncellenemedi:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }
}
