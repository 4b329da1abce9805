/*
 * Builds and serves settings-window cards that edit service-related lookup tables directly in SQL
 * Server. One table holds service statuses, where one row carries the default flag; a group of
 * name lists is switched with a combo box. Each handler opens its own connection, runs its
 * statements and then reloads the list, so the rows on screen are rebuilt from the database after
 * every change. The definitions card keeps its combo box, input box and list panel in fields, and
 * each row's buttons carry their table, id and text box in Tag for the update and delete handlers
 * to unpack. A colour picker returns a CrmRenkSecim holding a preview box and a palette popup, and
 * the CRM section method rebuilds one card per group.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Data.SqlClient;

namespace alvatix;

/// <summary>
/// Teknik Servis Durumları (CALDEVAN_is_durumlari) ve Servis Tanımları (Tip/Tür/Çağrı
/// Türü/Araç) tablolarının bakım alanları; CRM rozet/durum kartları ve renk seçici.
/// </summary>
public partial class CompanySettingsWindow
{
    /// <summary>
    /// Deletes a status row after confirmation, then restores a default if the deleted row held it,
    /// and reloads the status list.
    /// </summary>
    private async void BtnServisDurumSil_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must be an (int, TextBox) pair; any other Tag makes the click do
        // nothing.
        if (sender is not Button b || b.Tag is not (int id, TextBox tb)) return;
        // The row with id 1 is refused here, which also keeps the fallback target of the
        // default-restoring statement below in place.
        if (id == 1)
        { MessageBox.Show("Tamamlandı durumu silinemez.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (MessageBox.Show($"'{tb.Text?.Trim()}' durumu silinsin mi?\n\nBu durumdaki servis kayıtları kanban'da kolonsuz kalır.",
                "Durum Sil", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            var connStr = GetConnectionString();
            // With no connection string the handler returns without any message.
            if (string.IsNullOrEmpty(connStr)) return;
            using var conn = new SqlConnection(connStr);
            await conn.OpenAsync();
            using (var delCmd = new SqlCommand("DELETE FROM CALDEVAN_is_durumlari WHERE id = @id", conn))
            {
                delCmd.Parameters.AddWithValue("@id", id);
                await delCmd.ExecuteNonQueryAsync();
            }
            // If the deleted row was the only one with varsayilan = 1, no default remains, so row
            // 1 takes the flag back; when another default still exists this statement changes
            // nothing.
            using (var delCmd = new SqlCommand("\n                    IF NOT EXISTS (SELECT 1 FROM CALDEVAN_is_durumlari WHERE varsayilan = 1)\n                        UPDATE CALDEVAN_is_durumlari SET varsayilan = 1 WHERE id = 1;", conn))
                await delCmd.ExecuteNonQueryAsync();
            await LoadServisDurumlariAsync();
        }
        catch (Exception ex)
        { MessageBox.Show("Durum silinemedi:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Makes the checked status the single default: all flagged rows are cleared first, then only
    /// the chosen id is set, so after both updates exactly that row carries varsayilan = 1.
    /// </summary>
    private async void RadioServisDurumVarsayilan_Checked(object sender, RoutedEventArgs e)
    {
        // A radio button whose Tag is not an int is ignored.
        if ((sender as RadioButton)?.Tag is not int id) return;
        try
        {
            var connStr = GetConnectionString();
            if (string.IsNullOrEmpty(connStr)) return;
            using var conn = new SqlConnection(connStr);
            await conn.OpenAsync();
            using (var cmd0 = new SqlCommand("UPDATE CALDEVAN_is_durumlari SET varsayilan = 0 WHERE varsayilan = 1", conn))
                await cmd0.ExecuteNonQueryAsync();
            using var cmd = new SqlCommand("UPDATE CALDEVAN_is_durumlari SET varsayilan = 1 WHERE id = @id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            await cmd.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        { MessageBox.Show("Varsayılan durum ayarlanamadı:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Turns the combo box selection into the table to edit. A null combo box, index -1 or an index
    /// past the end of SERVIS_TANIM_TABLOLARI all fall back to entry 0; the entry's first item is
    /// unused and the rest are reordered as (table, name column, caption).
    /// </summary>
    private (string tablo, string adKol, string etiket) SeciliServisTanimTablosu()
    {
        var idx = _cmbServisTanimTuru?.SelectedIndex ?? 0;
        if (idx < 0 || idx >= SERVIS_TANIM_TABLOLARI.Length) idx = 0;
        var (_, baslik, tablo, adKol) = SERVIS_TANIM_TABLOLARI[idx];
        return (tablo, adKol, baslik);
    }

    /// <summary>
    /// Builds the definitions card and stores the combo box, input box and list panel in fields,
    /// which LoadServisTanimlariAsync and the add handler read; until this runs the loader returns
    /// at once because the panel field is null.
    /// </summary>
    private void AddServisTanimlariSection()
    {
        var cardBg = Hex("#1E2230");
        var border = Hex("#2A2D3E");
        var headerBg = Hex("#252A3A");
        var fg = Hex("#E2E8F0");
        var muted = Hex("#8892A4");
        var tbStyle = (Style)FindResource("DarkTb");
        var cmbStyle = (Style)FindResource("DarkCombo");

        var card = new Border
        {
            Background = cardBg, BorderBrush = border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 0, 14)
        };
        var outer = new StackPanel();

        var header = new Border { Background = headerBg, CornerRadius = new CornerRadius(8, 8, 0, 0), Padding = new Thickness(14, 10, 14, 10) };
        header.Child = new TextBlock { Text = "Teknik Servis Tanımları (Tip / Tür / Çağrı Türü / Araç)", Foreground = fg, FontSize = 14, FontWeight = FontWeights.SemiBold };
        outer.Children.Add(header);

        var content = new StackPanel { Margin = new Thickness(14, 8, 14, 12) };
        content.Children.Add(new TextBlock
        {
            Text = "Servis formundaki Tip, Tür, Çağrı Türü ve Araç seçim listeleri. Üstteki seçiciden liste seçin; ekle/güncelle/sil anında kaydedilir.",
            Foreground = muted, FontSize = 12, Margin = new Thickness(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap
        });

        var addRow = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _cmbServisTanimTuru = new ComboBox { Height = 32, Width = 130, Style = cmbStyle, Margin = new Thickness(0, 0, 8, 0) };
        foreach (var (_, baslik, _, _) in SERVIS_TANIM_TABLOLARI)
            _cmbServisTanimTuru.Items.Add(new ComboBoxItem { Content = baslik });
        _cmbServisTanimTuru.SelectedIndex = 0;
        // Switching lists reloads the rows from the newly selected table.
        _cmbServisTanimTuru.SelectionChanged += async (_, _) => await LoadServisTanimlariAsync();
        addRow.Children.Add(_cmbServisTanimTuru);

        _txtYeniServisTanim = new TextBox { Height = 32, Style = tbStyle };
        // Enter calls the add handler with null event arguments, which is harmless because that
        // handler never reads them.
        _txtYeniServisTanim.KeyDown += (s, ev) => { if (ev.Key == System.Windows.Input.Key.Enter) BtnServisTanimEkle_Click(s, null); };
        Grid.SetColumn(_txtYeniServisTanim, 1);
        addRow.Children.Add(_txtYeniServisTanim);

        var addBtn = new Button
        {
            Content = "➕ Ekle", Height = 32, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(14, 0, 14, 0),
            Style = (Style)FindResource("TbBtnPrimary")
        };
        addBtn.Click += BtnServisTanimEkle_Click;
        Grid.SetColumn(addBtn, 2);
        addRow.Children.Add(addBtn);

        content.Children.Add(addRow);

        _servisTanimListPanel = new StackPanel();
        content.Children.Add(_servisTanimListPanel);

        outer.Children.Add(content);
        card.Child = outer;
        PnlCompanyContent.Children.Add(card);

        // The first load is started without awaiting it; its own catch reports any failure.
        _ = LoadServisTanimlariAsync();
    }

    /// <summary>
    /// Reloads the rows of the selected table. It first checks INFORMATION_SCHEMA for the table,
    /// then reads id and name ordered by id into a list, and only after the connection is closed
    /// replaces the panel's children, so a failed read leaves the old rows on screen.
    /// </summary>
    private async Task LoadServisTanimlariAsync()
    {
        var panel = _servisTanimListPanel;
        // Returns when the section has not been built yet.
        if (panel == null) return;
        var (tablo, adKol, _) = SeciliServisTanimTablosu();
        try
        {
            var connStr = GetConnectionString();
            if (string.IsNullOrEmpty(connStr)) return;
            var liste = new List<KeyValuePair<int, string>>();
            using (var conn = new SqlConnection(connStr))
            {
                await conn.OpenAsync();
                using (var chk = new SqlCommand("SELECT COUNT(1) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME=@t", conn))
                {
                    chk.Parameters.AddWithValue("@t", tablo);
                    // A missing table shows a note instead of rows, since reading from it would
                    // throw; the lookup matches on TABLE_NAME only.
                    if (Convert.ToInt32(await chk.ExecuteScalarAsync()) == 0)
                    {
                        panel.Children.Clear();
                        panel.Children.Add(new TextBlock
                        { Text = "Tablo henüz oluşmamış — teknik servis ekranı bir kez açıldığında oluşur.", Foreground = Hex("#8892A4"), FontSize = 12 });
                        return;
                    }
                }
                // The table and column names come from SERVIS_TANIM_TABLOLARI through
                // SeciliServisTanimTablosu; identifiers cannot be passed as parameters, so they
                // are placed into the text.
                using var cmd = new SqlCommand($"SELECT id, {adKol} AS ad FROM {tablo} ORDER BY id ASC", conn);
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    liste.Add(new KeyValuePair<int, string>(Convert.ToInt32(r["id"]), r["ad"]?.ToString() ?? ""));
            }

            panel.Children.Clear();
            var tbStyle = (Style)FindResource("DarkTb");

            // An empty table shows a placeholder line instead of rows.
            if (liste.Count == 0)
            {
                panel.Children.Add(new TextBlock { Text = "Henüz kayıt yok.", Foreground = Hex("#8892A4"), FontSize = 12, Margin = new Thickness(0, 2, 0, 2) });
                return;
            }

            foreach (var item in liste)
            {
                var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // The row's text box is both the editor and, through the buttons' Tags, the source
                // of the new name and of the name shown in the delete prompt.
                var tb = new TextBox { Text = item.Value, Height = 32, Style = tbStyle };
                row.Children.Add(tb);

                // The Tag is a four-item tuple (table, column, id, text box) and must keep exactly
                // this shape, because the update handler's pattern match silently ignores anything
                // else.
                var updBtn = new Button
                {
                    Content = "Güncelle", Height = 32, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 0, 12, 0),
                    Style = (Style)FindResource("TbBtn"), Tag = (tablo, adKol, item.Key, tb)
                };
                updBtn.Click += BtnServisTanimGuncelle_Click;
                Grid.SetColumn(updBtn, 1);
                row.Children.Add(updBtn);

                // The delete Tag is a three-item tuple (table, id, text box), matching the pattern
                // in BtnServisTanimSil_Click.
                var delBtn = new Button
                {
                    Content = "Sil", Height = 32, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 0, 12, 0),
                    Style = (Style)FindResource("TbBtnDanger"), Tag = (tablo, item.Key, tb)
                };
                delBtn.Click += BtnServisTanimSil_Click;
                Grid.SetColumn(delBtn, 2);
                row.Children.Add(delBtn);

                panel.Children.Add(row);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Tanım listesi yüklenemedi:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Adds a name to the list selected at click time. The trimmed text must not be empty, an equal
    /// name already in the table stops the insert, and on success the input box is cleared and the
    /// list reloaded.
    /// </summary>
    private async void BtnServisTanimEkle_Click(object sender, RoutedEventArgs e)
    {
        var ad = _txtYeniServisTanim?.Text?.Trim() ?? "";
        var (tablo, adKol, etiket) = SeciliServisTanimTablosu();
        if (ad == "") { MessageBox.Show(etiket + " adı boş olamaz.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        try
        {
            var connStr = GetConnectionString();
            if (string.IsNullOrEmpty(connStr)) return;
            using var conn = new SqlConnection(connStr);
            await conn.OpenAsync();
            using (var checkCmd = new SqlCommand($"SELECT COUNT(*) FROM {tablo} WHERE {adKol} = @ad", conn))
            {
                checkCmd.Parameters.AddWithValue("@ad", ad);
                // Whether names differing only in case or trailing spaces count as equal depends
                // on the column's collation in the database.
                if (Convert.ToInt32(await checkCmd.ExecuteScalarAsync()) > 0)
                { MessageBox.Show("Bu adla bir kayıt zaten var.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            }
            using (var checkCmd = new SqlCommand($"INSERT INTO {tablo} ({adKol}) VALUES (@ad)", conn))
            {
                checkCmd.Parameters.AddWithValue("@ad", ad);
                await checkCmd.ExecuteNonQueryAsync();
            }
            if (_txtYeniServisTanim != null) _txtYeniServisTanim.Text = "";
            await LoadServisTanimlariAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Kayıt eklenemedi:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Saves the edited text of one row; the table, column and id come from the button's Tag rather
    /// than from the current combo box selection. No duplicate-name check runs here, unlike in the
    /// add handler.
    /// </summary>
    private async void BtnServisTanimGuncelle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not (string tablo, string adKol, int id, TextBox tb)) return;
        var ad = tb.Text?.Trim() ?? "";
        if (ad == "") { MessageBox.Show("Ad boş olamaz.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        try
        {
            var connStr = GetConnectionString();
            if (string.IsNullOrEmpty(connStr)) return;
            using var conn = new SqlConnection(connStr);
            await conn.OpenAsync();
            using var updCmd = new SqlCommand($"UPDATE {tablo} SET {adKol} = @ad WHERE id = @id", conn);
            updCmd.Parameters.AddWithValue("@ad", ad);
            updCmd.Parameters.AddWithValue("@id", id);
            await updCmd.ExecuteNonQueryAsync();
            // Reloading redraws every row, so the box shows the trimmed value as stored.
            await LoadServisTanimlariAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Kayıt güncellenemedi:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Deletes one row after confirmation; as the prompt states, service records using that row
    /// then show the field empty.
    /// </summary>
    private async void BtnServisTanimSil_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not (string tablo, int id, TextBox tb)) return;
        if (MessageBox.Show($"'{tb.Text?.Trim()}' kaydı silinsin mi?\n\nBu kaydı kullanan servis kayıtlarında ilgili alan boş görünür.",
                "Kayıt Sil", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            var connStr = GetConnectionString();
            if (string.IsNullOrEmpty(connStr)) return;
            using var conn = new SqlConnection(connStr);
            await conn.OpenAsync();
            using var delCmd = new SqlCommand($"DELETE FROM {tablo} WHERE id = @id", conn);
            delCmd.Parameters.AddWithValue("@id", id);
            await delCmd.ExecuteNonQueryAsync();
            await LoadServisTanimlariAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Kayıt silinemedi:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Paints the preview box with the normalised colour; if normalising or parsing throws, a fixed
    /// fallback colour is used instead.
    /// </summary>
    private static void CrmRenkKutusuBoya(CrmRenkSecim secim)
    {
        try { secim.Kutu.Background = Hex(RenkNormalize(secim.Renk)); }
        catch { secim.Kutu.Background = Hex("#6c757d"); }
    }

    /// <summary>
    /// Renk seçici: küçük kutu + tıklayınca açılan popup (hazır palet). Palet dışında
    /// tıklayınca popup kendiliğinden kapanır.
    /// </summary>
    private static CrmRenkSecim CrmRenkSeciciOlustur(string baslangicRenk)
    {
        // The raw starting value is kept when RenkNormalize throws FormatException, and the
        // preview then shows the fallback colour.
        var secim = new CrmRenkSecim { Renk = baslangicRenk };
        try { secim.Renk = RenkNormalize(baslangicRenk); } catch (FormatException) { }
        var kutu = new Border
        {
            Width = 46, Height = 32, CornerRadius = new CornerRadius(6),
            BorderBrush = Hex("#3A3F55"), BorderThickness = new Thickness(1),
            Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Rozet rengi — tıklayın, paletten seçin"
        };
        secim.Kutu = kutu;
        CrmRenkKutusuBoya(secim);

        var panel = new WrapPanel { Width = 240, Orientation = Orientation.Horizontal };

        var popup = new System.Windows.Controls.Primitives.Popup
        {
            PlacementTarget = kutu, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            StaysOpen = false, AllowsTransparency = true,
            Child = new Border
            {
                Background = Hex("#252A3A"), BorderBrush = Hex("#3A3F55"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(6), Child = panel
            }
        };
        var kutucuklar = new List<Border>();
        // Outlines in white the swatch whose Tag string equals secim.Renk exactly; when the stored
        // value matches no palette entry, no swatch is outlined.
        void seciliniBoya()
        {
            foreach (var k in kutucuklar)
                k.BorderBrush = k.Tag is string t && t == secim.Renk ? Brushes.White : Brushes.Transparent;
        }
        foreach (var renk in CRM_RENK_PALETI)
        {
            var kare = new Border
            {
                Width = 24, Height = 24, Margin = new Thickness(3), CornerRadius = new CornerRadius(4),
                Background = Hex(renk), BorderThickness = new Thickness(2), BorderBrush = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand, ToolTip = renk, Tag = renk
            };
            // Picking a swatch stores its string as the selection, repaints the preview, moves the
            // outline and closes the popup.
            kare.MouseLeftButtonUp += (_, _) =>
            {
                secim.Renk = renk;
                CrmRenkKutusuBoya(secim);
                seciliniBoya();
                popup.IsOpen = false;
            };
            kutucuklar.Add(kare);
            panel.Children.Add(kare);
        }
        seciliniBoya();
        // With StaysOpen false the popup closes on a click outside it, including a click on the
        // box itself; the flag set in Closed makes the box's following mouse-up only clear the
        // flag instead of opening the popup again.
        bool yenidenKapandi = false;
        popup.Closed += (_, _) => yenidenKapandi = true;
        // Any close, including one from picking a swatch, sets the flag, so the next click on the
        // box after a close only resets it.
        kutu.MouseLeftButtonUp += (_, _) =>
        {
            if (yenidenKapandi) { yenidenKapandi = false; return; }
            popup.IsOpen = !popup.IsOpen;
        };

        // Box and popup share one grid, which is the element callers place through secim.Kok.
        var kok = new Grid { VerticalAlignment = VerticalAlignment.Center, Children = { kutu, popup } };
        secim.Kok = kok;
        return secim;
    }

    /// <summary>
    /// CRM / Rozetler sekmesine renk seçicisiyle eklenen Rozetler / Durumlar kartları.
    /// </summary>
    private void AddCrmTanimlariSection()
    {
        // Empties _crmTanimKartlari before adding one card per entry of CRM_TANIM_GRUPLARI.
        _crmTanimKartlari.Clear();
        foreach (var (tablo, baslik, liste) in CRM_TANIM_GRUPLARI)
            AddCrmTanimGrupKarti(tablo, baslik, liste);
    }
}
