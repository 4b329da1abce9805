/*
 * Builds three parts of the company settings window at runtime: e-document design rows, document
 * series rows, and CRM definition rows with colour pickers. DizaynLoadAsync and SeriLoadAsync each
 * clear their panel, fetch a list through EBelgeMikroService, read the "data" array from the
 * serialized response and add one Grid row per item. Their set-default buttons post the item's id
 * and then call the same loader again, so the list is redrawn with the new star.
 * crmCreateRenkSecim builds a swatch with a popup palette and returns a CrmRenkSecim whose Renk
 * follows the picked colour. CrmTanimSatirOlustur uses that picker in every definition row and
 * wires save, delete and default buttons to the window's CRM methods.
 */
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace alvatix;

public partial class CompanySettingsWindow : Window
{
    // ─── DİZAYN YÖNETİMİ ─────────────────────────────────────────
    private async Task DizaynLoadAsync()
    {
        // Clearing first makes a reload replace the rows instead of appending to them; an empty
        // connection string returns here and leaves the panel empty.
        dizaynListPanel.Children.Clear();
        try
        {
            string conn = GetConnectionString();
            if (string.IsNullOrEmpty(conn)) return;

            var svc  = new EBelgeMikroService(conn);
            var resp = await svc.EbelgeXsltListAsync();
            // The response is turned into a JsonElement so fields can be read by name; a missing
            // or non-array "data" leaves the panel empty with no message.
            var json = JsonSerializer.SerializeToElement(resp);

            if (!json.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array) return;

            foreach (var item in data.EnumerateArray())
            {
                // Missing fields become empty strings; a non-string value makes GetString throw,
                // which ends the loop in the catch below.
                string faturaTuru = item.TryGetProperty("fatura_turu", out var _ft) ? _ft.GetString() ?? "" : "";
                string dizaynAdi  = item.TryGetProperty("dizayn_adi",   out var _da) ? _da.GetString() ?? "" : "";
                // A design counts as installed only when its id is a JSON number; otherwise id
                // stays 0 and the row gets no button.
                bool   yuklu      = item.TryGetProperty("id",          out var _id) && _id.ValueKind == JsonValueKind.Number;
                int    id         = yuklu ? _id.GetInt32() : 0;
                // Accepts a string or number "1" as well as a JSON true, whose ToString gives
                // "True"; a JSON false or the string "0" counts as not default.
                bool   varsayilan = item.TryGetProperty("varsayilan",  out var _v)  && (_v.ToString() == "1" || _v.ToString() == "True");

                // The star column gives the label all spare width, while the Auto column keeps the
                // button at its natural size on the right.
                var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // Installed designs show the window's light foreground; uninstalled ones are shown
                // in red with the "yüklü DEĞİL" suffix.
                var tb = new TextBlock
                {
                    Text       = yuklu ? $"{dizaynAdi} — yüklü" + (varsayilan ? " (varsayılan)" : "") : $"{dizaynAdi} — yüklü DEĞİL",
                    Foreground = yuklu ? lightFg : Hex("#F87171"),
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize   = 12
                };
                row.Children.Add(tb);

                if (yuklu)
                {
                    // The button is disabled on the current default, so only other installed
                    // designs can be promoted.
                    var btnYap = new Button
                    {
                        Content    = varsayilan ? "★ Varsayılan" : "☆ Varsayılan Yap",
                        Height     = 26,
                        Padding    = new Thickness(8, 0, 8, 0),
                        FontSize   = 11,
                        IsEnabled  = !varsayilan
                    };
                    Grid.SetColumn(btnYap, 1);

                    btnYap.Click += async (s2, e2) =>
                    {
                        try
                        {
                            // The connection string is read again at click time rather than
                            // reusing the one captured when the rows were built.
                            string conn2 = GetConnectionString();
                            if (string.IsNullOrEmpty(conn2)) return;
                            var svc3  = new EBelgeMikroService(conn2);
                            // For id 7 the body is {"data":{"id":7,"varsayilan":"1"}}.
                            var body3 = JsonSerializer.SerializeToElement(new { data = new { id = id, varsayilan = "1" } });
                            await svc3.EbelgeSaveDefaultXsltAsync(body3);
                            // Reloading redraws every row so the star and disabled state move to
                            // the newly chosen design; load errors are shown inside the panel by
                            // DizaynLoadAsync itself.
                            await DizaynLoadAsync();
                        }
                        catch (Exception ex) { MessageBox.Show(ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error); }
                    };

                    row.Children.Add(btnYap);
                }

                dizaynListPanel.Children.Add(row);
            }
        }
        catch (Exception ex)
        {
            // Rows added before the failure stay in place and the red error line is appended after
            // them.
            dizaynListPanel.Children.Add(new TextBlock { Text = $"❌ {ex.Message}", Foreground = Hex("#F87171"), FontSize = 12 });
        }
    }

