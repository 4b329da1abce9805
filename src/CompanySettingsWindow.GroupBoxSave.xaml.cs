using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Data.SqlClient;
using System.Collections.Generic;
using System.Text.Json;

namespace alvatix
{
    public partial class CompanySettingsWindow : Window
    {
        /// <summary>
        /// The card does no transfer itself: the button validates the selected company database and
        /// hands its name to whatever subscribed to VeriEsitleRequested.
        /// </summary>
        private void AddVeriEsitleSection()
        {
            var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };

            stack.Children.Add(new TextBlock
            {
                Text = "Bulut Verilerini Eşitle",
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Foreground = Hex("#E2E8F0")
            });

            stack.Children.Add(new TextBlock
            {
                Text = "Buluttaki uygulama tablolarını seçili şirket veritabanına aktarır. Eksik uygulama tabloları otomatik oluşturulur.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = Hex("#8892A4"),
                Margin = new Thickness(0, 6, 0, 12)
            });

            var btn = new Button
            {
                Content = "🔄 VERİLERİMİ EŞİTLE",
                HorizontalAlignment = HorizontalAlignment.Left,
                Height = 38,
                Padding = new Thickness(20, 0, 20, 0),
                Style = (Style)FindResource("TbBtnPrimary")
            };
            btn.Click += (_, _) =>
            {
                // A null SelectedItem becomes "", so the whitespace check below catches both
                // "nothing selected" and a blank entry.
                string db = CmbDatabases.SelectedItem?.ToString() ?? "";
                if (string.IsNullOrWhiteSpace(db))
                {
                    MessageBox.Show("Önce eşitlenecek şirket veritabanını seçin.",
                        "Verilerimi Eşitle", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // With no subscriber attached, the null-conditional call makes the click a no-op
                // after validation.
                VeriEsitleRequested?.Invoke(db);
            };
            stack.Children.Add(btn);

            PnlCompanyContent.Children.Add(new Border
            {
                Background      = Hex("#252836"),
                BorderBrush     = Hex("#2A2D3E"),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(6),
                Padding         = new Thickness(16),
                Margin          = new Thickness(0, 0, 0, 16),
                Child           = stack
            });
        }


        /// <summary>
        /// Builds the department card. The input box and list panel are kept in fields so
        /// BtnDepartmanEkle_Click and LoadDepartmanlarAsync can reach them later.
        /// </summary>
        private void AddDepartmanTanimlamaSection()
        {
            var bg       = Hex("#1E2230");
            var border   = Hex("#2A2D3E");
            var hdrBg    = Hex("#252A3A");
            var txt      = Hex("#E2E8F0");
            var dim      = Hex("#8892A4");
            var dark     = (Style)FindResource("DarkTb");

            var outer = new Border
            {
                Background      = bg,
                BorderBrush     = border,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(8),
                Margin          = new Thickness(0, 0, 0, 14)
            };

            var stack = new StackPanel();
            stack.Children.Add(new Border
            {
                Background      = hdrBg,
                CornerRadius    = new CornerRadius(8, 8, 0, 0),
                Padding         = new Thickness(14, 10, 14, 10),
                Child = new TextBlock { Text = "Departman Tanımlama", Foreground = txt, FontSize = 14, FontWeight = FontWeights.SemiBold }
            });

            var inner = new StackPanel { Margin = new Thickness(14, 8, 14, 12) };
            inner.Children.Add(new TextBlock
            {
                Text         = "Kullanıcı ve görev atamalarında kullanılan departman listesi. Ekle / Güncelle / Sil işlemleri anında kaydedilir (üstteki genel kaydet butonundan bağımsızdır).",
                Foreground   = dim,
                FontSize     = 12,
                Margin       = new Thickness(0, 0, 0, 10),
                TextWrapping = TextWrapping.Wrap
            });

            var addRow = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Stored in a field so the add handler can read and clear the typed name.
            _txtYeniDepartman = new TextBox { Height = 32, Style = dark };
            _txtYeniDepartman.KeyDown += (s, ev) =>
            {
                // Enter reuses the click handler but passes null! as event args, so that handler
                // must not touch its second argument.
                if (ev.Key == System.Windows.Input.Key.Return) BtnDepartmanEkle_Click(s, null!);
            };
            addRow.Children.Add(_txtYeniDepartman);

            var btnEkle = new Button
            {
                Content  = "➕ Ekle",
                Height   = 32,
                Margin   = new Thickness(8, 0, 0, 0),
                Padding  = new Thickness(14, 0, 14, 0),
                Style    = (Style)FindResource("TbBtnPrimary")
            };
            btnEkle.Click += BtnDepartmanEkle_Click;
            // Column 1 is Auto width, so the button keeps its natural size while the text box
            // fills the star column.
            Grid.SetColumn(btnEkle, 1);
            addRow.Children.Add(btnEkle);
            inner.Children.Add(addRow);

            _departmanListPanel = new StackPanel();
            inner.Children.Add(_departmanListPanel);

            stack.Children.Add(inner);
            outer.Child = stack;
            PnlCompanyContent.Children.Add(outer);
            // Runs last because it fills _departmanListPanel, which must already be assigned; it
            // is not awaited, so the card appears before the list is populated.
            LoadDepartmanlarAsync();
        }

        /// <summary>
        /// Idempotent: creates the department table only when no table with that name exists, so it
        /// can run before every department query. The name check ignores schema, and names are
        /// capped at 200 characters. The caller supplies and owns the open connection.
        /// </summary>
        private static async System.Threading.Tasks.Task EnsureDepartmanTableAsync(SqlConnection conn)
        {
            string sql = @"
                IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'CALDEVAN_departmanlar')
                BEGIN
                    CREATE TABLE CALDEVAN_departmanlar (
                        id            INT IDENTITY(1,1) PRIMARY KEY,
                        departman_adi NVARCHAR(200)      NOT NULL
                    )
                END";
            using var cmd = new SqlCommand(sql, conn);
            await cmd.ExecuteNonQueryAsync();
        }

