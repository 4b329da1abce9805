/*
 * Department management, the four task criteria labels and the task status card for the company
 * settings window. Each database action opens its own connection from GetConnectionString, makes
 * sure its table exists, runs parameterized SQL and then reloads its list from the database, so
 * the screen always shows what was stored. Department rows keep their id in the TextBox Tag, and
 * each row's buttons keep that TextBox in their own Tag, which is how the handlers find both the
 * edited text and the id. The four label boxes live in _gorevEtiketTbs; their Tag holds a row id,
 * or null when no row is known. That Tag decides whether saving updates an existing row or inserts
 * a new one.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Data.SqlClient;

namespace alvatix
{
    public partial class CompanySettingsWindow : System.Windows.Window
    {
        /// <summary>
        /// Reports whether CALDEVAN_departmanlar also has an 'adi' column. Every read and write below
        /// branches on this, so the department name stays the same in both columns when 'adi' is
        /// there.
        /// </summary>
        private static async Task<bool> DepartmanAdiKolonuVarMiAsync(SqlConnection conn)
        {
            // Counts matching column metadata rows, so the result is 0 or more and anything above
            // 0 means the column is present.
            using var cmd = new SqlCommand(
                "SELECT COUNT(1) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'CALDEVAN_departmanlar' AND COLUMN_NAME = 'adi'", conn);
            return Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0;
        }

        /// <summary>
        /// Rebuilds _departmanListPanel from the database. It returns without a message when the
        /// panel has not been created yet or there is no connection string. All rows are read into
        /// a list and the connection is closed before any UI element is touched. Any exception is
        /// reported in a message box instead of being thrown to the caller.
        /// </summary>
        private async Task LoadDepartmanlarAsync()
        {
            if (_departmanListPanel == null) return;
            try
            {
                var conn = GetConnectionString();
                if (string.IsNullOrEmpty(conn)) return;
                var liste = new List<KeyValuePair<int, string>>();
                using (var sqlConn = new SqlConnection(conn))
                {
                    await sqlConn.OpenAsync();
                    // Runs before the SELECT, so a fresh database gets its table first instead of
                    // failing the query.
                    await EnsureDepartmanTableAsync(sqlConn);
                    bool hasAdi = await DepartmanAdiKolonuVarMiAsync(sqlConn);
                    // When 'adi' exists, an empty or NULL departman_adi falls back to adi. For
                    // example, departman_adi '' with adi 'Muhasebe' is listed as 'Muhasebe'.
                    string selectSql = hasAdi
                        ? "SELECT id, ISNULL(NULLIF(departman_adi, ''), adi) AS departman_adi FROM CALDEVAN_departmanlar ORDER BY id"
                        : "SELECT id, departman_adi FROM CALDEVAN_departmanlar ORDER BY id";
                    using (var cmd = new SqlCommand(selectSql, sqlConn))
                    using (var rd = await cmd.ExecuteReaderAsync())
                        while (await rd.ReadAsync())
                            liste.Add(new KeyValuePair<int, string>(Convert.ToInt32(rd["id"]), rd["departman_adi"]?.ToString() ?? ""));
                }
                // Clearing happens only after the read has succeeded, so a failed query leaves the
                // previous rows on screen.
                _departmanListPanel.Children.Clear();
                var mutedBrush = Hex("#8892A4");
                var tbStyle = (Style)FindResource("DarkTb");
                // With no rows, a single placeholder text is shown and no edit rows are built.
                if (liste.Count == 0)
                {
                    _departmanListPanel.Children.Add(new TextBlock
                    {
                        Text = "Henüz tanımlı departman yok.",
                        Foreground = mutedBrush,
                        FontSize = 12,
                        Margin = new Thickness(0, 2, 0, 2)
                    });
                    return;
                }
                foreach (var kv in liste)
                {
                    // Column 0 takes the remaining width for the name box; columns 1 and 2 size to
                    // the update and delete buttons.
                    var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    // The id is stored as a boxed int; both handlers pattern-match `tb.Tag is int
                    // id` to read it back.
                    var tb = new TextBox { Text = kv.Value, Height = 32, Style = tbStyle, Tag = kv.Key };
                    row.Children.Add(tb);
                    // Tag points at the row's TextBox rather than a copy of the name, so the
                    // handler saves whatever the user has typed since loading.
                    var guncelleBtn = new Button
                    {
                        Content = "Güncelle", Height = 32, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 0, 12, 0),
                        Style = (Style)FindResource("TbBtn"), Tag = tb
                    };
                    guncelleBtn.Click += BtnDepartmanGuncelle_Click;
                    Grid.SetColumn(guncelleBtn, 1);
                    row.Children.Add(guncelleBtn);
                    var silBtn = new Button
                    {
                        Content = "Sil", Height = 32, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 0, 12, 0),
                        Style = (Style)FindResource("TbBtnDanger"), Tag = tb
                    };
                    silBtn.Click += BtnDepartmanSil_Click;
                    Grid.SetColumn(silBtn, 2);
                    row.Children.Add(silBtn);
                    _departmanListPanel.Children.Add(row);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Departman listesi yüklenemedi:\n{ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Trims the new name, rejects an empty one, refuses a name already stored and otherwise
        /// inserts it, then clears the input and reloads the list.
        /// </summary>
        private async void BtnDepartmanEkle_Click(object sender, RoutedEventArgs e)
        {
            string ad = (_txtYeniDepartman?.Text ?? "").Trim();
            if (ad == "")
            {
                MessageBox.Show("Departman adı boş olamaz.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            try
            {
                var conn = GetConnectionString();
                if (string.IsNullOrEmpty(conn)) return;
                using (var sqlConn = new SqlConnection(conn))
                {
                    await sqlConn.OpenAsync();
                    await EnsureDepartmanTableAsync(sqlConn);
                    bool hasAdi = await DepartmanAdiKolonuVarMiAsync(sqlConn);
                    // With 'adi' present, a name matching either column counts as taken. Equality
                    // follows the database collation, so whether 'IK' and 'ik' clash depends on
                    // the server settings.
                    string checkSql = hasAdi
                        ? "SELECT COUNT(*) FROM CALDEVAN_departmanlar WHERE departman_adi = @name OR adi = @name"
                        : "SELECT COUNT(*) FROM CALDEVAN_departmanlar WHERE departman_adi = @name";
                    using (var checkCmd = new SqlCommand(checkSql, sqlConn))
                    {
                        checkCmd.Parameters.AddWithValue("@name", ad);
                        // Returning here leaves the using block, so the connection is disposed and
                        // nothing is inserted.
                        if (Convert.ToInt32(await checkCmd.ExecuteScalarAsync()) > 0)
                        {
                            MessageBox.Show("Departman adı daha önce kayıt edilmiş.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                    }
                    // Both columns get the same value, which keeps the fallback in the list query
                    // from ever showing a different name.
                    string insertSql = hasAdi
                        ? "INSERT INTO CALDEVAN_departmanlar (departman_adi, adi) VALUES (@name, @name)"
                        : "INSERT INTO CALDEVAN_departmanlar (departman_adi) VALUES (@name)";
                    using (var cmd = new SqlCommand(insertSql, sqlConn))
                    {
                        cmd.Parameters.AddWithValue("@name", ad);
                        await cmd.ExecuteNonQueryAsync();
                    }
                    // The input is cleared only after the insert succeeded; on an exception the
                    // typed name stays for another try.
                    if (_txtYeniDepartman != null) _txtYeniDepartman.Text = "";
                    // The reload opens a second connection of its own while this one is still
                    // open.
                    await LoadDepartmanlarAsync();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Departman eklenemedi:\n{ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes the edited name for the row whose id sits in the TextBox Tag. Only emptiness is
        /// checked before the UPDATE, and the whole list is rebuilt afterwards.
        /// </summary>
        private async void BtnDepartmanGuncelle_Click(object sender, RoutedEventArgs e)
        {
            // A sender or Tag of an unexpected type makes the handler return silently without
            // touching the database.
            if (sender is not Button btn || btn.Tag is not TextBox tb || tb.Tag is not int id) return;
            string ad = (tb.Text ?? "").Trim();
            if (ad == "")
            {
                MessageBox.Show("Departman adı boş olamaz.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            try
            {
                var conn = GetConnectionString();
                if (string.IsNullOrEmpty(conn)) return;
                using (var sqlConn = new SqlConnection(conn))
                {
                    await sqlConn.OpenAsync();
                    await EnsureDepartmanTableAsync(sqlConn);
                    bool hasAdi = await DepartmanAdiKolonuVarMiAsync(sqlConn);
                    // When 'adi' exists it is updated too, so both columns keep holding the same
                    // name.
                    string updSql = hasAdi
                        ? "UPDATE CALDEVAN_departmanlar SET departman_adi = @name, adi = @name WHERE id = @id"
                        : "UPDATE CALDEVAN_departmanlar SET departman_adi = @name WHERE id = @id";
                    using (var updCmd = new SqlCommand(updSql, sqlConn))
                    {
                        updCmd.Parameters.AddWithValue("@name", ad);
                        updCmd.Parameters.AddWithValue("@id", id);
                        await updCmd.ExecuteNonQueryAsync();
                    }
                    await LoadDepartmanlarAsync();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Departman güncellenemedi:\n{ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Asks for confirmation, then deletes the row by id. The prompt warns that records using
        /// this department will show it as empty afterwards.
        /// </summary>
        private async void BtnDepartmanSil_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not TextBox tb || tb.Tag is not int id) return;
            var result = MessageBox.Show($"'{tb.Text?.Trim()}' departmanı silinsin mi?\n\nBu departmanı kullanan kullanıcı/görev kayıtlarında departman bilgisi boş görünür.", "Departman Sil", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Any answer other than Yes, including closing the dialog, cancels before a connection
            // is opened.
            if (result != MessageBoxResult.Yes) return;
            try
            {
                var conn = GetConnectionString();
                if (string.IsNullOrEmpty(conn)) return;
                using (var sqlConn = new SqlConnection(conn))
                {
                    await sqlConn.OpenAsync();
                    await EnsureDepartmanTableAsync(sqlConn);
                    // Deletion goes by id alone, so the 'adi' column check is not needed here.
                    using (var delCmd = new SqlCommand("DELETE FROM CALDEVAN_departmanlar WHERE id = @id", sqlConn))
                    {
                        delCmd.Parameters.AddWithValue("@id", id);
                        await delCmd.ExecuteNonQueryAsync();
                    }
                    await LoadDepartmanlarAsync();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Departman silinemedi:\n{ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds the criteria label card and appends it to PnlCompanyContent. It fills
        /// _gorevEtiketTbs slots 0 to 3 with new TextBoxes, so the array needs at least four slots.
        /// The database load starts only after all four are in place.
        /// </summary>
        private void AddGorevAlanBasliklariSection()
        {
            var panelBg = Hex("#1E2230");
            var borderBrush = Hex("#2A2D3E");
            var headerBrush = Hex("#252A3A");
            var textBrush = Hex("#E2E8F0");
            var mutedBrush = Hex("#8892A4");
            var tbStyle = (Style)FindResource("DarkTb");

            var border = new Border { Background = panelBg, BorderBrush = borderBrush, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 0, 14) };
            var stack = new StackPanel();

            var header = new Border { Background = headerBrush, CornerRadius = new CornerRadius(8, 8, 0, 0), Padding = new Thickness(14, 10, 14, 10) };
            header.Child = new TextBlock { Text = "Görev Alan Başlıkları (Kriterler)", Foreground = textBrush, FontSize = 14, FontWeight = FontWeights.SemiBold };
            stack.Children.Add(header);

            var content = new StackPanel { Margin = new Thickness(14, 8, 14, 12) };
            content.Children.Add(new TextBlock { Text = "Görev formunun Kriterler bölümündeki 4 serbest alanın başlıkları. Kaydet işlemi anında veritabanına yazılır (üstteki genel kaydet butonundan bağımsızdır).", Foreground = mutedBrush, FontSize = 12, Margin = new Thickness(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap });

            // Exactly four rows are created, matching the TOP 4 read and the four boxes that
            // saving walks through.
            for (int i = 0; i < 4; i++)
            {
                var grid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
                // A fixed 150-pixel caption column keeps the four text boxes aligned.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.Children.Add(new TextBlock { Text = $"{i + 1}. Alan Başlığı", Foreground = textBrush, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
                var tb = new TextBox { Height = 32, Style = tbStyle };
                Grid.SetColumn(tb, 1);
                grid.Children.Add(tb);
                _gorevEtiketTbs[i] = tb;
                content.Children.Add(grid);
            }

            var saveBtn = new Button { Content = "💾 Başlıkları Kaydet", Height = 32, Margin = new Thickness(0, 10, 0, 0), Padding = new Thickness(14, 0, 14, 0), HorizontalAlignment = HorizontalAlignment.Right, Style = (Style)FindResource("TbBtnPrimary") };
            // This button writes straight to the database, independent of any other save on the
            // window.
            saveBtn.Click += BtnGorevEtiketKaydet_Click;
            content.Children.Add(saveBtn);

            stack.Children.Add(content);
            border.Child = stack;
            PnlCompanyContent.Children.Add(border);
            // Started without awaiting; LoadGorevEtiketleriAsync catches its own exceptions, so
            // none reaches this call.
            _ = LoadGorevEtiketleriAsync();
        }

        /// <summary>
        /// Creates the label table if it is missing, then seeds four default labels only while the
        /// table has no rows at all. The seed step therefore never adds rows to a table that
        /// already has some.
        /// </summary>
        private static async Task EnsureGorevEtiketTableAsync(SqlConnection conn)
        {
            using (var cmd = new SqlCommand(@"
                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'CALDEVAN_gorev_etiketleri')
                    CREATE TABLE CALDEVAN_gorev_etiketleri (id INT IDENTITY(1,1) PRIMARY KEY, label NVARCHAR(200) NULL);", conn))
            {
                await cmd.ExecuteNonQueryAsync();
            }
            using (var cmd = new SqlCommand(@"
                IF NOT EXISTS (SELECT 1 FROM CALDEVAN_gorev_etiketleri)
                    INSERT INTO CALDEVAN_gorev_etiketleri (label) VALUES (N'Etiket 1'), (N'Etiket 2'), (N'Etiket 3'), (N'Etiket 4');", conn))
            {
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Fills the four boxes with the first four labels by ascending id and puts each row's id
        /// into the box Tag. Boxes without a matching row are emptied and their Tag set to null.
        /// </summary>
        private async Task LoadGorevEtiketleriAsync()
        {
            try
            {
                var conn = GetConnectionString();
                if (string.IsNullOrEmpty(conn)) return;
                using var sqlConn = new SqlConnection(conn);
                await sqlConn.OpenAsync();
                await EnsureGorevEtiketTableAsync(sqlConn);
                int idx = 0;
                // Ordering by id maps rows to boxes. For example, with ids 1, 2, 5 and 9 the boxes
                // get Tags 1, 2, 5 and 9 in that order, and any later rows are ignored.
                using (var cmd = new SqlCommand("SELECT TOP 4 id, label FROM CALDEVAN_gorev_etiketleri ORDER BY id ASC", sqlConn))
                using (var rd = await cmd.ExecuteReaderAsync())
                {
                    // The idx < 4 check also bounds the writes into _gorevEtiketTbs.
                    while (idx < 4 && await rd.ReadAsync())
                    {
                        _gorevEtiketTbs[idx].Text = rd["label"]?.ToString() ?? "";
                        // This Tag is the key that the save handler uses to pick UPDATE over
                        // INSERT.
                        _gorevEtiketTbs[idx].Tag = Convert.ToInt32(rd["id"]);
                        idx++;
                    }
                }
                // Satır sayısı 4'ten az olursa kalan alanları boşalt
                while (idx < 4)
                {
                    _gorevEtiketTbs[idx].Text = "";
                    _gorevEtiketTbs[idx].Tag = null;
                    idx++;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Görev alan başlıkları yüklenemedi:\n{ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Saves all four boxes in order: a box with an int Tag updates that row, and a box with a
        /// null Tag inserts a new row. Empty text is stored as an empty label rather than skipped.
        /// The reload afterwards gives newly inserted rows their ids, so a second save updates them
        /// instead of inserting again.
        /// </summary>
        private async void BtnGorevEtiketKaydet_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var conn = GetConnectionString();
                if (string.IsNullOrEmpty(conn)) return;
                using (var sqlConn = new SqlConnection(conn))
                {
                    await sqlConn.OpenAsync();
                    // This also seeds the four default rows when the table is empty. Boxes loaded
                    // earlier with a null Tag still insert, which adds rows after the seeded ones.
                    await EnsureGorevEtiketTableAsync(sqlConn);
                    foreach (var tb in _gorevEtiketTbs)
                    {
                        string val = (tb.Text ?? "").Trim();
                        // For example, with three stored rows, box 4 has a null Tag and gets a new
                        // row here; after the reload it holds that row's id.
                        if (tb.Tag is int id)
                        {
                            using var upd = new SqlCommand("UPDATE CALDEVAN_gorev_etiketleri SET label = @l WHERE id = @id", sqlConn);
                            upd.Parameters.AddWithValue("@l", val);
                            upd.Parameters.AddWithValue("@id", id);
                            await upd.ExecuteNonQueryAsync();
                        }
                        else
                        {
                            using var upd = new SqlCommand("INSERT INTO CALDEVAN_gorev_etiketleri (label) VALUES (@l)", sqlConn);
                            upd.Parameters.AddWithValue("@l", val);
                            await upd.ExecuteNonQueryAsync();
                        }
                    }
                    // Reloading refreshes the Tags before the confirmation message is shown.
                    await LoadGorevEtiketleriAsync();
                    MessageBox.Show("Görev alan başlıkları kaydedildi.\n\nAçık görev formlarında yeni başlıkların görünmesi için sayfayı yenileyin.", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Görev alan başlıkları kaydedilemedi:\n{ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds the task status card: an add row with a name box, a background hex box defaulting
        /// to #3498db, a text-colour combo defaulting to "#fff" and an add button. Below it sits
        /// the list panel that GorevDurumlariYukleAsync fills.
        /// </summary>
        private void AddGorevDurumlariSection()
        {
            var panelBg = Hex("#1E2230");
            var borderBrush = Hex("#2A2D3E");
            var headerBrush = Hex("#252A3A");
            var textBrush = Hex("#E2E8F0");
            var mutedBrush = Hex("#8892A4");
            var tbStyle = (Style)FindResource("DarkTb");
            var cmbStyle = (Style)FindResource("DarkCombo");

            var border = new Border { Background = panelBg, BorderBrush = borderBrush, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 0, 14) };
            var stack = new StackPanel();

            var header = new Border { Background = headerBrush, CornerRadius = new CornerRadius(8, 8, 0, 0), Padding = new Thickness(14, 10, 14, 10) };
            header.Child = new TextBlock { Text = "Görev Durumları (Kanban Kolonları)", Foreground = textBrush, FontSize = 14, FontWeight = FontWeights.SemiBold };
            stack.Children.Add(header);

            var content = new StackPanel { Margin = new Thickness(14, 8, 14, 12) };
            content.Children.Add(new TextBlock { Text = "Görev panosundaki kolonlar/durumlar. Renk = rozet ve buton arka planı (hex, örn. #3498db); Yazı = rozet yazı rengi; Sıra = kanban kolon sırası. 'Tamamlandı' durumu sistem tarafından özel kullanılır — silinemez ve varsayılan yapılamaz. Tüm işlemler anında kaydedilir (üstteki genel kaydet butonundan bağımsızdır).", Foreground = mutedBrush, FontSize = 12, Margin = new Thickness(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap });

            var addRow = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _txtYeniDurumAd = new TextBox { Height = 32, Style = tbStyle };
            // Enter in the name box calls the add handler directly, with the TextBox as sender and
            // no event arguments.
            _txtYeniDurumAd.KeyDown += (s, ev) => { if (ev.Key == Key.Enter) BtnGorevDurumEkle_Click(s, null!); };
            addRow.Children.Add(_txtYeniDurumAd);
            _txtYeniDurumRenk = new TextBox { Height = 32, Width = 90, Margin = new Thickness(8, 0, 0, 0), Style = tbStyle, Text = "#3498db", ToolTip = "Rozet/buton arka plan rengi (hex)" };
            Grid.SetColumn(_txtYeniDurumRenk, 1);
            addRow.Children.Add(_txtYeniDurumRenk);
            // The combo is built by YaziRenkComboOlustur with "#fff" as its starting value.
            _cmbYeniDurumYazi = YaziRenkComboOlustur(cmbStyle, "#fff");
            Grid.SetColumn(_cmbYeniDurumYazi, 2);
            addRow.Children.Add(_cmbYeniDurumYazi);
            var ekleBtn = new Button { Content = "➕ Ekle", Height = 32, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(14, 0, 14, 0), Style = (Style)FindResource("TbBtnPrimary") };
            ekleBtn.Click += BtnGorevDurumEkle_Click;
            Grid.SetColumn(ekleBtn, 3);
            addRow.Children.Add(ekleBtn);
            content.Children.Add(addRow);

            // The field is assigned before the loader starts, so the loader finds the panel it
            // fills.
            _gorevDurumListPanel = new StackPanel();
            content.Children.Add(_gorevDurumListPanel);

            stack.Children.Add(content);
            border.Child = stack;
            PnlCompanyContent.Children.Add(border);
            // Started without awaiting, like the label load; the card is already on screen while
            // statuses load.
            _ = GorevDurumlariYukleAsync();
        }
    }
}