    // ─── SERİ LİSTESİ YÜKLEME ────────────────────────────────────
    private async Task SeriLoadAsync()
    {
        seriListPanel.Children.Clear();
        try
        {
            string conn = GetConnectionString();
            if (string.IsNullOrEmpty(conn)) return;

            var svc  = new EBelgeMikroService(conn);
            var resp = await svc.EbelgeBelgeSeriListesiAsync();
            var json = JsonSerializer.SerializeToElement(resp);

            if (!json.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array) return;

            foreach (var item in data.EnumerateArray())
            {
                var belgeTipi = item.TryGetProperty("BelgeTipi", out var _bt) ? _bt.GetString() ?? "" : "";
                var seri      = item.TryGetProperty("Seri",      out var _s)  ? _s.GetString()  ?? "" : "";
                // Group is only taken when it is a JSON string, so a null or numeric Group shows
                // as empty parentheses.
                var group     = item.TryGetProperty("Group", out var _group) && _group.ValueKind == JsonValueKind.String ? _group.GetString() ?? "" : "";
                // Unlike the design list, Varsayilan must be the JSON string "1"; a number or
                // boolean here makes GetString throw and the list stops at the error line.
                var varsayilan = item.TryGetProperty("Varsayilan", out var _v) && _v.GetString() == "1";
                // A missing or non-numeric Id gives 0, but the series row still gets its button.
                int id = item.TryGetProperty("Id", out var _id) && _id.ValueKind == JsonValueKind.Number ? _id.GetInt32() : 0;
                string eBelgeTipi = item.TryGetProperty("eBelgeTipi", out var _eb) ? _eb.GetString() ?? "" : "";

                var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // Shows, for example, "e-Fatura — ABC (G1) ★ varsayılan" for a default series.
                var tb = new TextBlock
                {
                    Text       = $"{belgeTipi} — {seri} ({group}){(varsayilan ? " ★ varsayılan" : "")}",
                    Foreground = lightFg,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize   = 12
                };
                row.Children.Add(tb);

                var btnSeriYap = new Button
                {
                    Content   = varsayilan ? "★ Varsayılan" : "☆ Varsayılan Yap",
                    Height    = 26,
                    Padding   = new Thickness(8, 0, 8, 0),
                    FontSize  = 11,
                    IsEnabled = !varsayilan
                };
                Grid.SetColumn(btnSeriYap, 1);

                btnSeriYap.Click += async (s2, e2) =>
                {
                    try
                    {
                        string conn2 = GetConnectionString();
                        if (string.IsNullOrEmpty(conn2)) return;
                        var svc3  = new EBelgeMikroService(conn2);
                        // Besides the id, the series' eBelgeTipi is sent along with varsayilan
                        // "1".
                        var body3 = JsonSerializer.SerializeToElement(new { data = new { id = id, eBelgeTipi = eBelgeTipi, varsayilan = "1" } });
                        await svc3.EbelgeSaveDefaultSeriAsync(body3);
                        await SeriLoadAsync();
                    }
                    catch (Exception ex) { MessageBox.Show(ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error); }
                };

                row.Children.Add(btnSeriYap);
                seriListPanel.Children.Add(row);
            }
        }
        catch (Exception ex)
        {
            seriListPanel.Children.Add(new TextBlock { Text = $"❌ {ex.Message}", Foreground = Hex("#F87171"), FontSize = 12 });
        }
    }

