/*
 * Loads the approval-process settings for one document type from a service and keeps them as the
 * window's current model. It then rebuilds an editor panel from that model in code. Load success
 * or failure decides whether the Save button is enabled. Every edit in the panel writes straight
 * into the shared model object. Changing the status or type combo rebuilds the whole panel,
 * because those two values decide which rows exist. A small parser reads amounts typed with either
 * comma or dot as the decimal separator.
 */
using System.Linq;

namespace alvatix;

public partial class CompanySettingsWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector
{
    /// <summary>
    /// Returns true once the model is stored and the panel is drawn. Returns false after the error
    /// display has been set, whether the connection string was empty or any step threw.
    /// </summary>
    async System.Threading.Tasks.Task<bool> LoadOnaySureciPageAsync(string page)
    {
        try
        {
            var connStr = GetConnectionString();
            // A null or empty connection string never reaches the service; it goes to the same
            // error path as an exception.
            if (string.IsNullOrEmpty(connStr))
            {
                SetOnaySureciYuklemeHatasi("Bağlantı dizgesi oluşturulamadı.");
                return false;
            }

            var svc = new MikroV16Service(connStr);
            // "tumu" geçerli bir evrak adı değil; ilk gerçek evrakı kullan
            string apiPage = page == "tumu" ? "satis-teklifi" : page;
            // Only apiPage goes to the service; the requested page, including "tumu", is kept
            // separately and written back below.
            var obj = await svc.GetOnayParametreleriAsync(apiPage);

            OnaySureciSayfaModel model;
            // Only a JSON object is deserialized. A null result, an array or any other kind falls
            // to the default model, and a deserializer result of null gives an empty model.
            if (obj is System.Text.Json.JsonElement je && je.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                model = System.Text.Json.JsonSerializer.Deserialize<OnaySureciSayfaModel>(je.GetRawText(), MikroJson.Deserialize)
                        ?? new OnaySureciSayfaModel();
            }
            else
            {
                // Defaults for a page with no stored settings: passive, normal approval, amount
                // control on, unit "saat", send-to step 1. Both lists are empty rather than null,
                // so the renderer can read onaySurecleri.Count.
                model = new OnaySureciSayfaModel
                {
                    onayDurumu = 0,
                    onayTuru = 0,
                    tutarKontrolluOnay = true,
                    onayBildirimTuru = 0,
                    onayZamanAsimiSuresi = 0,
                    sureBirimi = "saat",
                    onayKademeSayisi = 0,
                    onayaGonderKademesi = 1,
                    ustKademeManuelSecim = false,
                    departmanFiltresi = true,
                    bildirimDepartmanlari = new(),
                    onaySurecleri = new()
                };
            }

            // gecerliEvrak gets the page as requested, not apiPage, so a "tumu" selection stays
            // "tumu" in the model.
            model.gecerliEvrak = page;
            // These fields are set only on success. A failed load leaves the previous
            // _onaySureciModel and selected page in place.
            _onaySureciModel = model;
            _onaySureciSecilenSayfa = page;
            // Clears the flag and re-enables Save, undoing a disabled state left by an earlier
            // failed load.
            _onaySureciYuklemeHatali = false;
            if (_onaySureciKaydetBtn != null) _onaySureciKaydetBtn.IsEnabled = true;
            if (_onaySureciStatusText != null) _onaySureciStatusText.Text = "";

            // Must run after _onaySureciModel is assigned, since the renderer reads the model from
            // that field.
            RenderOnaySureciDynamic();
            return true;
        }
        catch (System.Exception ex)
        {
            // Connection, service and JSON errors all land here; only the exception message is
            // shown.
            SetOnaySureciYuklemeHatasi(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Sets the failure flag, disables Save and shows the reason in red. It also replaces the
    /// editor area with a warning, so no controls bound to an earlier page's model stay on screen.
    /// Null checks let it run before those controls exist.
    /// </summary>
    void SetOnaySureciYuklemeHatasi(string detay)
    {
        _onaySureciYuklemeHatali = true;
        if (_onaySureciKaydetBtn != null) _onaySureciKaydetBtn.IsEnabled = false;
        if (_onaySureciStatusText != null)
        {
            _onaySureciStatusText.Text = $"❌ Yükleme hatası: {detay} — bu sayfa için Kaydet devre dışı bırakıldı, farklı bir evrak seçip tekrar deneyin.";
            _onaySureciStatusText.Foreground = Hex("#F87171");
        }
        if (_onaySureciDynamicHost != null)
        {
            _onaySureciDynamicHost.Children.Clear();
            _onaySureciDynamicHost.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "⚠️ Bu sayfanın verisi yüklenemediği için düzenleme alanı gösterilmiyor ve kaydetme devre dışı.",
                Foreground = Hex("#F87171"),
                FontSize = 12,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 4, 0, 0)
            });
        }
    }

