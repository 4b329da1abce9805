/*
 * Builds the e-document settings UI at runtime and appends it to PnlCompanyContent as four
 * bordered cards followed by one global save button. The cards cover the service credentials and
 * environment, the sender company identity, design and series synchronisation with manual import
 * of designs and prefixes, and an editor for per-document-type criteria queries. Controls that
 * other handlers must reach later are kept in the _ebelgeControls and _ebelgeGfControls maps or in
 * instance fields. Every load (designs, series, criteria, saved settings) is started
 * fire-and-forget only after the controls it fills exist, so the window keeps building while the
 * data arrives.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace alvatix;

/// <summary>
/// Firma/fatura ayarları ekranına "e-Belge (Mikro) Entegrasyonu" bölümünü runtime'da ekler.
/// Bu dosya yalnızca bölümün UI oluşturma kısmını içerir.
/// </summary>
public partial class CompanySettingsWindow
{
    /// <summary>
    /// Rebuilds every control from scratch, assigning new instances to the shared fields. It clears
    /// the two control maps but does not clear PnlCompanyContent, so calling it a second time
    /// appends a second copy of all the cards.
    /// </summary>
    private void AddEbelgeAyarlariSection()
    {
        // Both maps are refilled below. Clearing them first drops entries that still point at
        // controls from an earlier build, which would otherwise stay reachable by key alongside
        // the new ones.
        _ebelgeControls.Clear();
        _ebelgeGfControls.Clear();

        // These brushes and styles are shared by all four cards, so changing one here restyles the
        // whole section. FindResource throws if a key is missing, and the (Style) cast fails if
        // the resource under that key is not a Style.
        var cardBg = Hex("#1E2230");
        var borderBrush = Hex("#2A2D3E");
        var headerBg = Hex("#252A3A");
        var lightFg = Hex("#E2E8F0");
        var mutedFg = Hex("#8892A4");
        var tbStyle = (Style)FindResource("DarkTb");
        var comboStyle = (Style)FindResource("DarkCombo");

        // Every card uses the same shape: a rounded Border holding a StackPanel, with a header
        // Border first and a padded body StackPanel second. The header rounds only its top corners
        // so that it fits inside the card's radius of 8.
        var section = new Border
        {
            Background = cardBg,
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 0, 14)
        };

        // The header is added before the body, so it always renders above the body in the
        // StackPanel.
        var stack = new StackPanel();
        stack.Children.Add(new Border
        {
            Background = headerBg,
            CornerRadius = new CornerRadius(8, 8, 0, 0),
            Padding = new Thickness(14, 10, 14, 10),
            Child = new TextBlock { Text = "Mikro Entegrasyonu (e-Belge)", Foreground = lightFg, FontSize = 14, FontWeight = FontWeights.SemiBold }
        });

        // The body collects all rows of this card and is attached to the stack only after every
        // row has been added.
        var body = new StackPanel { Margin = new Thickness(14, 8, 14, 12) };

        body.Children.Add(new TextBlock
        {
            Text = "myefatura.com.tr portalinde firmanız için tanımlı Mikro şube/sanal şube kodu ve portal şifresi (web panelindeki 'Mikro Entegrasyonu' ekranıyla aynı). Gönderici VKN'si aşağıdaki 'Gönderen Firma Bilgileri > Vergi No' alanından alınır.",
            Foreground = mutedFg,
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap
        });

        // The first string passed to each row helper is the setting key for that row. Rows appear
        // in the order of these calls.
        AddEbelgeBoolRow(body, "aktif", "E-Belge (Mikro) entegrasyonu aktif mi?", lightFg, borderBrush, defaultChecked: true);
        AddEbelgeRow(body, "sube_kodu", "Şube Kodu", lightFg, tbStyle);
        AddEbelgeRow(body, "sanal_sube_kodu", "Sanal Şube Kodu", lightFg, tbStyle);
        // isPassword asks the helper to build a masked input for this row instead of a plain text
        // box.
        AddEbelgeRow(body, "sifre", "Portal Şifresi (boş bırakılırsa mevcut korunur)", lightFg, tbStyle, isPassword: true);
        // The two option strings are shown in this order, so "Tüm belgeler" is index 0 and "Sadece
        // kendi belgeleri" is index 1.
        AddEbelgeComboRow(body, "is_only_self", "İşlem yapabileceği belgeler", lightFg, comboStyle, new[] { "Tüm belgeler", "Sadece kendi belgeleri" });

        body.Children.Add(new TextBlock
        {
            Text = "Ortam: 'Test / Demo' işaretliyse Mikro demo ortamına (efaturademo.mikro.com.tr) otomatik bağlanılır; işaretli değilse canlı ortama. Test URL'i ve test kimliği arka planda ayarlanır — ek bir şey girmene gerek yok.",
            Foreground = mutedFg,
            FontSize = 12,
            Margin = new Thickness(0, 10, 0, 4),
            TextWrapping = TextWrapping.Wrap
        });
        // defaultChecked false means the live environment is selected until the settings loaded at
        // the end of this method say otherwise.
        AddEbelgeBoolRow(body, "demo_mu", "Test / Demo ortamı kullan (işaretsiz = Canlı)", lightFg, borderBrush, defaultChecked: false);

        var testRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        // The test button and its result text share one horizontal row, so the outcome appears
        // next to the button.
        var testBtn = new Button { Content = "🔌 Bağlantıyı Test Et (login + hesap durumu)", Height = 34, Padding = new Thickness(14, 0, 14, 0), Style = (Style)FindResource("TbBtnPrimary") };
        testBtn.Click += BtnEbelgeTest_Click;
        testRow.Children.Add(testBtn);
        var testResultText = new TextBlock { Text = "", Foreground = mutedFg, FontSize = 12, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        testRow.Children.Add(testResultText);
        body.Children.Add(testRow);
        // Keeping the result TextBlock in a field lets BtnEbelgeTest_Click write its outcome here
        // after the method has returned.
        _ebelgeTestResultText = testResultText;

        stack.Children.Add(body);
        section.Child = stack;
        // Cards are appended to PnlCompanyContent in construction order, which fixes their
        // on-screen order: credentials, sender company, sending and design, then criteria.
        PnlCompanyContent.Children.Add(section);

        // --- Gönderen Firma Bilgileri (e-Fatura) — e-Faturaya gönderici olarak yazılacak kimlik/adres bilgileri.
        //     "Mikro'dan Doldur" butonu boş alanları Mikro'daki firma/şube tanımından ön-doldurur.
        var gfSection = new Border
        {
            Background = cardBg,
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 0, 14)
        };

        // The sender-company card reuses the same header and body layout as the credentials card.
        var gfStack = new StackPanel();
        gfStack.Children.Add(new Border
        {
            Background = headerBg,
            CornerRadius = new CornerRadius(8, 8, 0, 0),
            Padding = new Thickness(14, 10, 14, 10),
            Child = new TextBlock { Text = "Gönderen Firma Bilgileri (e-Fatura)", Foreground = lightFg, FontSize = 14, FontWeight = FontWeights.SemiBold }
        });

        var gfBody = new StackPanel { Margin = new Thickness(14, 8, 14, 12) };

        gfBody.Children.Add(new TextBlock
        {
            Text = "E-faturada gönderici (satıcı) olarak yazılacak firma kimlik ve adres bilgileri. 'Mikro'dan Doldur' ile Mikro'daki firma/şube tanımından boş alanlar ön-doldurulur; eksik/yanlış olanları elle düzeltebilirsiniz.",
            Foreground = mutedFg,
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap
        });

        // The fetch button and _ebelgeGfStatusText sit together in one row.
        // BtnEbelgeGonderenFirmaGetir_Click reports its progress and result through that field.
        var gfFetchRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        var gfFetchBtn = new Button { Content = "🔄 Boş Alanları Mikro'dan Doldur", Height = 32, Padding = new Thickness(14, 0, 14, 0), Style = (Style)FindResource("TbBtnPrimary") };
        gfFetchBtn.Click += BtnEbelgeGonderenFirmaGetir_Click;
        gfFetchRow.Children.Add(gfFetchBtn);
        _ebelgeGfStatusText = new TextBlock { Text = "", Foreground = mutedFg, FontSize = 12, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        gfFetchRow.Children.Add(_ebelgeGfStatusText);
        gfBody.Children.Add(gfFetchRow);

        // One label and TextBox row is built for each (key, label) pair in GfFields, in sequence
        // order. The indexer assignment means a duplicate key would still show two rows, but only
        // the last TextBox would remain reachable through _ebelgeGfControls.
        foreach (var (key, label) in GfFields)
        {
            var grid = new Grid { Margin = new Thickness(0, 5, 0, 5) };
            // The label column is fixed at 230 pixels and the input takes the remaining star
            // width. The prefix rows further down use the same split so that the columns line up.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Foreground = lightFg, FontSize = 13 });
            var tb = new TextBox { Height = 32, Style = tbStyle };
            Grid.SetColumn(tb, 1);
            grid.Children.Add(tb);
            gfBody.Children.Add(grid);
            _ebelgeGfControls[key] = tb;
        }

        gfStack.Children.Add(gfBody);
        gfSection.Child = gfStack;
        PnlCompanyContent.Children.Add(gfSection);

        // --- Gönderim aktif/pasif (varsayılan kapalı) + dizayn/seri senkronizasyonu + elle dizayn içe aktarma
        //     ve belge ön eki (varsayılan seri) kaydetme.
        var fazSection = new Border
        {
            Background = cardBg,
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 0, 14)
        };
        // This third card holds the send switch, the design and series sync rows, and the per-type
        // manual import and prefix rows.
        var fazStack = new StackPanel();
        fazStack.Children.Add(new Border
        {
            Background = headerBg,
            CornerRadius = new CornerRadius(8, 8, 0, 0),
            Padding = new Thickness(14, 10, 14, 10),
            Child = new TextBlock { Text = "Gönderim, Dizayn ve Ön Ek (FAZ 4)", Foreground = lightFg, FontSize = 14, FontWeight = FontWeights.SemiBold }
        });

        var fazBody = new StackPanel { Margin = new Thickness(14, 8, 14, 12) };
        // gonderim_aktif defaults to unchecked, so a freshly built form starts with sending
        // disabled until loaded settings say otherwise.
        AddEbelgeBoolRow(fazBody, "gonderim_aktif", "⚠️ Gönderim Aktif (işaretlenirse fatura-gonder-full CANLI GİB'e gönderim yapar; işaretli değilken sadece doğrulama/test modu çalışır)", lightFg, borderBrush, defaultChecked: false);

        // Each 1-pixel-high Border with the border brush acts as a horizontal divider between the
        // groups in this card.
        fazBody.Children.Add(new Border { Background = borderBrush, Height = 1, Margin = new Thickness(0, 10, 0, 10) });
        fazBody.Children.Add(new TextBlock
        {
            Text = "Dizayn (XSLT) ve Belge Serileri — Mikro/GİB Senkronizasyonu",
            Foreground = lightFg,
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 4)
        });
        fazBody.Children.Add(new TextBlock
        {
            Text = "Aşağıdaki butonlar 5 belge türünün (e-Fatura, e-Arşiv, e-İrsaliye, e-Müstahsil, e-SMM) dizaynını/serisini TEK TIKLA doğrudan Mikro/GİB'ten çekip bu bilgisayardaki Mikro veritabanına (CALDEVAN_ebelge_dizayn / CALDEVAN_ebelge_on_ekleri) kaydeder. Gönderim yapabilmek için ÖNCE bunlar çalıştırılmalıdır.",
            Foreground = mutedFg,
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 10),
            TextWrapping = TextWrapping.Wrap
        });
        var syncRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        // These controls are stored in fields, not locals, because BtnDizaynSenkron_Click and
        // DizaynLoadAsync update them from outside this method.
        btnDizaynSenkron = new Button { Content = "🔄 Dizaynları Senkron Et", Height = 34, Padding = new Thickness(14, 0, 14, 0), Style = (Style)FindResource("TbBtnPrimary") };
        // Only the Listele button stays local, because nothing outside this method needs to reach
        // it once its handler is attached.
        var btnDizaynListele = new Button { Content = "📋 Listele", Height = 34, Padding = new Thickness(14, 0, 14, 0), Margin = new Thickness(8, 0, 0, 0) };
        txtDizaynSenkronSonuc = new TextBlock { Text = "", Foreground = mutedFg, FontSize = 12, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        syncRow.Children.Add(btnDizaynSenkron);
        syncRow.Children.Add(btnDizaynListele);
        syncRow.Children.Add(txtDizaynSenkronSonuc);
        fazBody.Children.Add(syncRow);
        // dizaynListPanel is created empty; DizaynLoadAsync fills it with the design list.
        dizaynListPanel = new StackPanel { Margin = new Thickness(0, 6, 0, 10) };
        fazBody.Children.Add(dizaynListPanel);
        // The handlers are attached only after both the button and the list panel exist, so a
        // click can never see a null field.
        btnDizaynSenkron.Click += BtnDizaynSenkron_Click;
        // Each Listele click awaits a fresh DizaynLoadAsync, repopulating the list on demand.
        btnDizaynListele.Click += async (_, _) => await DizaynLoadAsync();
        // The initial design load starts immediately without being awaited, and the discard leaves
        // the returned task unobserved here. It must come after dizaynListPanel is assigned
        // because that panel is its target.
        _ = DizaynLoadAsync();

        fazBody.Children.Add(new Border { Background = borderBrush, Height = 1, Margin = new Thickness(0, 10, 0, 10) });
        var seriSyncRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        // The series row mirrors the design row: a sync button, a Listele button and a result
        // text, with btnSeriSenkron and txtSeriSenkronSonuc kept in fields.
        btnSeriSenkron = new Button { Content = "🔄 Serileri Senkron Et", Height = 34, Padding = new Thickness(14, 0, 14, 0), Style = (Style)FindResource("TbBtnPrimary") };
        var btnSeriListele = new Button { Content = "📋 Listele", Height = 34, Padding = new Thickness(14, 0, 14, 0), Margin = new Thickness(8, 0, 0, 0) };
        txtSeriSenkronSonuc = new TextBlock { Text = "", Foreground = mutedFg, FontSize = 12, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        seriSyncRow.Children.Add(btnSeriSenkron);
        seriSyncRow.Children.Add(btnSeriListele);
        seriSyncRow.Children.Add(txtSeriSenkronSonuc);
        fazBody.Children.Add(seriSyncRow);
        // seriListPanel plays the same role for series that dizaynListPanel plays for designs.
        seriListPanel = new StackPanel { Margin = new Thickness(0, 6, 0, 10) };
        fazBody.Children.Add(seriListPanel);
        btnSeriSenkron.Click += OnSeriSenkronClick;
        btnSeriListele.Click += async (_, _) => await SeriLoadAsync();
        // The initial series load starts without awaiting, just like the design load above.
        _ = SeriLoadAsync();

        // --- Elle Yükleme (alternatif) — SOAP'tan çekilemeyen özel bir dizayn/seri varsa türleri ayrı ayrı yüklenir ---
        fazBody.Children.Add(new Border { Background = borderBrush, Height = 1, Margin = new Thickness(0, 14, 0, 10) });
        fazBody.Children.Add(new TextBlock
        {
            Text = "Elle Yükleme (Alternatif) — belge türü türü ayrı ayrı",
            Foreground = lightFg,
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 4)
        });
        fazBody.Children.Add(new TextBlock
        {
            Text = "Senkron Et butonları yeterli olmalıdır; SOAP'tan çekilemeyen özel bir dizayn/seri varsa aşağıdan elle de yüklenebilir.",
            Foreground = mutedFg,
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 10),
            TextWrapping = TextWrapping.Wrap
        });
        fazBody.Children.Add(new TextBlock { Text = "Fatura Dizaynı (XSLT) — genel/varsayılan (elle yükleme)", Foreground = lightFg, FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
        fazBody.Children.Add(new TextBlock
        {
            Text = "Gönderim için zorunlu ön şart: portal fatura dizaynı (.xslt/.xml) içe aktarılmalı. Var olan genel dizaynların yerine varsayılan olarak eklenir.",
            Foreground = mutedFg,
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap
        });

        // This row holds the general e-Fatura design import; OnLoadDizayn writes its outcome to
        // txtDizaynSonuc.
        var dizaynRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        var btnDizaynImport = new Button { Content = "📄 Dizayn İçe Aktar (.xslt/.xml)", Height = 34, Padding = new Thickness(14, 0, 14, 0), Style = (Style)FindResource("TbBtnPrimary") };
        txtDizaynSonuc = new TextBlock { Text = "", Foreground = mutedFg, FontSize = 12, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        // Each document type has its own import and prefix-save handler (e-Fatura, e-Arşiv,
        // e-İrsaliye), each writing to its own result TextBlock.
        btnDizaynImport.Click += OnLoadDizayn;
        dizaynRow.Children.Add(btnDizaynImport);
        dizaynRow.Children.Add(txtDizaynSonuc);
        fazBody.Children.Add(dizaynRow);

        fazBody.Children.Add(new Border { Background = borderBrush, Height = 1, Margin = new Thickness(0, 14, 0, 10) });
        fazBody.Children.Add(new TextBlock { Text = "Belge Ön Eki (varsayılan seri) — E_FATURA (elle yükleme)", Foreground = lightFg, FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
        fazBody.Children.Add(new TextBlock
        {
            Text = "Gönderim için zorunlu ön şart: GİB belge no üretiminde kullanılacak 3 haneli seri ön eki (örn NFG). Kaydedilirse bu eBelgeTipi (e-Fatura) için varsayılan yapılır.",
            Foreground = mutedFg,
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap
        });

        // The prefix row uses the same fixed-230 and star column split as the sender-company rows.
        var onEkGrid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        onEkGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
        onEkGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        onEkGrid.Children.Add(new TextBlock { Text = "Ön Ek (örn NFG)", VerticalAlignment = VerticalAlignment.Center, Foreground = lightFg, FontSize = 13 });
        // MaxLength stops typing at ten characters; the TextBox itself applies no other format
        // rule to the prefix.
        txtOnEk = new TextBox { Height = 32, Style = tbStyle, MaxLength = 10 };
        Grid.SetColumn(txtOnEk, 1);
        onEkGrid.Children.Add(txtOnEk);
        fazBody.Children.Add(onEkGrid);

        var onEkRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        var btnOnEkSave = new Button { Content = "🏷️ Ön Eki Kaydet (varsayılan yap)", Height = 34, Padding = new Thickness(14, 0, 14, 0), Style = (Style)FindResource("TbBtnPrimary") };
        txtOnEkSonuc = new TextBlock { Text = "", Foreground = mutedFg, FontSize = 12, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        // OnSaveOnEk reads txtOnEk and reports its result in txtOnEkSonuc, both of which are
        // fields assigned here.
        btnOnEkSave.Click += OnSaveOnEk;
        onEkRow.Children.Add(btnOnEkSave);
        onEkRow.Children.Add(txtOnEkSonuc);
        fazBody.Children.Add(onEkRow);

        fazBody.Children.Add(new Border { Background = borderBrush, Height = 1, Margin = new Thickness(0, 14, 0, 10) });
        fazBody.Children.Add(new TextBlock { Text = "e-Arşiv Dizaynı (XSLT) — genel/varsayılan (elle yükleme)", Foreground = lightFg, FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
        fazBody.Children.Add(new TextBlock
        {
            Text = "e-Arşiv gönderimi için AYRI zorunlu ön şart (e-Fatura dizaynından bağımsız): e-arşiv portal dizaynı (.xslt/.xml) içe aktarılmalı.",
            Foreground = mutedFg,
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap
        });

        // The e-Arşiv rows repeat the e-Fatura design and prefix pattern with their own fields, so
        // each type's results appear next to its own buttons.
        var arsivDizaynRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        var btnArsivDizaynImport = new Button { Content = "📄 e-Arşiv Dizaynı İçe Aktar (.xslt/.xml)", Height = 34, Padding = new Thickness(14, 0, 14, 0), Style = (Style)FindResource("TbBtnPrimary") };
        txtDizaynSonucArsiv = new TextBlock { Text = "", Foreground = mutedFg, FontSize = 12, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        // OnLoadDizaynArsiv is the e-Arşiv design import handler, with txtDizaynSonucArsiv as its
        // result text.
        btnArsivDizaynImport.Click += OnLoadDizaynArsiv;
        arsivDizaynRow.Children.Add(btnArsivDizaynImport);
        arsivDizaynRow.Children.Add(txtDizaynSonucArsiv);
        fazBody.Children.Add(arsivDizaynRow);

        fazBody.Children.Add(new TextBlock { Text = "e-Arşiv Belge Ön Eki (varsayılan seri, elle yükleme)", Foreground = lightFg, FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 6) });

        var onEkGridArsiv = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        onEkGridArsiv.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
        onEkGridArsiv.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        onEkGridArsiv.Children.Add(new TextBlock { Text = "Ön Ek (örn NAR)", VerticalAlignment = VerticalAlignment.Center, Foreground = lightFg, FontSize = 13 });
        // As with the e-Fatura prefix, the e-Arşiv prefix box is capped at ten characters.
        txtOnEkArsiv = new TextBox { Height = 32, Style = tbStyle, MaxLength = 10 };
        Grid.SetColumn(txtOnEkArsiv, 1);
        onEkGridArsiv.Children.Add(txtOnEkArsiv);
        fazBody.Children.Add(onEkGridArsiv);

        var onEkRowArsiv = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        var btnOnEkArsivSave = new Button { Content = "🏷️ e-Arşiv Ön Eki Kaydet (varsayılan yap)", Height = 34, Padding = new Thickness(14, 0, 14, 0), Style = (Style)FindResource("TbBtnPrimary") };
        txtOnEkSonucArsiv = new TextBlock { Text = "", Foreground = mutedFg, FontSize = 12, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        // OnSaveOnEkArsiv saves the e-Arşiv prefix and writes its outcome to txtOnEkSonucArsiv.
        btnOnEkArsivSave.Click += OnSaveOnEkArsiv;
        onEkRowArsiv.Children.Add(btnOnEkArsivSave);
        onEkRowArsiv.Children.Add(txtOnEkSonucArsiv);
        fazBody.Children.Add(onEkRowArsiv);

        fazBody.Children.Add(new Border { Background = borderBrush, Height = 1, Margin = new Thickness(0, 14, 0, 10) });
        fazBody.Children.Add(new TextBlock { Text = "e-İrsaliye Dizaynı (XSLT) — genel/varsayılan (elle yükleme)", Foreground = lightFg, FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
        fazBody.Children.Add(new TextBlock
        {
            Text = "e-İrsaliye gönderimi için AYRI zorunlu ön şart: e-irsaliye portal dizaynı (.xslt/.xml) içe aktarılmalı.",
            Foreground = mutedFg,
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap
        });

        // The e-İrsaliye rows follow the same pattern with a third set of fields and handlers.
        var irsaliyeDizaynRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        var btnIrsaliyeDizaynImport = new Button { Content = "📄 e-İrsaliye Dizaynı İçe Aktar (.xslt/.xml)", Height = 34, Padding = new Thickness(14, 0, 14, 0), Style = (Style)FindResource("TbBtnPrimary") };
        txtDizaynSonucIrsaliye = new TextBlock { Text = "", Foreground = mutedFg, FontSize = 12, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        // TxtDizaynYukleIrsaliye_Click handles the e-İrsaliye design import and reports through
        // txtDizaynSonucIrsaliye.
        btnIrsaliyeDizaynImport.Click += TxtDizaynYukleIrsaliye_Click;
        irsaliyeDizaynRow.Children.Add(btnIrsaliyeDizaynImport);
        irsaliyeDizaynRow.Children.Add(txtDizaynSonucIrsaliye);
        fazBody.Children.Add(irsaliyeDizaynRow);

        fazBody.Children.Add(new TextBlock { Text = "e-İrsaliye Belge Ön Eki (varsayılan seri, elle yükleme)", Foreground = lightFg, FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 6) });

        var onEkGridIrsaliye = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        onEkGridIrsaliye.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
        onEkGridIrsaliye.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        onEkGridIrsaliye.Children.Add(new TextBlock { Text = "Ön Ek (örn NIR)", VerticalAlignment = VerticalAlignment.Center, Foreground = lightFg, FontSize = 13 });
        // The e-İrsaliye prefix box uses the same ten-character cap.
        txtOnEkIrsaliye = new TextBox { Height = 32, Style = tbStyle, MaxLength = 10 };
        Grid.SetColumn(txtOnEkIrsaliye, 1);
        onEkGridIrsaliye.Children.Add(txtOnEkIrsaliye);
        fazBody.Children.Add(onEkGridIrsaliye);

        var onEkRowIrsaliye = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        var btnOnEkIrsaliyeSave = new Button { Content = "🏷️ e-İrsaliye Ön Eki Kaydet (varsayılan yap)", Height = 34, Padding = new Thickness(14, 0, 14, 0), Style = (Style)FindResource("TbBtnPrimary") };
        txtOnEkSonucIrsaliye = new TextBlock { Text = "", Foreground = mutedFg, FontSize = 12, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        // BtnOnEkKaydetIrsaliye_Click saves the e-İrsaliye prefix and writes to
        // txtOnEkSonucIrsaliye.
        btnOnEkIrsaliyeSave.Click += BtnOnEkKaydetIrsaliye_Click;
        onEkRowIrsaliye.Children.Add(btnOnEkIrsaliyeSave);
        onEkRowIrsaliye.Children.Add(txtOnEkSonucIrsaliye);
        fazBody.Children.Add(onEkRowIrsaliye);

        fazStack.Children.Add(fazBody);
        fazSection.Child = fazStack;
        PnlCompanyContent.Children.Add(fazSection);

        // --- e-İşlem Kriterleri — Mikro'daki 'e-İşlem Kriter Düzenleme' ekranının karşılığı:
        //     UBL yolu + Not (%%SQL...%% sorgusu) listesi. ---
        var kriterSection = new Border
        {
            Background = cardBg,
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 0, 14)
        };

        // The criteria card has a type selector on top, then a list on the left and an editor on
        // the right.
        var kriterStack = new StackPanel();
        kriterStack.Children.Add(new Border
        {
            Background = headerBg,
            CornerRadius = new CornerRadius(8, 8, 0, 0),
            Padding = new Thickness(14, 10, 14, 10),
            Child = new TextBlock { Text = "e-İşlem Kriterleri (Mikro 'e-İşlem Kriter Düzenleme')", Foreground = lightFg, FontSize = 14, FontWeight = FontWeights.SemiBold }
        });

        var kriterBody = new StackPanel { Margin = new Thickness(14, 8, 14, 12) };
        kriterBody.Children.Add(new TextBlock
        {
            Text = "Mikro'daki 'e-İşlem Kriter Düzenleme' ekranının karşılığı: seçilen belge türü için UBL yolu (örn Invoice/Note) + %%SQL.SELECT ...%% sorgusu tanımlanır. Aktif Invoice/Note (e-Fatura) ve DespatchAdvice/Note (e-İrsaliye) kriterleri GÖNDERİM sırasında çalıştırılıp belgeye ek Not (Note) olarak eklenir; diğer UBL yolları şimdilik kaydedilir ama gönderime uygulanmaz. Sorguda e-Fatura için @CGuid (cari hareket Guid), e-İrsaliye için @SGuid (stok hareket Guid) parametresi kullanılır. Kriter sorgusu hata verirse gönderim durmaz, o kriter atlanır (log'a yazılır).",
            Foreground = mutedFg,
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 10),
            TextWrapping = TextWrapping.Wrap
        });

        var kriterTipRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        kriterTipRow.Children.Add(new TextBlock { Text = "E-işlem Tip:", VerticalAlignment = VerticalAlignment.Center, Foreground = lightFg, FontSize = 13, Margin = new Thickness(0, 0, 8, 0) });
        // Each ComboBoxItem's Tag holds the numeric type id paired with its label. Setting
        // SelectedIndex to 0 selects E-Fatura (Tag 1) before the SelectionChanged handler is
        // attached below, so this first selection triggers no load.
        cmbKriterTip = new ComboBox { Height = 32, Width = 180, Style = comboStyle };
        cmbKriterTip.Items.Add(new ComboBoxItem { Content = "E-Fatura", Tag = 1 });
        cmbKriterTip.Items.Add(new ComboBoxItem { Content = "E-İrsaliye", Tag = 3 });
        cmbKriterTip.SelectedIndex = 0;
        kriterTipRow.Children.Add(cmbKriterTip);
        kriterBody.Children.Add(kriterTipRow);

        // The left column is fixed at 280 pixels for the criteria list, and the right column takes
        // the rest for the editor.
        var kriterContentGrid = new Grid();
        kriterContentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        kriterContentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // lstKriter is a field so that LstKriter_SelectionChanged, YukleKriterAsync and
        // ForceGridRefresh can work with it.
        lstKriter = new ListBox
        {
            Height = 240,
            Background = Hex("#252836"),
            Foreground = lightFg,
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 10, 0),
            FontSize = 12
        };
        kriterContentGrid.Children.Add(lstKriter);

        var kriterRight = new StackPanel();
        Grid.SetColumn(kriterRight, 1);

        // The star column lets the path TextBox stretch, while the two Auto columns size to the
        // path picker and the Pasif checkbox.
        var kriterFieldGrid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        kriterFieldGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        kriterFieldGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        kriterFieldGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        txtKriterDeger = new TextBox { Height = 32, Style = tbStyle, ToolTip = "UBL yolu (Mikro ekranındaki 'Değer' sütunu), örn Invoice/Note" };
        kriterFieldGrid.Children.Add(txtKriterDeger);

        // cmbKriterYol is filled by loadKriterYolCombo; choosing an item copies its string Tag
        // into txtKriterDeger through the handler below.
        cmbKriterYol = new ComboBox { Height = 32, Width = 170, Style = comboStyle, Margin = new Thickness(8, 0, 0, 0), ToolTip = "Hazır UBL yolu seç (alanı doldurur)" };
        Grid.SetColumn(cmbKriterYol, 1);
        kriterFieldGrid.Children.Add(cmbKriterYol);

        chkKriterPasif = new CheckBox { Content = "Pasif", Foreground = lightFg, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        Grid.SetColumn(chkKriterPasif, 2);
        kriterFieldGrid.Children.Add(chkKriterPasif);
        kriterRight.Children.Add(kriterFieldGrid);

        // The query editor accepts Enter and Tab and keeps long lines unwrapped, using scroll bars
        // and a monospaced font so multi-line SQL stays readable.
        txtKriterSorgu = new TextBox
        {
            Height = 150,
            Style = tbStyle,
            AcceptsReturn = true,
            AcceptsTab = true,
            TextWrapping = TextWrapping.NoWrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalContentAlignment = VerticalAlignment.Top,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            ToolTip = "%%SQL.SELECT ...%% sorgu metni (Mikro sözdizimi; e-Fatura'da @CGuid, e-İrsaliye'de @SGuid parametresi kullanılır)"
        };
        kriterRight.Children.Add(txtKriterSorgu);

        var kriterBtnRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        // The four action buttons and txtKriterSonuc are fields so their handlers and the async
        // loader can reach them.
        btnKriterYeni = new Button { Content = "➕ Yeni", Height = 32, Padding = new Thickness(12, 0, 12, 0) };
        btnKriterSablon = new Button { Content = "🧩 Sorgu Şablonu", Height = 32, Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(8, 0, 0, 0), ToolTip = "Mikro'daki 'Sorgu oluştur' karşılığı: boş editöre örnek %%SQL...%% şablonu yazar" };
        btnKriterKaydet = new Button { Content = "💾 Kaydet", Height = 32, Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(8, 0, 0, 0), Style = (Style)FindResource("TbBtnPrimary") };
        btnKriterSil = new Button { Content = "🗑️ Sil", Height = 32, Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(8, 0, 0, 0) };
        txtKriterSonuc = new TextBlock { Text = "", Foreground = mutedFg, FontSize = 12, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        kriterBtnRow.Children.Add(btnKriterYeni);
        kriterBtnRow.Children.Add(btnKriterSablon);
        kriterBtnRow.Children.Add(btnKriterKaydet);
        kriterBtnRow.Children.Add(btnKriterSil);
        kriterBtnRow.Children.Add(txtKriterSonuc);
        kriterRight.Children.Add(kriterBtnRow);

        kriterContentGrid.Children.Add(kriterRight);

        kriterBody.Children.Add(kriterContentGrid);

        // The criteria state is reset before any handler is attached or a load starts. kriterMap
        // maps int keys to EislemKriterRow, kriterSecili null means nothing is selected, and
        // kriterYukleniyor starts false.
        kriterMap = new Dictionary<int, EislemKriterRow>();
        kriterSecili = null;
        kriterYukleniyor = false;

        // LstKriter_SelectionChanged takes over the editor whenever the list selection changes.
        lstKriter.SelectionChanged += LstKriter_SelectionChanged;
        // When the document type changes, the selection is dropped and the list reload starts
        // without awaiting. The path picker and the list refresh therefore run before that reload
        // has finished.
        cmbKriterTip.SelectionChanged += (_, _) =>
        {
            kriterSecili = null;
            _ = YukleKriterAsync();
            loadKriterYolCombo();
            ForceGridRefresh(lstKriter);
        };
        cmbKriterYol.SelectionChanged += (_, _) =>
        {
            // Only a non-empty string Tag is copied. An item whose Tag is empty or not a string
            // leaves the path field unchanged.
            if (cmbKriterYol.SelectedItem is ComboBoxItem item && item.Tag is string yol && yol != "")
            {
                txtKriterDeger.Text = yol;
            }
        };
        // The Yeni button clears the editor so that the next save is treated as a new criterion.
        btnKriterYeni.Click += (_, _) =>
        {
            // kriterSecili is cleared before SelectedIndex is set to -1. That assignment fires
            // LstKriter_SelectionChanged with nothing selected, so the handler already sees the
            // cleared state.
            kriterSecili = null;
            lstKriter.SelectedIndex = -1;
            txtKriterDeger.Text = "";
            txtKriterSorgu.Text = "";
            chkKriterPasif.IsChecked = false;
            txtKriterSonuc.Text = "";
        };
        btnKriterSablon.Click += (_, _) =>
        {
            // Mikro'daki 'Sorgu oluştur' karşılığı: seçili UBL yoluna/belgeye göre örnek %%SQL...%% şablonu ekler.
            bool irsaliye = KriterTipId() == KriterTipEIrsaliye;
            // Trimming the path means leading or trailing spaces cannot defeat the StartsWith
            // checks below.
            string yol = txtKriterDeger.Text.Trim();
            if (irsaliye)
            {
                // The dispatch template replaces whatever is already in the editor. Its lines are
                // joined with \n, and it uses the @SGuid parameter.
                txtKriterSorgu.Text =
"%%SQL.SELECT CASE WHEN ISNULL(DCA.Dosya_No,'')<>'' THEN DCA.Dosya_No ELSE CAST(DCA.Belgeno AS VARCHAR(24)) + '-' END\n" +
"+ CAST(YEAR(DCA.Tarih) AS VARCHAR(4)) AS [Değer]\n" +
"FROM e_Dispatch DCA\n" +
"WHERE DCA.SpecificacionID = @SGuid\n" +
"AND DCA.Gonderim_Tipi = 0\n" +
"and DCA.Durum<>33\n" +
"AND DCA.TipID='IRSALIYE'%%";
            }
            else
            {
                // For example, a path of "InvoiceTypeCode" or
                // "Invoice/AdditionalDocumentReference/ID" gets "%%select NULL%%", while
                // "Invoice/Note" or an empty path gets the full @CGuid template. The
                // single-argument StartsWith compares using the current culture.
                bool irrelevant = yol.StartsWith("InvoiceTypeCode") || yol.StartsWith("Invoice/AdditionalDocumentReference");
                txtKriterSorgu.Text = irrelevant
                    ? "%%select NULL%%"
                    :
"%%SQL.SELECT CASE WHEN ISNULL(DCA.Dosya_No,'')<>'' THEN DCA.Dosya_No ELSE CAST(DCA.Belgeno AS VARCHAR(24)) + '-' END\n" +
"+ CAST(YEAR(DCA.Tarih) AS VARCHAR(4)) AS [Değer]\n" +
"FROM e_Check DCA\n" +
"WHERE DCA.SpecificacionID = @CGuid\n" +
"AND DCA.Gonderim_Turu = 0\n" +
"and DCA.Durum<>33\n" +
"AND DCA.TipID='e-FATURA'%%";
            }
            // The status text confirms the template load; nothing is saved until the Kaydet button
            // is pressed.
            txtKriterSonuc.Text = "Şablon yüklendi; gerekirse düzenleyip Kaydet'e basın.";
        };
        // Saving and deleting go through named handlers that read the editor fields and the
        // kriterSecili state.
        btnKriterKaydet.Click += BtnKriterKaydet_Click;
        btnKriterSil.Click += BtnKriterSil_Click;

        // This initial fill of the path picker is for the default E-Fatura type, because the type
        // SelectionChanged handler has not fired yet.
        loadKriterYolCombo();

        kriterStack.Children.Add(kriterBody);
        kriterSection.Child = kriterStack;
        // The criteria card is appended last of the four cards, just before the global save row.
        PnlCompanyContent.Children.Add(kriterSection);

        // This call performs the first criteria load; selecting index 0 earlier ran before the
        // handler was attached and did not trigger it.
        _ = YukleKriterAsync();

        // The global save button sits outside every card, so one BtnEbelgeKaydet_Click covers the
        // settings built above.
        var saveRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        var btnSave = new Button { Content = "💾 E-BELGE AYARLARINI KAYDET", Height = 36, Padding = new Thickness(18, 0, 18, 0), Style = (Style)FindResource("TbBtnPrimary") };
        btnSave.Click += BtnEbelgeKaydet_Click;
        saveRow.Children.Add(btnSave);
        PnlCompanyContent.Children.Add(saveRow);

        // Saved settings are loaded last, after every row helper call and GfFields entry has
        // registered its control, so the loader has targets for all keys.
        _ = LoadEbelgeAyarlariIntoControlsAsync();
    }
}
