// PuppeteerSharp tabanlı HTML → PDF motoru.
namespace alvatix;

using PuppeteerSharp;
using PuppeteerSharp.Media;

/// <summary>
/// Holds page settings for one PDF render. A null instance in RenderWithExeAsync means A4,
/// portrait, with 10 mm margins.
/// </summary>
public sealed class PdfRenderOptions
{
    public string Format { get; set; } = "A4";   // A4 | A5 | A3 | Letter | Legal
    public bool Landscape { get; set; }
    /// <summary>
    /// The same margin applies to all four sides. It is formatted with the invariant culture, so
    /// 12.5 becomes "12.5mm" even on a Turkish locale.
    /// </summary>
    public double MarginMm { get; set; } = 10;
}

/// <summary>
/// Finds a Chromium binary in three steps: the cached path if the file still exists, then a copy
/// shipped under the app's chromium folder, then a download. Each render launches its own headless
/// browser and disposes it afterwards.
/// </summary>
public static class HtmlToPdfRenderer
{
    // Eşzamanlı indirmeleri serileştirir.
    static readonly SemaphoreSlim _fetchGate = new(1, 1);
    /// <summary>
    /// The field is volatile so that the fast path in EnsureChromiumAsync sees a path written by
    /// another thread without taking the gate.
    /// </summary>
    static volatile string? _execPath;

    static string ChromiumDir => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "alvatix", "chromium");

    /// <summary>Chromium ikilisini belirtilen dizine indirir, yolunu döndürür.</summary>
    public static async Task<string> FetchChromiumToAsync(string dir)
    {
        // Creating the directory first lets the fetcher write into it. The call does nothing if
        // the directory already exists.
        System.IO.Directory.CreateDirectory(dir);
        var fetcher = new BrowserFetcher(new BrowserFetcherOptions
        {
            Path = dir,
            Browser = SupportedBrowser.ChromeHeadlessShell
        });
        var revision = await fetcher.DownloadAsync().ConfigureAwait(false);
        return revision.GetExecutablePath();
    }

    // Kurulum paketi chromium/ klasoruyle gelebilir; once paketlenmis ikiliye bak, yoksa indir.
    static string? FindBundledExe()
    {
        try
        {
            var root = System.IO.Path.Combine(AppContext.BaseDirectory, "chromium");
            if (!System.IO.Directory.Exists(root)) return null;
            // The names are tried in this order across all subfolders. A chrome.exe anywhere under
            // the folder wins over a headless-shell binary.
            foreach (var name in new[] { "chrome.exe", "chrome-headless-shell.exe", "headless_shell.exe" })
            {
                var f = System.IO.Directory.EnumerateFiles(root, name, System.IO.SearchOption.AllDirectories).FirstOrDefault();
                if (f != null) return f;
            }
        }
        catch { }
        return null;
    }

    static async Task<string> EnsureChromiumAsync()
    {
        // The File.Exists check means a deleted binary is found again, or downloaded again,
        // instead of reused.
        if (_execPath != null && System.IO.File.Exists(_execPath)) return _execPath;
        await _fetchGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // This re-check after taking the gate stops a second concurrent caller from
            // downloading again.
            if (_execPath != null && System.IO.File.Exists(_execPath)) return _execPath;
            var bundled = FindBundledExe();
            if (bundled != null) { _execPath = bundled; return _execPath; }
            // The download happens only when no binary is shipped with the app.
            _execPath = await FetchChromiumToAsync(ChromiumDir).ConfigureAwait(false);
            return _execPath;
        }
        finally { _fetchGate.Release(); }
    }

    /// <summary>Chromium'u hazırlar (gerekirse indirir) ve varsayılan ayarlarla render eder.</summary>
    public static async Task<byte[]> RenderAsync(string html, CancellationToken ct = default)
    {
        var exe = await EnsureChromiumAsync().ConfigureAwait(false);
        return await RenderWithExeAsync(html, exe, null, ct).ConfigureAwait(false);
    }

    /// <summary>Biçim/yön/kenar ayarlarıyla render eder.</summary>
    public static async Task<byte[]> RenderAsync(string html, PdfRenderOptions opts, CancellationToken ct = default)
    {
        var exe = await EnsureChromiumAsync().ConfigureAwait(false);
        return await RenderWithExeAsync(html, exe, opts, ct).ConfigureAwait(false);
    }

    /// <summary>Zaten var olan bir Chrome/headless-shell ikilisi ile render eder (indirme yapmadan).</summary>
    public static async Task<byte[]> RenderWithExeAsync(string html, string exe, CancellationToken ct = default)
    {
        return await RenderWithExeAsync(html, exe, null, ct).ConfigureAwait(false);
    }

    /// <summary>Zaten var olan bir Chrome/headless-shell ikilisi ile ve istenen PDF seçenekleriyle render eder.</summary>
    public static async Task<byte[]> RenderWithExeAsync(string html, string exe, PdfRenderOptions? opts, CancellationToken ct = default)
    {
        opts ??= new PdfRenderOptions();
        var launch = new LaunchOptions
        {
            Headless = true,
            ExecutablePath = exe,
            Args = new[] { "--no-sandbox", "--disable-setuid-sandbox", "--disable-gpu", "--disable-dev-shm-usage" }
        };
        // await using closes the page and then the browser, even when loading or printing throws.
        await using var browser = await Puppeteer.LaunchAsync(launch).ConfigureAwait(false);
        await using var page = await browser.NewPageAsync().ConfigureAwait(false);
        // The content is printed after its load event fires. Loading fails after 30000 ms.
        await page.SetContentAsync(html, new NavigationOptions
        {
            WaitUntil = new[] { WaitUntilNavigation.Load },
            Timeout = 30000
        }).ConfigureAwait(false);
        var margin = opts.MarginMm.ToString(System.Globalization.CultureInfo.InvariantCulture) + "mm";
        // PrintBackground keeps CSS background colours and images in the PDF.
        return await page.PdfDataAsync(new PdfOptions
        {
            Format = ResolvePaperFormat(opts.Format),
            Landscape = opts.Landscape,
            PrintBackground = true,
            MarginOptions = new PuppeteerSharp.Media.MarginOptions
            {
                Top = margin, Bottom = margin, Left = margin, Right = margin
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Matching trims and ignores case, so " letter " gives Letter. Null or any unknown name gives
    /// A4.
    /// </summary>
    static PaperFormat ResolvePaperFormat(string f) => (f ?? "A4").Trim().ToUpperInvariant() switch
    {
        "A3" => PaperFormat.A3,
        "A5" => PaperFormat.A5,
        "LETTER" => PaperFormat.Letter,
        "LEGAL" => PaperFormat.Legal,
        _ => PaperFormat.A4
    };
}
