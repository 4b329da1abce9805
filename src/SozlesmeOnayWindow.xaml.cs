using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Serilog;

namespace alvatix;

/// <summary>
/// Kurulum adımı: sözleşme metnini göstererek OKUMA ZORUNLULUĞU getirir.
/// Düğme, kullanıcı metni sonuna kadar kaydırana kadar etkinleşmez; açılış
/// zamanı, onay zamanı (hem yerel hem UTC hem Unix) ve okuma süresi kanıt için tutulur.
/// </summary>
public partial class SozlesmeOnayWindow : Window
{
    private readonly SozlesmeTanimi _tanim;
    private readonly string _ozet;
    private readonly DateTimeOffset _acilis;
    /// <summary>
    /// When true the window is read-only: scrolling never enables the button and clicking does
    /// nothing.
    /// </summary>
    private readonly bool _zatenOnayli;
    private bool _sonaGelindi;
    private bool _metinHazir;
    private bool _yerlesimHazir;
    private ScrollViewer? _kaydirici;

    /// <summary>Pencere onayla ile kapanırsa dolu döner.</summary>
    public SozlesmeOnayi? Onay { get; private set; }

    public SozlesmeOnayWindow(SozlesmeTanimi tanim, byte[] metin, bool zatenOnayli = false)
    {
        InitializeComponent();

        _tanim = tanim;
        _zatenOnayli = zatenOnayli;
        // The hash covers the exact embedded RTF bytes, not the displayed text, so any change to
        // the resource changes the hash.
        _ozet = Sozlesmeler.Ozet(metin);
        // Reading time is measured from construction, not from when the window first appears.
        _acilis = DateTimeOffset.Now;

        Title = tanim.Baslik;
        LblBaslik.Text = tanim.Baslik;

        MetniYukle(metin);

        // Added with AddHandler because ScrollChanged comes from the ScrollViewer inside the
        // RichTextBox template.
        Metin.AddHandler(ScrollViewer.ScrollChangedEvent,
            new ScrollChangedEventHandler(Metin_ScrollChanged));

        // Pencere gösterilip metin yerleşince ilk kaydırma ölçümü yapılır.
        ContentRendered += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
        {
            // The fit-in-one-screen check is only trusted after this flag is set, so an early
            // layout pass with a partial height cannot unlock the button.
            _yerlesimHazir = true;
            SonuDogrula();
        }), System.Windows.Threading.DispatcherPriority.ContextIdle);

        if (zatenOnayli)
        {
            // Daha önce onaylanmış sözleşme yeniden açıldığında salt okunur göster.
            LblAciklama.Text = "Bu sözleşmeyi daha önce onayladınız. Pencere yalnızca okuma amaçlıdır.";
            LblDurum.Text = "✔ Onaylandı";
            Ilerleme.Value = 100;
            BtnOnayla.Content = "Onaylandı ✓";
            BtnOnayla.IsEnabled = false;
            BtnKapat.Content = "Kapat";
        }
    }

    private void MetniYukle(byte[] rtf)
    {
        try
        {
            var doc = new FlowDocument();
            using (var akis = new MemoryStream(rtf))
            {
                var aralik = new TextRange(doc.ContentStart, doc.ContentEnd);
                // Gömülü metin RTF biçiminde geliyor; bozuk RTF hata fırlatır, korumalıdır.
                aralik.Load(akis, DataFormats.Rtf);
                Metin.Document = doc;
                // Stays false when loading fails, so the error message shown in place of the text
                // can never be approved.
                _metinHazir = true;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[Sözleşme] {Anahtar} metni görüntülenemedi", _tanim.Anahtar);
            var doc = new FlowDocument(new Paragraph(
                new Run("Sözleşme metni açılamadı: " + ex.Message)));
            Metin.Document = doc;
        }
    }

    private void Metin_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // The inner ScrollViewer only becomes reachable here; SonuDogrula does nothing until the
        // first scroll event has stored it.
        if (_kaydirici is null)
            _kaydirici = e.OriginalSource as ScrollViewer;

        if (_zatenOnayli) return;

        // Zero sizes occur before layout and would divide by zero below.
        if (e.ExtentHeight <= 0 || e.ViewportHeight <= 0) return;

        double asagi = e.VerticalOffset + e.ViewportHeight;
        // Example: offset 300, viewport 200, extent 1000 gives 500/1000, so 50%.
        int yuzde = (int)Math.Round(Math.Clamp(asagi / e.ExtentHeight, 0.0, 1.0) * 100);
        Ilerleme.Value = yuzde;

        if (!_sonaGelindi)
            LblDurum.Text = $"Metnin sonuna gelinmedi — okuma: %{yuzde}";

        // Alt kenardan 2px'e düşülünce de "sona gelindi" sayılır (yuvarlama payı).
        if (e.ExtentHeight - asagi <= 2)
            Dispatcher.BeginInvoke(new Action(SonuDogrula),
                System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Metin pencereden kısaysa KAYDIRMA OLUŞMAZ — o durumda sonuna gelindiği
    /// ScrollChanged ile anlaşılamazdı; düğme kilitli kalırdı.
    /// Hem ilk yerleşim hem de ScrollChanged olayı bu metoda girer.
    /// </summary>
    private void SonuDogrula()
    {
        if (_sonaGelindi || _kaydirici is null) return;
        if (_kaydirici.ExtentHeight <= 0 || _kaydirici.ViewportHeight <= 0) return;

        // The 1px allowance treats content up to one pixel taller than the viewport as fully
        // visible.
        if (_kaydirici.ExtentHeight <= _kaydirici.ViewportHeight + 1)
        {
            // Tüm içerik zaten görünür halde — okunacak kaydırma kalmadı.
            if (_yerlesimHazir)
                SonaGelindi();
            return;
        }

        // The same 2px allowance as the scroll handler, so a fractional offset at the bottom still
        // counts as the end.
        if (_kaydirici.VerticalOffset + _kaydirici.ViewportHeight
            >= _kaydirici.ExtentHeight - 2)
        {
            SonaGelindi();
        }
    }

    private void SonaGelindi()
    {
        // Runs only once per window and never for text that failed to load.
        if (_sonaGelindi || !_metinHazir) return;
        _sonaGelindi = true;
        Ilerleme.Value = 100;
        if (_zatenOnayli) return;
        LblDurum.Text = "Metnin sonuna geldiniz. Onaylamak için \"Onayla\" düğmesine basın.";
        BtnOnayla.IsEnabled = true;
    }

    private void BtnOnayla_Click(object sender, RoutedEventArgs e)
    {
        // Checked again here, not only through IsEnabled, so a click cannot record an approval
        // before the end is reached.
        if (!_sonaGelindi || _zatenOnayli) return;

        var onayZamani = DateTimeOffset.Now;
        Onay = new SozlesmeOnayi
        {
            Sozlesme = _tanim.Anahtar,
            Baslik = _tanim.Baslik,
            OzetSha256 = _ozet,
            AcilisZamani = _acilis.ToString("o"),
            OnayZamani = onayZamani.ToString("o"),
            OnayZamaniUtc = onayZamani.ToUniversalTime().ToString("o"),
            OnayZamaniUnix = onayZamani.ToUnixTimeSeconds(),
            OkumaSaniye = (onayZamani - _acilis).TotalSeconds,
        };
        DialogResult = true;
        Close();
    }

    private void BtnKapat_Click(object sender, RoutedEventArgs e) => Close();
}