        // --- Mikro API bağlantı testi ---

        private FrameworkElement BuildMikroApiTestPaneli()
        {
            // Horizontal layout: the test button on the left, the result text to its right.
            var panel = new StackPanel { Orientation = Orientation.Horizontal };

            _mikroApiTestBtn = new Button
            {
                Content = "🔌 Bağlantıyı Test Et",
                Height  = 34,
                Padding = new Thickness(14, 0, 14, 0),
                Style   = (Style)FindResource("TbBtnPrimary")
            };
            // Both controls go into fields so MikroApiTest_Click can disable the button and
            // TestSonucGoster can write the outcome.
            _mikroApiTestBtn.Click += MikroApiTest_Click;
            panel.Children.Add(_mikroApiTestBtn);

            _mikroApiTestSonuc = new TextBlock
            {
                Text              = "",
                VerticalAlignment = VerticalAlignment.Center,
                Margin            = new Thickness(12, 0, 0, 0),
                FontSize          = 12,
                TextWrapping      = TextWrapping.Wrap,
                Foreground        = Hex("#94A3B8")
            };
            panel.Children.Add(_mikroApiTestSonuc);

            return panel;
        }

        /// <summary>
        /// The test runs in two stages: a reachability ping, then an authenticated query, because
        /// the ping alone succeeds even with a wrong key. Results go through TestSonucGoster, and
        /// Mikro-specific failures get friendlier messages than other errors.
        /// </summary>
        private async void MikroApiTest_Click(object sender, RoutedEventArgs e)
        {
            // Guards against a click before BuildMikroApiTestPaneli has created the button.
            if (_mikroApiTestBtn == null) return;

            // Kullanıcı henüz kaydetmemiş olsa bile (tipik kurulum akışı: doldur → test et → kaydet)
            // mevcut alanlardaki değerlerden ayar kurulsun.
            var ayar = MikroApiAyariniTopla(out var eksik);
            // A null result means a required field is empty; eksik names the first missing one.
            if (ayar == null)
            {
                TestSonucGoster(eksik ?? "Mikro API bilgileri eksik.", false);
                return;
            }

            // Disabling prevents overlapping tests while awaits are pending. The finally block
            // re-enables the button on every path, including the early return after a failed ping.
            _mikroApiTestBtn.IsEnabled = false;
            // A null status paints the neutral grey used for "in progress".
            TestSonucGoster($"{ayar.TabanAdres} adresine bağlanılıyor...", null);

            try
            {
                var istemci = new alvatix.Mikro.MikroApiClient(ayar);
                if (!await istemci.AyaktaMiAsync())
                {
                    TestSonucGoster(
                        $"Mikro Desktop API'ye ulaşılamadı ({ayar.TabanAdres}). services.msc → 'Mikro Desktop API' servisi çalışıyor mu, port doğru mu?",
                        false);
                    return;
                }

                // Gerçek bir kimlik doğrulamalı istek — yalnız ping yetmez: ApiKey yanlış olsa bile
                // servis ping'e cevap verirdi.
                var gateway = new alvatix.Mikro.ApiGateway(istemci);
                var deneme = await gateway.SorgulaAsync("SELECT 1 AS deneme");
                // Any returned row counts as success. An empty result means the service answered
                // but the query gave nothing, which is reported as a key or firm-code problem.
                bool gercekYanit = deneme.Rows.Count > 0;

                TestSonucGoster(
                    gercekYanit
                        ? $"✔ Bağlantı ve kimlik doğrulaması başarılı — {ayar.TabanAdres} / {ayar.FirmaKodu}"
                        : "Servis yanıt verdi ancak sorgu boş döndü — ApiKey ve firma kodunu kontrol edin.",
                    gercekYanit);
            }
            catch (alvatix.Mikro.MikroApiException ex)
            {
                // GecersizApiKey is checked before LisansSorunu, so an exception carrying both
                // flags shows the API-key message.
                string mesaj = ex.GecersizApiKey
                    ? "ApiKey geçersiz. Mikro'dan aldığınız anahtarı kontrol edin."
                    : ex.LisansSorunu
                        ? "Mikro lisans/MAG hizmeti aktif değil: " + ex.Message
                        : "Mikro API hatası: " + ex.Message;
                TestSonucGoster(mesaj, false);
                Serilog.Log.Warning(ex, "Şirket ayarları Mikro API testi başarısız");
            }
            catch (Exception ex)
            {
                // Unexpected errors are logged at Error level, while Mikro API errors above are
                // only Warning.
                TestSonucGoster("Beklenmeyen hata: " + ex.Message, false);
                Serilog.Log.Error(ex, "Şirket ayarları Mikro API testi beklenmeyen hata");
            }
            finally
            {
                _mikroApiTestBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Tri-state colouring: true is green, false is red and null is grey. It does nothing if
        /// the test panel was never built.
        /// </summary>
        private void TestSonucGoster(string mesaj, bool? basarili)
        {
            if (_mikroApiTestSonuc == null) return;
            _mikroApiTestSonuc.Text       = mesaj;
            _mikroApiTestSonuc.Foreground = basarili == true ? Hex("#4ADE80")
                                          : basarili == false ? Hex("#F87171")
                                          : Hex("#94A3B8");
        }

        /// <summary>
        /// Kullanıcının o an ekranda girdiği API bilgilerinden gerçek bir MikroApiOptions üretir.
        /// Zorunlu alanlardan biri boşsa eksik alan mesajını verip null döner.
        /// </summary>
        private alvatix.Mikro.MikroApiOptions? MikroApiAyariniTopla(out string? eksik)
        {
            // Stays null on the success path, so callers only read it when the result is null.
            eksik = null;
            // Reads the in-memory settings that CompanySetting_Changed updates on every edit,
            // which is why values typed but not yet saved are used.
            var bolum   = MikroApiBolumu();
            string api  = BolumMetin(bolum, "apiKey");
            string firma = BolumMetin(bolum, "firmaKodu");
            string user  = BolumMetin(bolum, "kullaniciKodu");
            string pw    = BolumMetin(bolum, "sifre");
            string yil   = BolumMetin(bolum, "calismaYili");

            // Fields are checked in this order and only the first missing one is reported;
            // calismaYili is optional and is not checked here.
            if (string.IsNullOrWhiteSpace(api))  { eksik = "API Key boş — Mikro'dan aldığınız anahtarı girin."; return null; }
            if (string.IsNullOrWhiteSpace(firma)){ eksik = "Mikro Firma Kodu boş."; return null; }
            if (string.IsNullOrWhiteSpace(user)) { eksik = "Mikro Kullanıcı Kodu boş."; return null; }
            if (string.IsNullOrWhiteSpace(pw))   { eksik = "Mikro Şifre boş."; return null; }

            // Host/Port/Https bu paneldeki form alanlarında yer almıyor — kayıtlı önceki değerler
            // varsa onlar, yoksa localhost:8094 kullanılır.
            var adres = alvatix.Mikro.MikroBaglantiAyari.ApiAdresi();
            // Parsed with invariant culture; a positive integer is used as is, while empty,
            // non-numeric, zero or negative text falls back to DateTime.Now.Year.
            int calismaYili = int.TryParse(yil, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var y) && y > 0
                ? y
                : DateTime.Now.Year;

            // Host, port and scheme come from the stored address; credentials and firm data come
            // from the form.
            return new alvatix.Mikro.MikroApiOptions
            {
                Host          = adres.Host,
                Port          = adres.Port,
                Https         = adres.Https,
                ApiKey        = api,
                KullaniciKodu = user,
                Sifre         = pw,
                FirmaKodu     = firma,
                CalismaYili   = calismaYili
            };
        }

        // --- YARDIMCI METOTLAR ---

        /// <summary>
        /// _companySettingsDict["MikroApi"] her durumda Dictionary&lt;string, object&gt; değil —
        /// ham JsonElement olarak da gelebilir; ikisini de normalize ediyoruz.
        /// </summary>
        private Dictionary<string, object> MikroApiBolumu()
        {
            // Requires _companySettingsDict to be loaded. A missing or null "MikroApi" entry
            // yields an empty dictionary, so every BolumMetin lookup then returns "".
            if (!_companySettingsDict!.TryGetValue("MikroApi", out var raw) || raw == null)
                return new Dictionary<string, object>();

            // This returns the live dictionary, whereas the JsonElement branch below returns a
            // fresh copy that is not stored back.
            if (raw is Dictionary<string, object> d) return d;

            if (raw is JsonElement je && je.ValueKind == JsonValueKind.Object)
            {
                // System.Text.Json deserializes object values as JsonElement, so the entries of
                // this copy are JsonElements; BolumMetin handles that case.
                return JsonSerializer.Deserialize<Dictionary<string, object>>(je.GetRawText())
                       ?? new Dictionary<string, object>();
            }

            // Any other value kind, such as an array or a plain string, is treated as an empty
            // section.
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Turns a section value into text whether it is a plain CLR value or a JsonElement; a
        /// missing key, a null section or a null value all give "".
        /// </summary>
        private static string BolumMetin(Dictionary<string, object> bolum, string anahtar)
        {
            if (bolum == null || !bolum.TryGetValue(anahtar, out var val) || val == null) return "";
            if (val is JsonElement je)
            {
                // String elements are unwrapped without quotes, and numbers keep their raw text,
                // e.g. 8094 becomes "8094"; JSON null gives "".
                return je.ValueKind switch
                {
                    JsonValueKind.String => je.GetString() ?? "",
                    JsonValueKind.Number => je.ToString(),
                    JsonValueKind.Undefined or JsonValueKind.Null => "",
                    _ => je.ToString()
                };
            }
            // Covers values written by CompanySetting_Changed, e.g. a boxed bool from a toggle
            // becomes "True" or "False".
            return val.ToString() ?? "";
        }

        /// <summary>
        /// Parses a colour string such as "#1E2230" and creates a new brush on each call.
        /// </summary>
        private static Brush Hex(string hex) =>
            (Brush)new BrushConverter().ConvertFromString(hex)!;

        /// <summary>
        /// Draws one card per settings section: a header, then one row per SettingItem with a
        /// control chosen by its Type. Each control starts at the stored value and is tagged
        /// "jsonKey:itemKey" for CompanySetting_Changed. An optional extra element goes at the
        /// bottom.
        /// </summary>
        private void AddCompanyGroupBox(string header, string jsonKey, SettingItem[] items, FrameworkElement? altAksiyon = null)
        {
            var cardBg     = Hex("#1E2230");
            var cardBorder = Hex("#2A2D3E");
            var hdrBg      = Hex("#252A3A");
            var txt        = Hex("#E2E8F0");
            var darkTbStyle     = (Style)FindResource("DarkTb");
            var darkComboStyle  = (Style)FindResource("DarkCombo");

            var card = new Border
            {
                Background      = cardBg,
                BorderBrush     = cardBorder,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(8),
                Margin          = new Thickness(0, 0, 0, 14)
            };

            var stackPanel = new StackPanel();

            // Bölüm başlığı: accent çubuğu + bold isim
            var hdrGrid = new Grid();
            hdrGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            hdrGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var accent = new Border
            {
                Width = 3, CornerRadius = new CornerRadius(2),
                Background = (Brush)FindResource("PrimaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Height = 15, Margin = new Thickness(0, 0, 10, 0)
            };
            hdrGrid.Children.Add(accent);

            var hdrText = new TextBlock
            {
                Text = header, Foreground = txt, FontSize = 14, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(hdrText, 1);
            hdrGrid.Children.Add(hdrText);

            var hdrBorder = new Border
            {
                Background      = hdrBg,
                CornerRadius    = new CornerRadius(8, 8, 0, 0),
                Padding         = new Thickness(14, 11, 14, 11),
                Child = hdrGrid
            };
            stackPanel.Children.Add(hdrBorder);

            var innerPanel = new StackPanel { Margin = new Thickness(8, 6, 8, 8) };

            var toggleStyle = (Style)FindResource("ToggleSwitch");
            var rowStyle = (Style)FindResource("SettingRow");

            // Bu bölümün mevcut kayıtlı değerlerini oku
            // Saved values may be either an edited Dictionary or the raw JsonElement loaded from
            // JSON; both are read here so controls start with the stored value.
            Dictionary<string, object>? currentSection = AyarBolumu(jsonKey, olustur: false);

            foreach (var item in items)
            {
                var innerGrid = new Grid();
                innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var lbl = new TextBlock
                {
                    Text = item.Label, VerticalAlignment = VerticalAlignment.Center,
                    Foreground = txt, FontSize = 13, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 24, 0)
                };
                innerGrid.Children.Add(lbl);

                // A missing key gives null: the toggle starts off, the combo has no selection and
                // the text box is empty.
                object? currentVal = currentSection != null && currentSection.ContainsKey(item.Key)
                    ? currentSection[item.Key] : null;

                FrameworkElement inputControl;
                if (item.Type == "bool")
                {
                    // Compares lower-cased text, so a boxed true ("True") and a stored "true"
                    // string both switch the toggle on. The Tag must keep the "section:key" form,
                    // and neither part may contain ':' because the change handler splits on it.
                    var tgl = new ToggleButton
                    {
                        IsChecked = (currentVal?.ToString()?.ToLower() == "true"),
                        Style = toggleStyle,
                        Tag = $"{jsonKey}:{item.Key}"
                    };
                    // Uses Click rather than Checked, so only user clicks are written back, not
                    // the initial IsChecked assignment.
                    tgl.Click += CompanySetting_Changed;
                    inputControl = tgl;
                }
                else if (item.Type != "string" && item.Type != "int")
                {
                    // Any type other than "bool", "string" or "int" becomes a combo of
                    // item.Options. The stored text must equal an option exactly to be
                    // preselected. SelectionChanged is attached after SelectedItem is set, so the
                    // initial selection is not written back.
                    var cb = new ComboBox { Height = 34, Width = 260, Style = darkComboStyle };
                    foreach (var opt in item.Options) cb.Items.Add(opt);
                    cb.SelectedItem = currentVal?.ToString();
                    cb.Tag = $"{jsonKey}:{item.Key}";
                    cb.SelectionChanged += CompanySetting_Changed;
                    inputControl = cb;
                }
                else
                {
                    // "int" items also get a plain text box, so their value is saved as the typed
                    // string, not a number. Text is set before TextChanged is attached, for the
                    // same reason as the combo.
                    var tb = new TextBox { Text = currentVal?.ToString() ?? "", Height = 34, Width = 260, Style = darkTbStyle, Tag = $"{jsonKey}:{item.Key}" };
                    tb.TextChanged += CompanySetting_Changed;
                    inputControl = tb;
                }

                inputControl.VerticalAlignment = VerticalAlignment.Center;
                inputControl.HorizontalAlignment = HorizontalAlignment.Right;
                Grid.SetColumn(inputControl, 1);
                innerGrid.Children.Add(inputControl);

                // Satır kartı
                var row = new Border();
                // Row appearance comes entirely from the SettingRow style resource.
                row.Style = rowStyle;
                row.Child = innerGrid;
                innerPanel.Children.Add(row);
            }

            // Bölümün sonuna isteğe bağlı ek aksiyon (ör. Mikro API testi)
            if (altAksiyon != null)
            {
                // Overwrites any margin the caller set on the extra element.
                altAksiyon.Margin = new Thickness(6, 4, 6, 6);
                innerPanel.Children.Add(altAksiyon);
            }

            stackPanel.Children.Add(innerPanel);

            card.Child = stackPanel;
            PnlCompanyContent.Children.Add(card);
        }

        /// <summary>
        /// Runs on every toggle click, selection change and keystroke. It writes the control's
        /// current value into its section, creating missing sections so the edit is kept in
        /// _companySettingsDict.
        /// </summary>
        private void CompanySetting_Changed(object sender, EventArgs e)
        {
            if (sender is not Control c || c.Tag == null) return;

            // Example: Tag "Siparis:onay" gives section "Siparis" and item "onay". The section
            // part may be a dotted path that AyarBolumu walks.
            string[] parts = c.Tag.ToString()!.Split(':');
            string sectionKey = parts[0];
            string itemKey = parts[1];

            // Bölüm Dictionary ya da ham JsonElement olarak gelmiş olabilir — ikisini de ele alıyoruz.
            Dictionary<string, object> section = AyarBolumu(sectionKey, olustur: true)!;

            // Toggles store a boxed bool, text boxes a string, and combos the selected text or
            // null.
            if (sender is ToggleButton tgl) section[itemKey] = tgl.IsChecked!;
            else if (sender is TextBox tb) section[itemKey] = tb.Text;
            else if (sender is ComboBox cb) section[itemKey] = cb.SelectedItem?.ToString()!;
        }

        /// <summary>
        /// Returns the settings section at a dot path ("Siparis", "MailTemalari.Mutabakat"),
        /// reading a Dictionary or a raw JsonElement at each level. With olustur, missing levels
        /// are created and every level is stored back as a Dictionary; without it, null is
        /// returned for a missing level and nothing is written.
        /// </summary>
        private Dictionary<string, object>? AyarBolumu(string yol, bool olustur)
        {
            // Starts the walk at the root settings dictionary, which must already be loaded.
            Dictionary<string, object> ust = _companySettingsDict!;
            Dictionary<string, object>? bolum = null;
            // Example: "MailTemalari.Mutabakat" looks up "MailTemalari" in the root, then
            // "Mutabakat" inside that level.
            foreach (var ad in yol.Split('.'))
            {
                // A missing key leaves val null, which falls to the null case below.
                ust.TryGetValue(ad, out var val);
                // A JsonElement object becomes a fresh Dictionary whose own entries are still
                // JsonElements; the next iteration converts the next level the same way.
                bolum = val switch
                {
                    Dictionary<string, object> d => d,
                    JsonElement je when je.ValueKind == JsonValueKind.Object
                        => JsonSerializer.Deserialize<Dictionary<string, object>>(je.GetRawText()),
                    _ => null
                };
                if (bolum == null)
                {
                    // In read mode, any missing or non-object level ends the walk with null.
                    if (!olustur) return null;
                    bolum = new Dictionary<string, object>();
                }
                // In create mode, each level is stored back, replacing a JsonElement with its
                // converted dictionary. Later writes to the returned dictionary then land in the
                // saved settings; without olustur, the converted copy would be discarded.
                if (olustur) ust[ad] = bolum;
                ust = bolum;
            }
            return bolum;
        }


        /// <summary>
        /// Saves the whole settings dictionary as one JSON row, then e-document settings when their
        /// controls exist, then the approval-process section when it was opened. One success or
        /// partial-success message summarises the result.
        /// </summary>
        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An empty connection string aborts before anything is written.
                string connStr = GetConnectionString();
                if (string.IsNullOrEmpty(connStr))
                {
                    MessageBox.Show("Bağlantı dizgesi oluşturulamadı.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // 1. TEK PARÇA FIRMA YETKİLERİ
                var finalJson = new Dictionary<string, object>();
                // Top-level JsonElements are converted with FlattenJsonElement, and dictionaries
                // pass through as is; JsonSerializer writes any JsonElement nested inside them as
                // its original JSON.
                foreach (var kvp in _companySettingsDict!)
                {
                    if (kvp.Value is JsonElement je)
                        finalJson[kvp.Key] = FlattenJsonElement(je);
                    else
                        finalJson[kvp.Key] = kvp.Value;
                }

                string json = JsonSerializer.Serialize(finalJson);

                using (var conn = new SqlConnection(connStr))
                {
                    await conn.OpenAsync();
                    // The table keeps a single configuration row: the old row is truncated and the
                    // new one inserted in the same command batch.
                    string q = @"
                        TRUNCATE TABLE CALDEVAN_firma_yetkileri;
                        INSERT INTO CALDEVAN_firma_yetkileri (config_json) VALUES (@json)";
                    using (var cmd = new SqlCommand(q, conn))
                    {
                        // The JSON travels as a parameter, so its content is never spliced into
                        // the SQL text.
                        cmd.Parameters.AddWithValue("@json", json);
                        await cmd.ExecuteNonQueryAsync();
                    }

                    // EBelge ayarları: SEÇİLİ firmanın
                    if (_ebelgeControls.Count > 0)
                        await SaveEbelgeSettingsAsync(conn);
                }

                // ONAY SÜRECİ: yalnız kullanıcı bu kategoriye girdiyse kaydedilir; kategorinin
                // yüklemesi hatalıysa varsayılan değerlerle üzerine yazmamak için kaydedilmez.
                string? onaySureciUyari = null;
                if (_onaySureciSectionOpened)
                {
                    // When loading failed, saving is skipped so the defaults shown in that
                    // category do not overwrite stored data.
                    if (_onaySureciYuklemeHatali)
                    {
                        onaySureciUyari = "Onay Süreci kategorisindeki veri düzgün yüklenemediği için o bölüm KAYDEDİLMEDİ — kategoriye girip yeniden deneyin.";
                    }
                    else
                    {
                        // Uses its own connection from connStr after the first one is disposed, so
                        // the main settings are already committed if this step fails; that case
                        // shows the "Kısmi Kayıt" warning.
                        var (onayBasarili, onayHata) = await SaveOnaySureciCoreAsync(connStr);
                        if (!onayBasarili)
                            onaySureciUyari = $"Onay Süreci kategorisi KAYDEDİLMEDİ: {onayHata}";
                    }
                }

                // The warning still confirms the main save and appends the reason the approval
                // section was skipped.
                if (onaySureciUyari != null)
                    MessageBox.Show("Şirket ayarları kaydedildi.\n\n⚠\uFE0F " + onaySureciUyari, "Kısmi Kayıt", MessageBoxButton.OK, MessageBoxImage.Warning);
                else
                    MessageBox.Show("Şirket ayarları başarıyla kaydedildi.", "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Catches failures from connecting, SQL and serialization. Anything written before
                // the failing step, such as the settings row, stays in the database.
                MessageBox.Show("Kaydetme Hatası: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