    /// <summary>
    /// Builds a display label for an approver id from _onaySureciKullanicilar. Null gives "?", and
    /// an id not in the list gives "Kullanıcı #id", e.g. 42 gives "Kullanıcı #42". A found user
    /// gives the name, or "name (department)" when the department is not blank.
    /// </summary>
    string GetOnayKullaniciAdi(int? id)
    {
        if (id == null) return "?";
        var k = _onaySureciKullanicilar.FirstOrDefault(x => x.id == id.Value);
        if (k == null) return $"Kullanıcı #{id}";
        return string.IsNullOrWhiteSpace(k.departman) ? k.name : $"{k.name} ({k.departman})";
    }

    /// <summary>
    /// Parses an amount typed in either Turkish or English style into value. Blank or whitespace
    /// input counts as success with value 0. The method returns false only for a separator pattern
    /// it cannot read or text double.TryParse rejects.
    /// </summary>
    static bool TryParseTutarMiktar(string input, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(input)) return true;
        var s = input.Trim();
        int commaCount = s.Count(c => c == ',');
        int dotCount = s.Count(c => c == '.');
        string normalized;
        // With both separators present, whichever occurs last is the decimal point and every copy
        // of the other is removed. "1.234,56" has its last comma after its last dot, so it becomes
        // "1234.56". "1,234.56" also becomes "1234.56".
        if (commaCount > 0 && dotCount > 0)
        {
            int lastComma = s.LastIndexOf(',');
            int lastDot = s.LastIndexOf('.');
            char decimalSep = lastComma > lastDot ? ',' : '.';
            char thousandSep = decimalSep == ',' ? '.' : ',';
            int decimalIdx = s.LastIndexOf(decimalSep);
            if (s.IndexOf(thousandSep, decimalIdx) >= 0) return false;
            normalized = s.Replace(thousandSep.ToString(), "").Replace(decimalSep, '.');
        }
        else if (commaCount == 1 && dotCount == 0)
        {
            normalized = s.Replace(',', '.');
        }
        else if (commaCount == 0 && dotCount <= 1)
        {
            normalized = s;
        }
        else return false;
        // Invariant culture makes "." the decimal point whatever the machine culture.
        // NumberStyles.Float allows a sign, surrounding whitespace and an exponent, but no group
        // separators; those were already stripped.
        return double.TryParse(normalized,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out value);
    }

    /// <summary>
    /// Reads the approver id of a step, stored as a nullable JsonElement. A JSON number that fits
    /// in int, e.g. 5, gives 5, and a numeric string "5" also gives 5. Null, 5.5, "abc" or any
    /// other kind gives null.
    /// </summary>
    static int? GetKademeKullaniciId(OnayKademeKullaniciModel k)
    {
        if (k == null || k.kullanici == null) return null;
        var je = k.kullanici.Value;
        if (je.ValueKind == System.Text.Json.JsonValueKind.Number && je.TryGetInt32(out var i)) return i;
        if (je.ValueKind == System.Text.Json.JsonValueKind.String && int.TryParse(je.GetString(), out var j)) return j;
        return null;
    }

    /// <summary>
    /// Clears the host and rebuilds every row from _onaySureciModel on each call. It stops early
    /// with a hint when approval is not active (status row only) and when the type is not stepped
    /// (status, type and amount rows only). Handlers capture m, so edits change the stored model
    /// directly. A model must already be loaded before this is called.
    /// </summary>
    void RenderOnaySureciDynamic()
    {
        if (_onaySureciDynamicHost == null) return;
        _onaySureciDynamicHost.Children.Clear();

        var fg = Hex("#E2E8F0");
        var muted = Hex("#8892A4");
        var border = Hex("#2A2D3E");
        var tbStyle = (System.Windows.Style)FindResource("DarkTb");
        var comboStyle = (System.Windows.Style)FindResource("DarkCombo");

        var m = _onaySureciModel;


        // --- Onay sistemi aktif mi? (Evet/Hayır) ---
        // index = onayDurumu ile 1:1 (0=Pasif, 1=Aktif)
        var rowAktif = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 6, 0, 6) };
        rowAktif.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(230) });
        rowAktif.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        rowAktif.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Onay Sistemi Aktif mi?",
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Foreground = fg,
            FontSize = 13
        });
        var cmbDurum = new System.Windows.Controls.ComboBox { Height = 32, Style = comboStyle };
        cmbDurum.Items.Add("Pasif");
        cmbDurum.Items.Add("Aktif");
        // Any status other than 1, including unexpected values, shows as "Pasif".
        cmbDurum.SelectedIndex = m.onayDurumu == 1 ? 1 : 0;
        // The model takes the index as its status, and the panel is rebuilt, because later rows
        // appear or vanish with it. The rebuild replaces this combo with a new one.
        cmbDurum.SelectionChanged += (s, e) =>
        {
            m.onayDurumu = cmbDurum.SelectedIndex;
            RenderOnaySureciDynamic();
        };
        System.Windows.Controls.Grid.SetColumn(cmbDurum, 1);
        rowAktif.Children.Add(cmbDurum);
        _onaySureciDynamicHost.Children.Add(rowAktif);

        // Status is not active: only the status row and this note are shown, and the method
        // returns.
        if (m.onayDurumu != 1)
        {
            _onaySureciDynamicHost.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Bu evrakta onay süreçleri pasif — evraklar doğrudan onaylı kabul edilir.",
                Foreground = muted,
                FontSize = 12,
                Margin = new System.Windows.Thickness(0, 4, 0, 0),
                TextWrapping = System.Windows.TextWrapping.Wrap
            });
            return;
        }

        // --- Onay türü (Normal/Kademeli) ---
        // index = onayTuru ile 1:1 (0=Normal, 1=Kademeli)
        var rowTur = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 6, 0, 6) };
        rowTur.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(230) });
        rowTur.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        rowTur.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Normal Onay mı Kademeli Onay mı?",
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Foreground = fg,
            FontSize = 13
        });
        var cmbTuru = new System.Windows.Controls.ComboBox { Height = 32, Style = comboStyle };
        cmbTuru.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Normal Onay" });
        cmbTuru.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Kademeli Onay" });
        cmbTuru.SelectedIndex = m.onayTuru == 1 ? 1 : 0;
        // Same pattern as the status combo: the index becomes onayTuru and the rebuild adds or
        // removes the stepped-approval rows.
        cmbTuru.SelectionChanged += (s, e) =>
        {
            m.onayTuru = cmbTuru.SelectedIndex;
            RenderOnaySureciDynamic();
        };
        System.Windows.Controls.Grid.SetColumn(cmbTuru, 1);
        rowTur.Children.Add(cmbTuru);
        _onaySureciDynamicHost.Children.Add(rowTur);

        // --- Tutar Kontrollü Onay ---
        var rowTutar = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 6, 0, 6) };
        rowTutar.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(230) });
        rowTutar.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        rowTutar.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Tutar Kontrollü Onay",
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Foreground = fg,
            FontSize = 13
        });
        var chkTutar = new System.Windows.Controls.CheckBox
        {
            IsChecked = m.tutarKontrolluOnay,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Foreground = fg,
            BorderBrush = border
        };
        // The checkbox only updates the model and triggers no rebuild, since no row depends on it.
        chkTutar.Checked += (s, e) => { m.tutarKontrolluOnay = true; };
        chkTutar.Unchecked += (s, e) => { m.tutarKontrolluOnay = false; };
        System.Windows.Controls.Grid.SetColumn(chkTutar, 1);
        rowTutar.Children.Add(chkTutar);
        _onaySureciDynamicHost.Children.Add(rowTutar);

        if (m.onayTuru != 1)
        {
            // Normal onayda bildirim türü ve kademe kartları gösterilmez
            _onaySureciDynamicHost.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Normal onay: tek kullanıcı onay verir/kaldırır (kademe editörü yok).",
                Foreground = muted,
                FontSize = 12,
                Margin = new System.Windows.Thickness(0, 4, 0, 0),
                TextWrapping = System.Windows.TextWrapping.Wrap
            });
            return;
        }

        // --- [KADEMELİ] Bildirim Türü ---
        var rowBildirim = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 6, 0, 6) };
        rowBildirim.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(230) });
        rowBildirim.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        rowBildirim.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Bildirim Türü",
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Foreground = fg,
            FontSize = 13
        });
        var cmbBildirim = new System.Windows.Controls.ComboBox { Height = 32, Style = comboStyle };
        cmbBildirim.Items.Add("Web/Mobil Bildirimi");
        cmbBildirim.Items.Add("Mail Bildirimi");
        cmbBildirim.Items.Add("Her ikisi de");
        // A stored value outside 0..2 is shown as the first option. The model keeps that value
        // until the user picks an option.
        cmbBildirim.SelectedIndex = m.onayBildirimTuru is >= 0 and <= 2 ? m.onayBildirimTuru : 0;
        cmbBildirim.SelectionChanged += (s, e) => { m.onayBildirimTuru = cmbBildirim.SelectedIndex; };
        System.Windows.Controls.Grid.SetColumn(cmbBildirim, 1);
        rowBildirim.Children.Add(cmbBildirim);
        _onaySureciDynamicHost.Children.Add(rowBildirim);

        // --- [KADEMELİ] Zaman Aşımı ---
        var rowZaman = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 6, 0, 6) };
        rowZaman.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(230) });
        rowZaman.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        rowZaman.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Onay Zaman Aşımı Süresi",
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Foreground = fg,
            FontSize = 13
        });
        var zamanPanel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var tbZaman = new System.Windows.Controls.TextBox
        {
            Text = m.onayZamanAsimiSuresi.ToString(),
            Width = 90,
            Height = 32,
            Style = tbStyle
        };
        // Committed only when the box loses focus. Non-numeric or negative text stores 0, but the
        // box keeps showing the typed text until the next rebuild.
        tbZaman.LostFocus += (s, e) =>
        {
            m.onayZamanAsimiSuresi = int.TryParse(tbZaman.Text, out var v) && v >= 0 ? v : 0;
        };
        zamanPanel.Children.Add(tbZaman);
        var cmbBirim = new System.Windows.Controls.ComboBox { Height = 32, Width = 120, Margin = new System.Windows.Thickness(8, 0, 0, 0), Style = comboStyle };
        foreach (var u in new[] { "dakika", "saat", "gun", "hafta", "ay", "yil" }) cmbBirim.Items.Add(u);
        // Selects by matching string. A stored unit not in the list leaves SelectedIndex at -1, so
        // the next line falls back to index 1, "saat". The model keeps its stored unit until the
        // user picks one.
        cmbBirim.SelectedItem = string.IsNullOrEmpty(m.sureBirimi) ? "saat" : m.sureBirimi;
        if (cmbBirim.SelectedIndex < 0) cmbBirim.SelectedIndex = 1;
        cmbBirim.SelectionChanged += (s, e) => { m.sureBirimi = cmbBirim.SelectedItem?.ToString() ?? "saat"; };
        zamanPanel.Children.Add(cmbBirim);
        System.Windows.Controls.Grid.SetColumn(zamanPanel, 1);
        rowZaman.Children.Add(zamanPanel);
        _onaySureciDynamicHost.Children.Add(rowZaman);

        // --- [KADEMELİ] Kac Kademe ---
        var rowKade = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 6, 0, 10) };
        rowKade.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(230) });
        rowKade.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        rowKade.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Onay Süreci Kaç Kademeden Oluşacak?",
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Foreground = fg,
            FontSize = 13
        });
        var kadePanel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var tbKademeSayisi = new System.Windows.Controls.TextBox
        {
            Text = m.onayKademeSayisi.ToString(),
            Width = 70,
            Height = 32,
            Style = tbStyle
        };
        // Same commit rule as the timeout box: invalid or negative text stores 0.
        tbKademeSayisi.LostFocus += (s, e) =>
        {
            m.onayKademeSayisi = int.TryParse(tbKademeSayisi.Text, out var v) && v >= 0 ? v : 0;
        };
        kadePanel.Children.Add(tbKademeSayisi);
        var btnKademe = new System.Windows.Controls.Button
        {
            Content = "Kademeyi Onayla",
            Height = 32,
            Margin = new System.Windows.Thickness(8, 0, 0, 0),
            Padding = new System.Windows.Thickness(12, 0, 12, 0),
            Style = (System.Windows.Style)FindResource("TbBtnPrimary")
        };
        btnKademe.Click += (s, e) =>
        {
            // Reads the box directly, so the count is current even if the box's LostFocus has not
            // run before the click.
            m.onayKademeSayisi = int.TryParse(tbKademeSayisi.Text, out var v) && v >= 0 ? v : 0;
            OnaySureciKademeSayisiUygula();
        };
        kadePanel.Children.Add(btnKademe);
        System.Windows.Controls.Grid.SetColumn(kadePanel, 1);
        rowKade.Children.Add(kadePanel);
        _onaySureciDynamicHost.Children.Add(rowKade);

        // --- Kademeler başlık + "+ Yeni Kademe Ekle" ---
        var rowKadHeader = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 4, 0, 8) };
        rowKadHeader.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Kademeler",
            Foreground = fg,
            FontSize = 14,
            FontWeight = System.Windows.FontWeights.SemiBold,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        var btnYeniKademe = new System.Windows.Controls.Button
        {
            Content = "+ Yeni Kademe Ekle",
            Height = 30,
            Margin = new System.Windows.Thickness(12, 0, 0, 0),
            Padding = new System.Windows.Thickness(10, 0, 10, 0),
            Style = (System.Windows.Style)FindResource("TbBtnPrimary")
        };
        btnYeniKademe.Click += (s, e) =>
        {
            // The new step's number is the count before adding plus one, e.g. 2 existing steps
            // give kademeNo 3. The count field is then set to the list length, and the rebuild
            // draws the new card.
            m.onaySurecleri.Add(new OnayKademeModel { kademeNo = m.onaySurecleri.Count + 1 });
            m.onayKademeSayisi = m.onaySurecleri.Count;
            RenderOnaySureciDynamic();
        };
        rowKadHeader.Children.Add(btnYeniKademe);
        _onaySureciDynamicHost.Children.Add(rowKadHeader);

        // One card per step, in list order. BuildKademeCard gets the model and the index so edits
        // go to that list entry.
        for (var i = 0; i < m.onaySurecleri.Count; i++)
        {
            _onaySureciDynamicHost.Children.Add(BuildKademeCard(m, i, fg, muted, border, tbStyle, comboStyle));
        }
        // With no steps, a hint points to the two ways to add them.
        if (m.onaySurecleri.Count == 0)
        {
            _onaySureciDynamicHost.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Henüz kademe eklenmedi. '+ Yeni Kademe Ekle' ile başlayın ya da kademe sayısını girip 'Kademeyi Onayla' deyin.",
                Foreground = muted,
                FontSize = 12,
                Margin = new System.Windows.Thickness(0, 4, 0, 8),
                TextWrapping = System.Windows.TextWrapping.Wrap
            });
        }
    }
}