    // ─── CRM TANIMLARI DROPDOWN DOLDURMA ──────────────────────────
    private CrmRenkSecim crmCreateRenkSecim(Panel hedef, List<CrmRenkSecim> renkler)
    {
        // The picker starts on the first palette entry, so renkler must hold at least one item or
        // the index throws.
        var secim = new CrmRenkSecim(renkler[0].Renk, renkler[0].Karanlik);

        var kutu = new Border
        {
            Width = 30, Height = 30, MinWidth = 30, MinHeight = 30,
            CornerRadius = new CornerRadius(8),
            Background = Hex(secim.Renk),
            BorderBrush = Hex(grayFg),
            BorderThickness = new Thickness(2),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // Kutu is stored on the selection so CrmRenkKutusuBoya can repaint the swatch when Renk
        // changes.
        secim.Kutu = kutu;

        // With StaysOpen false the palette closes on any click outside it, including a click on
        // the swatch itself.
        var popup = new System.Windows.Controls.Primitives.Popup
        {
            PlacementTarget = kutu,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true
        };
        // Each tile takes 38 pixels with its margins, so 158 pixels holds four per row and the
        // eight-colour palette forms two rows.
        var wrap = new WrapPanel { Width = 158, Margin = new Thickness(4) };

        var kutucuklar = new List<Border>();
        // Set when the popup closes, so the mouse-up of the same click that closed it does not
        // reopen it at once.
        bool yenidenKapandi = false;
        // Gives a white border to the tile whose Tag matches the current colour, ignoring case, so
        // "#ef4444" still highlights "#EF4444".
        void renkleriGuncelle()
        {
            foreach (var k in kutucuklar)
                k.BorderBrush = string.Equals(k.Tag as string, secim.Renk, StringComparison.OrdinalIgnoreCase) ? Brushes.White : Brushes.Transparent;
        }

        popup.Closed += (s, ev) =>
        {
            yenidenKapandi = true;
            // The flag is cleared at Background priority, after pending input is handled, so only
            // the click that closed the popup is swallowed.
            kutu.Dispatcher.BeginInvoke(new Action(() => yenidenKapandi = false),
                System.Windows.Threading.DispatcherPriority.Background);
        };

        foreach (var renkItem in renkler)
        {
            // A fresh local per item lets each tile's handler keep its own colour.
            var renk = renkItem.Renk;
            var btn = new Border
            {
                Tag = renk,
                Background = Hex(renk),
                CornerRadius = new CornerRadius(6),
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(2),
                Width = 30, Height = 30,
                Margin = new Thickness(4),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // Picking a tile stores the colour, repaints the swatch, moves the highlight and
            // closes the popup.
            btn.MouseLeftButtonUp += (s, ev) =>
            {
                secim.Renk = renk;
                CrmRenkKutusuBoya(secim);
                renkleriGuncelle();
                popup.IsOpen = false;
            };
            kutucuklar.Add(btn);
            wrap.Children.Add(btn);
        }

        popup.Child = new Border
        {
            Background = Hex(sidebarBg),
            BorderBrush = Hex(grayFg),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(2),
            Child = wrap
        };

        kutu.MouseLeftButtonUp += (s, ev) =>
        {
            if (yenidenKapandi)
            {
                yenidenKapandi = false;
                return;
            }
            // Highlights are refreshed before opening because Renk can be changed from outside, as
            // the row builder does.
            renkleriGuncelle();
            popup.IsOpen = true;
        };

        hedef.Children.Add(kutu);
        return secim;
    }

    // ─── CRM TANIMLARI EKRAN OLUŞTURMA ────────────────────────────
    private static readonly List<CrmRenkSecim> CrmRenkPaleti =
    [
        new CrmRenkSecim("#EF4444", "#FECACA"),
        new CrmRenkSecim("#F59E0B", "#FDE68A"),
        new CrmRenkSecim("#10B981", "#A7F3D0"),
        new CrmRenkSecim("#3B82F6", "#BFDBFE"),
        new CrmRenkSecim("#8B5CF6", "#DDD6FE"),
        new CrmRenkSecim("#EC4899", "#FBCFE8"),
        new CrmRenkSecim("#06B6D4", "#A5F3FC"),
        new CrmRenkSecim("#94A3B8", "#CBD5E1"),
    ];

    /// <summary>
    /// Rows with Id 0 or less are shown grey and read-only and get no buttons; only stored
    /// definitions can be edited.
    /// </summary>
    private void CrmTanimSatirOlustur(CrmTanimKarti kart, string tablo, List<(int Id, string Ad, string Renk, bool Varsayilan)> tanimlar)
    {
        foreach (var d in tanimlar)
        {
            var col = new Grid();
            col.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            col.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            col.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var renkKutu = new Grid
            {
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(renkKutu, 0);
            col.Children.Add(renkKutu);
            // The picker starts on the first palette colour, so the stored colour is set right
            // after and the swatch repainted to show it.
            var renkSecim = crmCreateRenkSecim(renkKutu, CrmRenkPaleti);
            renkSecim.Renk = d.Renk;
            CrmRenkKutusuBoya(renkSecim);

            var adTb = new TextBox
            {
                Text            = d.Ad,
                Background      = Hex(inputBg),
                Foreground      = d.Id > 0 ? Brushes.White : Hex(grayFg),
                BorderBrush     = Hex(borderColor),
                BorderThickness = new Thickness(1),
                CaretBrush      = Brushes.White,
                FontSize        = 12,
                Height          = 28,
                IsReadOnly      = d.Id <= 0,
                Padding         = new Thickness(8, 4, 8, 4),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(adTb, 1);
            col.Children.Add(adTb);

            if (d.Id > 0)
            {
                var sagPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

                var sil = new Button { Content = "🗑️ Sil", Height = 26, Padding = new Thickness(6, 0, 6, 0), FontSize = 11, Margin = new Thickness(4, 0, 0, 0) };
                var kaydet = new Button { Content = "💾 Kaydet", Height = 26, Padding = new Thickness(8, 0, 8, 0), FontSize = 11, Margin = new Thickness(4, 0, 0, 0) };

                // The handler passes the TextBox and the picker, so the name and colour are read
                // when Kaydet is clicked rather than when the row was built.
                kaydet.Click += async (s, ev) => await CrmTanimGuncelleAsync(kart, tablo, d.Id, adTb, renkSecim);

                // Delete passes the name as it stands in the box at click time.
                sil.Click += async (s, ev) => await CrmTanimSilAsync(kart, tablo, d.Id, adTb.Text);

                var varsayilanBtn = new Button
                {
                    Content = d.Varsayilan ? "⭐ Varsayılan" : "☆ Varsayılan Yap",
                    Height = 26, Padding = new Thickness(8, 0, 8, 0), FontSize = 11, Margin = new Thickness(4, 0, 0, 0),
                    IsEnabled = !d.Varsayilan
                };
                // The default button is disabled on the current default, so only other definitions
                // can be promoted.
                varsayilanBtn.Click += async (s, ev) => await CrmTanimVarsayilanYapAsync(tablo, d.Id);

                sagPanel.Children.Add(sil);
                sagPanel.Children.Add(kaydet);
                sagPanel.Children.Add(varsayilanBtn);
                Grid.SetColumn(sagPanel, 2);
                col.Children.Add(sagPanel);
            }

            kart.ListPanel.Children.Add(col);
        }
    }
}
