/*
 * Saves and edits the approval-process settings of document pages. The save click refuses to run
 * after a failed load, disables its button, and awaits SaveOnaySureciCoreAsync. That method
 * serializes the shared _onaySureciModel once per target page and upserts every page inside one
 * transaction. OnaySureciKademeSayisiUygula resizes and renumbers the tier list to match the
 * entered count. BuildKademeCard builds one card per tier; its controls write straight into the
 * same model, and structural edits call RenderOnaySureciDynamic so the cards are rebuilt with
 * fresh indexes. The model, the selected page and the user list are fields shared with the rest of
 * the partial class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Data.SqlClient;

namespace alvatix;

/// <summary>
/// Onay Süreci sayfası: kademe kartları ve kaydetme. Her evrak sayfasının ayarı
/// CALDEVAN_onay_parametreleri tablosunda (page, veri JSON) durur; "tumu" seçiliyse ayar bütün
/// evrak sayfalarına yazılır.
/// </summary>
public partial class CompanySettingsWindow : Window
{
    /// <summary>
    /// This is an async void handler, so SaveOnaySureciCoreAsync is written to report failures as a
    /// tuple and never throw.
    /// </summary>
    private async void BtnOnaySureciKaydet_Click(object sender, RoutedEventArgs e)
    {
        // When the page data failed to load, the in-memory model does not reflect the stored
        // settings, so saving it would overwrite them. Saving is refused instead.
        if (_onaySureciYuklemeHatali)
        {
            MessageBox.Show("Bu sayfanın verisi yüklenemediği için kaydedilemez — farklı bir evrak seçip tekrar deneyin.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Disabling the button while awaiting stops a second click from starting a parallel save.
        if (_onaySureciKaydetBtn != null) _onaySureciKaydetBtn.IsEnabled = false;
        try
        {
            var (ok, hata) = await SaveOnaySureciCoreAsync(GetConnectionString());
            if (_onaySureciStatusText != null)
            {
                _onaySureciStatusText.Text = ok ? "✅ Onay süreci parametreleri kaydedildi." : "❌ " + hata;
                _onaySureciStatusText.Foreground = Hex(ok ? "#4ADE80" : "#F87171");
            }
        }
        finally
        {
            // The button is re-enabled only while the load-failure flag is still clear.
            if (_onaySureciKaydetBtn != null) _onaySureciKaydetBtn.IsEnabled = !_onaySureciYuklemeHatali;
        }
    }

    /// <summary>
    /// Modeli seçili sayfaya (ya da "tumu" için bütün sayfalara) tek işlem içinde yazar.
    /// Hata fırlatmaz; (false, mesaj) döner.
    /// </summary>
    private async Task<(bool ok, string hata)> SaveOnaySureciCoreAsync(string connStr)
    {
        // An empty connection string is reported as a failed result rather than thrown.
        if (string.IsNullOrEmpty(connStr)) return (false, "Bağlantı dizgesi oluşturulamadı.");
        var m = _onaySureciModel;

        // "tumu" expands to every key of OnaySureciSayfalari except itself. With keys tumu, A and
        // B, the model is written to A and B. Any other selection writes only that page.
        string[] sayfalar = _onaySureciSecilenSayfa == "tumu"
            ? OnaySureciSayfalari.Select(p => p.Key).Where(k => k != "tumu").ToArray()
            : new[] { _onaySureciSecilenSayfa };
        try
        {
            await using var conn = new SqlConnection(connStr);
            await conn.OpenAsync();
            // Tabloyu sayfayı yükleyen MikroV16Service.GetOnayParametreleriAsync kurar.
            await using var tx = (SqlTransaction)await conn.BeginTransactionAsync();
            foreach (var sayfa in sayfalar)
            {
                // The same model object is mutated so each stored JSON names its own page. The
                // finally block undoes this change.
                m.gecerliEvrak = sayfa;
                string veri = JsonSerializer.Serialize(m);
                // Update-or-insert keyed by page runs on the shared transaction. If any page
                // fails, CommitAsync is skipped and disposing the uncommitted transaction rolls it
                // back, so the pages are written all together or not at all.
                using var cmd = new SqlCommand(@"
                    IF EXISTS (SELECT 1 FROM CALDEVAN_onay_parametreleri WHERE page = @page)
                        UPDATE CALDEVAN_onay_parametreleri SET veri = @veri, updated_at = GETDATE() WHERE page = @page;
                    ELSE
                        INSERT INTO CALDEVAN_onay_parametreleri (page, veri, created_at, updated_at)
                        VALUES (@page, @veri, GETDATE(), GETDATE());", conn, tx);
                cmd.Parameters.AddWithValue("@page", sayfa);
                cmd.Parameters.AddWithValue("@veri", veri);
                await cmd.ExecuteNonQueryAsync();
            }
            await tx.CommitAsync();
            return (true, "");
        }
        catch (Exception ex)
        {
            // The exception message becomes the status text shown by the click handler.
            return (false, ex.Message);
        }
        finally
        {
            // Restores gecerliEvrak to the selected page, whether the save succeeded or failed, so
            // the UI keeps seeing its own page.
            m.gecerliEvrak = _onaySureciSecilenSayfa;
        }
    }

    /// <summary>
    /// Kademe listesini girilen kademe sayısına getirir (sondan ekler/siler), kademe numaralarını sıraya
    /// göre yeniler ve "onaya gönder" kademesini geçerli aralıkta tutar.
    /// </summary>
    private void OnaySureciKademeSayisiUygula()
    {
        var m = _onaySureciModel;
        // A negative count is treated as zero tiers.
        int hedef = Math.Max(0, m.onayKademeSayisi);
        // The list grows by appending empty tiers and shrinks by cutting from the end. For
        // example, 4 tiers with a count of 2 keeps tiers 1 and 2 with their approvers.
        while (m.onaySurecleri.Count < hedef)
            m.onaySurecleri.Add(new OnayKademeModel());
        if (m.onaySurecleri.Count > hedef)
            m.onaySurecleri.RemoveRange(hedef, m.onaySurecleri.Count - hedef);
        // Tier numbers are rewritten to 1..n in list order, which also closes gaps left by
        // deleting a middle tier.
        for (int i = 0; i < m.onaySurecleri.Count; i++)
            m.onaySurecleri[i].kademeNo = i + 1;
        // The count is written back, so a negative entry is displayed as 0.
        m.onayKademeSayisi = m.onaySurecleri.Count;
        // The send-for-approval tier is reset to 1 when it falls outside 1..max(1, count). For
        // example, tier 3 with a count of 2 becomes 1; with zero tiers, only 1 is accepted.
        if (m.onayaGonderKademesi < 1 || m.onayaGonderKademesi > Math.Max(1, hedef))
            m.onayaGonderKademesi = 1;
        RenderOnaySureciDynamic();
    }

    /// <summary>Bir kademenin kartı: onaylayıcılar (kullanıcı, tutar/miktar sınırı, yetkiler), ekle/sil.</summary>
    private FrameworkElement BuildKademeCard(OnaySureciSayfaModel m, int index, Brush fg, Brush muted, Brush border, Style tbStyle, Style comboStyle)
    {
        // index is the tier's position when the card was built. The handlers stay correct only
        // because every structural change rebuilds all cards.
        var kademe = m.onaySurecleri[index];
        var card = new Border
        {
            BorderBrush = border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 10), Background = Hex("#151823")
        };
        var stack = new StackPanel();

        var baslik = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var btnKademeSil = new Button { Content = "Kademeyi Sil", Height = 26, Padding = new Thickness(10, 0, 10, 0), Style = (Style)FindResource("TbBtnDanger") };
        // The count is updated before calling OnaySureciKademeSayisiUygula. Otherwise that method
        // would append a blank tier to restore the old count.
        btnKademeSil.Click += (_, _) =>
        {
            m.onaySurecleri.RemoveAt(index);
            m.onayKademeSayisi = m.onaySurecleri.Count;
            OnaySureciKademeSayisiUygula();
        };
        DockPanel.SetDock(btnKademeSil, Dock.Right);
        baslik.Children.Add(btnKademeSil);
        baslik.Children.Add(new TextBlock { Text = $"{index + 1}. Kademe", Foreground = fg, FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        stack.Children.Add(baslik);

        if (kademe.onaylayabilecekKullanicilar.Count == 0)
            stack.Children.Add(new TextBlock { Text = "Bu kademede henüz onaylayıcı yok.", Foreground = muted, FontSize = 12, Margin = new Thickness(0, 0, 0, 6) });

        foreach (var k in kademe.onaylayabilecekKullanicilar.ToList())
        {
            var satir = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            var ust = new StackPanel { Orientation = Orientation.Horizontal };

            var cmbKullanici = new ComboBox { Height = 30, Width = 260, Style = comboStyle, ToolTip = "Onaylayan kullanıcı" };
            // Null when the approver has no stored user yet.
            int? seciliId = GetKademeKullaniciId(k);
            foreach (var u in _onaySureciKullanicilar)
                cmbKullanici.Items.Add(new ComboBoxItem { Content = GetOnayKullaniciAdi(u.id), Tag = u.id });
            // Listede olmayan kayıtlı kullanıcı da gösterilir ki kaydetme onu sessizce düşürmesin.
            if (seciliId != null && _onaySureciKullanicilar.All(u => u.id != seciliId))
                cmbKullanici.Items.Add(new ComboBoxItem { Content = GetOnayKullaniciAdi(seciliId), Tag = seciliId.Value });
            // With a null id, no item's int tag matches, so the combo starts with nothing
            // selected.
            cmbKullanici.SelectedItem = cmbKullanici.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (int)i.Tag == seciliId);
            cmbKullanici.SelectionChanged += (_, _) =>
            {
                // Only an int tag is written, and it is stored as a JSON number element in the
                // model.
                if (cmbKullanici.SelectedItem is ComboBoxItem { Tag: int id })
                    k.kullanici = JsonSerializer.SerializeToElement(id);
            };
            ust.Children.Add(cmbKullanici);

            ust.Children.Add(new TextBlock { Text = "Tutar/Miktar sınırı:", Foreground = muted, FontSize = 12, Margin = new Thickness(10, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
            // A zero limit is shown as an empty box.
            var tbSinir = new TextBox
            {
                Width = 110, Height = 30, Style = tbStyle,
                Text = k.tutarMiktarSiniri == 0 ? "" : k.tutarMiktarSiniri.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture)
            };
            // The value is parsed when the box loses focus. Invalid text marks the box red and
            // leaves the previous number in the model, so a save keeps the last valid limit.
            tbSinir.LostFocus += (_, _) =>
            {
                if (TryParseTutarMiktar(tbSinir.Text, out var v)) { k.tutarMiktarSiniri = v; tbSinir.ClearValue(Border.BorderBrushProperty); }
                else tbSinir.BorderBrush = Hex("#F87171");
            };
            ust.Children.Add(tbSinir);

            var btnSil = new Button { Content = "✕", Width = 30, Height = 30, Margin = new Thickness(8, 0, 0, 0), Style = (Style)FindResource("TbBtnDanger"), ToolTip = "Onaylayıcıyı çıkar" };
            btnSil.Click += (_, _) =>
            {
                // The approver is removed by reference and the cards are redrawn so the list
                // matches the model.
                kademe.onaylayabilecekKullanicilar.Remove(k);
                RenderOnaySureciDynamic();
            };
            ust.Children.Add(btnSil);
            satir.Children.Add(ust);

            var yetkiler = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            // Each checkbox writes its flag straight into k through the given setter. No redraw is
            // needed because the layout does not change.
            void Yetki(string metin, bool deger, Action<bool> yaz)
            {
                var chk = new CheckBox { Content = metin, IsChecked = deger, Foreground = fg, FontSize = 12, Margin = new Thickness(0, 0, 14, 0) };
                chk.Checked += (_, _) => yaz(true);
                chk.Unchecked += (_, _) => yaz(false);
                yetkiler.Children.Add(chk);
            }
            Yetki("Yetkili", k.isYetkili, v => k.isYetkili = v);
            Yetki("İzleyici", k.izleyici, v => k.izleyici = v);
            Yetki("Bağlı evrakları görebilir", k.bagliEvrakGorebilir, v => k.bagliEvrakGorebilir = v);
            Yetki("Dosya silebilir", k.dosyaSilebilir, v => k.dosyaSilebilir = v);
            Yetki("Herkese iade edebilir", k.herkeseIadeEdebilir, v => k.herkeseIadeEdebilir = v);
            Yetki("Toplu onay yapabilir", k.topluOnayYapabilir, v => k.topluOnayYapabilir = v);
            satir.Children.Add(yetkiler);
            stack.Children.Add(satir);
        }

        var btnEkle = new Button { Content = "+ Onaylayıcı Ekle", Height = 28, Padding = new Thickness(10, 0, 10, 0), HorizontalAlignment = HorizontalAlignment.Left, Style = (Style)FindResource("TbBtn") };
        btnEkle.Click += (_, _) =>
        {
            // A blank approver is added and shown after the redraw, with no user selected and a
            // zero limit.
            kademe.onaylayabilecekKullanicilar.Add(new OnayKademeKullaniciModel());
            RenderOnaySureciDynamic();
        };
        stack.Children.Add(btnEkle);

        card.Child = stack;
        return card;
    }
}
