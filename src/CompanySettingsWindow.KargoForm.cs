/*
 * Builds the cargo-integration card of the company settings window and keeps it in sync with
 * stored settings. A combo box lists the three carriers and a form shows one carrier's settings,
 * with extra fields shown only for Hepsijet. Below the form a list summarises every carrier that
 * has saved settings. Changing the combo selection calls KargoFirmaSecimiDegisti, which toggles
 * the Hepsijet panel and starts LoadKargoFormAsync to refill the form. The controls are stored in
 * the window's fields and must exist before either loader runs. Saving is handled by
 * BtnKargoKaydet_Click.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.SqlClient;
using Serilog;

namespace alvatix
{
    public partial class CompanySettingsWindow : Window
    {
        // Kargo firmalari (slug -> etiket)
        private static readonly (string slug, string label)[] KARGO_FIRMALARI = new[]
        {
            ("yurticikargo", "Yurtiçi Kargo"),
            ("arascargo", "Aras Kargo"),
            ("hepsijet", "Hepsijet")
        };

        /// <summary>
        /// Builds the whole card and adds it to PnlCompanyContent, so its position depends on when
        /// this runs relative to the other sections. It ends by loading the form and the list.
        /// </summary>
        private void AddKargoEntegrasyonSection()
        {
            var bgCard = Hex("#1E2230");
            var bgCardHeader = Hex("#2A2D3E");
            var bgRow = Hex("#252A3A");
            var lightFg = Hex("#E2E8F0");
            var mutedFg = Hex("#8892A4");
            // FindResource throws if no resource with this key can be found, so both styles must
            // be defined in the window's reachable resources.
            var tbStyle = (Style)FindResource("DarkTb");
            var cmbStyle = (Style)FindResource("DarkCombo");

            var card = new Border
            {
                Background = bgCard,
                BorderBrush = bgCardHeader,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 0, 0, 14)
            };
            var cs = new StackPanel();

            var hdr = new Border { Background = bgRow, CornerRadius = new CornerRadius(8, 8, 0, 0), Padding = new Thickness(14, 10, 14, 10) };
            hdr.Child = new TextBlock { Text = "Kargo Entegrasyonları (Yurtiçi / Aras / Hepsijet)", Foreground = lightFg, FontSize = 14, FontWeight = FontWeights.SemiBold };
            cs.Children.Add(hdr);

            var body = new StackPanel { Margin = new Thickness(14, 8, 14, 12) };
            body.Children.Add(new TextBlock
            {
                Text = "Kargo firmalarının web servis bilgileri. Bu bilgiler web arayüzünden otomatik aktarılamaz — her firma için bir kez buradan girilmelidir. Şifre şifreli saklanır; düzenlerken şifre kutusunu BOŞ bırakırsanız mevcut şifre korunur. Bir entegrasyonu 'Aktif' işaretlemeden kargo gönderimi yapılamaz.",
                Foreground = mutedFg,
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 10),
                TextWrapping = TextWrapping.Wrap
            });

            // Kargo firmasi secimi
            _cmbKargoFirma = new ComboBox { Height = 32, Style = cmbStyle };
            // Each item shows the label, while its Tag holds the slug that KargoFirmaSecimiDegisti
            // reads back as the settings key.
            foreach (var k in KARGO_FIRMALARI)
                _cmbKargoFirma.Items.Add(new ComboBoxItem { Content = k.label, Tag = k.slug });
            // The index is set before the handler is attached, so no load starts here. The
            // explicit KargoFirmaSecimiDegisti call at the end does the first fill instead.
            _cmbKargoFirma.SelectedIndex = 0;
            _cmbKargoFirma.SelectionChanged += (_, __) => KargoFirmaSecimiDegisti();
            body.Children.Add(FormRow("", _cmbKargoFirma));

            _chkKargoAktif = new CheckBox { Content = "Bu entegrasyon aktif", Foreground = lightFg, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 0, 6) };
            body.Children.Add(FormRow("", _chkKargoAktif));

            _txtKargoKullanici = new TextBox { Height = 32, Style = tbStyle, ToolTip = "Kargo firmasının verdiği web servis kullanıcı adı" };
            body.Children.Add(FormRow("", _txtKargoKullanici));

            // The password box takes its colours directly rather than the text-box style. The
            // loader always clears it and never fills it from stored data.
            _txtKargoSifre = new PasswordBox { Height = 32, Padding = new Thickness(8, 6, 8, 0), Background = Hex("#151823"), Foreground = lightFg, BorderBrush = Hex("#2A2D3E") };
            body.Children.Add(FormRow("", _txtKargoSifre));
            // The 160 px left margin lines this hint up with FormRow's input column.
            body.Children.Add(new TextBlock
            {
                Text = "Şifre kutusu güvenlik gereği boş gelir. Değiştirmek istemiyorsanız boş bırakın.",
                Foreground = mutedFg,
                FontSize = 11,
                Margin = new Thickness(160, 0, 0, 8),
                TextWrapping = TextWrapping.Wrap
            });

            _txtKargoMusteriKodu = new TextBox { Height = 32, Style = tbStyle, ToolTip = "Yurtiçi/Aras müşteri (gönderici) kodu" };
            body.Children.Add(FormRow("", _txtKargoMusteriKodu));

            _chkKargoTest = new CheckBox { Content = "Test ortamını kullan", Foreground = lightFg, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 0, 6) };
            body.Children.Add(FormRow("", _chkKargoTest));

            // Hepsijet'e ozel alanlar (diger firmalarda gizli)
            _kargoHepsijetPanel = new StackPanel { Visibility = Visibility.Collapsed };
            _txtKargoSenderAddress = new TextBox { Height = 32, Style = tbStyle, ToolTip = "Hepsijet gönderici adres kimliği (senderAddressId)" };
            _kargoHepsijetPanel.Children.Add(FormRow("", _txtKargoSenderAddress));
            _txtKargoXdock = new TextBox { Height = 32, Style = tbStyle, ToolTip = "Hepsijet xdock kodu" };
            _kargoHepsijetPanel.Children.Add(FormRow("", _txtKargoXdock));
            _txtKargoGondericiUnvan = new TextBox { Height = 32, Style = tbStyle, ToolTip = "Gönderici firma ünvanı" };
            _kargoHepsijetPanel.Children.Add(FormRow("", _txtKargoGondericiUnvan));
            _txtKargoGondericiAdres = new TextBox { Height = 32, Style = tbStyle, ToolTip = "Gönderici firma açık adresi" };
            _kargoHepsijetPanel.Children.Add(FormRow("", _txtKargoGondericiAdres));
            _txtKargoGondericiIl = new TextBox { Height = 32, Style = tbStyle, ToolTip = "Gönderici il (örn. İSTANBUL)" };
            _kargoHepsijetPanel.Children.Add(FormRow("", _txtKargoGondericiIl));
            _txtKargoGondericiIlce = new TextBox { Height = 32, Style = tbStyle, ToolTip = "Gönderici ilçe" };
            _kargoHepsijetPanel.Children.Add(FormRow("", _txtKargoGondericiIlce));
            // The panel sits between the test checkbox and the save button.
            // KargoFirmaSecimiDegisti makes it visible only when the selected slug is "hepsijet".
            body.Children.Add(_kargoHepsijetPanel);

            var btn = new Button
            {
                Content = "💾 Kaydet (Ekle/Güncelle)",
                Height = 32, Margin = new Thickness(0, 10, 0, 10), Padding = new Thickness(14, 0, 14, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                Style = (Style)FindResource("TbBtnPrimary")
            };
            btn.Click += BtnKargoKaydet_Click;
            body.Children.Add(btn);

            // Mevcut entegrasyonlar listesi
            body.Children.Add(new TextBlock { Text = "Tanımlı kargo entegrasyonları:", Foreground = lightFg, FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 4) });
            // Kept in a field so LoadKargoEntegrasyonlariAsync can clear and rebuild it on later
            // calls.
            _kargoListPanel = new StackPanel();
            body.Children.Add(_kargoListPanel);

            cs.Children.Add(body);
            card.Child = cs;
            PnlCompanyContent.Children.Add(card);

            // Secili firmaya gore formu ve listeyi doldur
            KargoFirmaSecimiDegisti();
            // The returned task is not awaited, so construction finishes first. Errors inside the
            // method are caught and shown in the list panel.
            LoadKargoEntegrasyonlariAsync();
        }

        /// <summary>
        /// Form satiri: 160 px etiket sutunu + giris kontrolu (etiket bossa sutun yine yer tutar,
        /// alt aciklamalar 160 px girintiyle hizalanir).
        /// </summary>
        private UIElement FormRow(string label, FrameworkElement input)
        {
            // The fixed first column keeps every input starting at the same x position. The label
            // TextBlock falls into column 0 by default.
            var grid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.Children.Add(new TextBlock { Text = label, Foreground = Hex("#E2E8F0"), FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
            // Sets the attached Grid.Column property on the input so it lands in the star-width
            // column that fills the rest of the row.
            Grid.SetColumn(input, 1);
            grid.Children.Add(input);
            return grid;
        }

        /// <summary>
        /// Secili kargo firmasina gore ozel alanlari (Hepsijet) goster/gizle ve formu doldur.
        /// </summary>
        private void KargoFirmaSecimiDegisti()
        {
            // If the combo is not built yet, has no selection, or its Tag is not a string, the
            // slug becomes "". LoadKargoFormAsync then returns without doing anything.
            string slug = (_cmbKargoFirma?.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

            if (_kargoHepsijetPanel != null)
                _kargoHepsijetPanel.Visibility = slug == "hepsijet" ? Visibility.Visible : Visibility.Collapsed;

            // Fire-and-forget call. LoadKargoFormAsync catches and logs its own exceptions, so
            // nothing is left unobserved here.
            _ = LoadKargoFormAsync(slug);
        }

        /// <summary>
        /// Secili firmanin mevcut ayarlarini formdaki alanlara doldurur (varsa).
        /// Sifre (pass) hic getirilmez.
        /// </summary>
        private async Task LoadKargoFormAsync(string slug)
        {
            // With no slug there is nothing to look up, and the form keeps its current values.
            if (string.IsNullOrEmpty(slug)) return;
            try
            {
                string conn = GetConnectionString();
                if (string.IsNullOrEmpty(conn)) return;
                var svc = new CargoService(conn);
                // Returns string values keyed by setting name. After the await, execution resumes
                // on the WPF UI context, so the controls below can be set directly.
                var incele = await svc.GetCargoIntegrationSettingsAsync(slug);

                // A flag counts as on only when its value is exactly "1". A missing key or any
                // other value, such as "true", leaves the box unchecked.
                if (_chkKargoAktif != null)
                    _chkKargoAktif.IsChecked = incele.TryGetValue("aktif", out var a) && a == "1";
                // A missing key clears the field instead of leaving the previous carrier's value
                // behind.
                if (_txtKargoKullanici != null)
                    _txtKargoKullanici.Text = incele.TryGetValue("user", out var u) ? u : "";
                if (_chkKargoTest != null)
                    _chkKargoTest.IsChecked = incele.TryGetValue("isTest", out var t) && t == "1";
                if (_txtKargoMusteriKodu != null)
                    _txtKargoMusteriKodu.Text = incele.TryGetValue("musteriKodu", out var m) ? m : "";
                if (_txtKargoSenderAddress != null)
                    _txtKargoSenderAddress.Text = incele.TryGetValue("senderAddressId", out var sa) ? sa : "";
                if (_txtKargoXdock != null)
                    _txtKargoXdock.Text = incele.TryGetValue("xdockCode", out var x) ? x : "";
                if (_txtKargoGondericiUnvan != null)
                    _txtKargoGondericiUnvan.Text = incele.TryGetValue("gondericiUnvan", out var gu) ? gu : "";
                if (_txtKargoGondericiAdres != null)
                    _txtKargoGondericiAdres.Text = incele.TryGetValue("gondericiAdres", out var ga) ? ga : "";
                if (_txtKargoGondericiIl != null)
                    _txtKargoGondericiIl.Text = incele.TryGetValue("gondericiIl", out var il) ? il : "";
                if (_txtKargoGondericiIlce != null)
                    _txtKargoGondericiIlce.Text = incele.TryGetValue("gondericiIlce", out var ilc) ? ilc : "";
                // The stored password is never read into the form. The box is emptied so nothing
                // from the previously selected carrier remains in it.
                if (_txtKargoSifre != null) _txtKargoSifre.Password = "";
            }
            catch (Exception ex)
            {
                // A failed load is only logged, and any fields already set before the failure keep
                // their new values.
                Log.Warning(ex, "[Kargo] Ayar formu yüklenemedi ({Slug})", slug);
            }
        }

        /// <summary>
        /// Mevcut tanimli kargo entegrasyonlarini (Aktif, Kullanici, Sifre var mi) listeler.
        /// </summary>
        private async Task LoadKargoEntegrasyonlariAsync()
        {
            var panel = _kargoListPanel;
            if (panel == null) return;
            // The panel is cleared first, so repeated calls rebuild the list instead of appending
            // duplicate cards.
            panel.Children.Clear();

            var lightFg = Hex("#E2E8F0");
            var mutedFg = Hex("#8892A4");

            try
            {
                string conn = GetConnectionString();
                // Without a connection string, a notice replaces the list and no queries run.
                if (string.IsNullOrEmpty(conn))
                {
                    panel.Children.Add(new TextBlock { Text = "Veritabanı bağlantısı bulunamadı.", Foreground = mutedFg, FontSize = 12 });
                    return;
                }
                var svc = new CargoService(conn);
                bool herhangi = false;

                // One settings query per carrier, run one after another in array order, so the
                // cards appear in the same order as the combo.
                foreach (var firma in KARGO_FIRMALARI)
                {
                    var inc = await svc.GetCargoIntegrationSettingsAsync(firma.slug);
                    // An empty result means nothing is saved for that carrier, so it gets no card.
                    // herhangi records whether at least one card was added.
                    if (inc.Count == 0) continue;
                    herhangi = true;
                    bool aktif = inc.TryGetValue("aktif", out var a) && a == "1";
                    bool test = inc.TryGetValue("isTest", out var t) && t == "1";
                    string kul = inc.TryGetValue("user", out var u) ? u : "";
                    // Only whether a non-empty password exists is used; its value is never shown.
                    bool sifre = inc.TryGetValue("pass", out var pw) && !string.IsNullOrEmpty(pw);

                    var card = new Border
                    {
                        Background = Hex("#151823"),
                        BorderBrush = Hex("#2A2D3E"),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(6),
                        Padding = new Thickness(10, 8, 10, 8),
                        Margin = new Thickness(0, 0, 0, 6)
                    };
                    var sp = new StackPanel();
                    sp.Children.Add(new TextBlock
                    {
                        Text = $"{firma.label}  {(aktif ? "✅ Aktif" : "⛔ Pasif")}{(test ? "   (TEST ortamı)" : "")}",
                        Foreground = lightFg,
                        FontSize = 12,
                        FontWeight = FontWeights.SemiBold
                    });
                    sp.Children.Add(new TextBlock
                    {
                        Text = $"Kullanıcı: {(kul == "" ? "—" : kul)}   |   Şifre: {(sifre ? "kayıtlı" : "GİRİLMEMİŞ")}",
                        Foreground = mutedFg,
                        FontSize = 11,
                        Margin = new Thickness(0, 2, 0, 0)
                    });
                    card.Child = sp;
                    panel.Children.Add(card);
                }

                // Shown only when every carrier was skipped.
                if (!herhangi)
                    panel.Children.Add(new TextBlock { Text = "Henüz kargo entegrasyonu tanımlanmamış. Yukarıdan firma seçip bilgileri girin.", Foreground = mutedFg, FontSize = 12, TextWrapping = TextWrapping.Wrap });
            }
            catch (Exception ex)
            {
                // If a query fails partway through, the cards already added stay and this message
                // is appended after them.
                panel.Children.Add(new TextBlock { Text = "Kargo ayarları okunamadı: " + ex.Message, Foreground = mutedFg, FontSize = 12, TextWrapping = TextWrapping.Wrap });
            }
        }
    }
}
