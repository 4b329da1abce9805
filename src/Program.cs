using Serilog;
using alvatix.Audit;

namespace alvatix;

/// <summary>
/// Giriş noktası. Tek yürütülebilir iki gövde taşır:
/// - Masaüstü (varsayılan): WPF shell.
/// - Servis (--service): Çekirdek.
/// </summary>
public static class Program
{
    public const string ServiceName = "AlvaTix";
    public static bool IsServiceMode { get; private set; }

    /// <summary>
    /// WPF needs the desktop path's UI to run on a single-threaded apartment thread; the service
    /// path starts its own STA thread instead.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Yönetici komutları (konsol, GUI/servis yok).
        if (args.Length > 0 && alvatix.Audit.AuditCli.IsCliArg(args[0]))
            return alvatix.Audit.AuditCli.Run(args);

        // HTML→PDF yan kütüphane (Chromium) indirme: `alvatix --fetch-chromium chromium-bundle`
        if (args.Length >= 2 && args[0].Equals("--fetch-chromium", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // Main is synchronous, so the download is awaited by blocking; its returned value
                // is printed on success.
                var m = alvatix.HtmlToPdfRenderer.FetchChromiumToAsync(args[1]).GetAwaiter().GetResult();
                try { Console.WriteLine("Chromium indirildi: " + m); } catch { }
                return 0;
            }
            catch (Exception fex)
            {
                try { Console.Error.WriteLine("Chromium indirme hatasi: " + fex.Message); } catch { }
                return 1;
            }
        }

        // Deneme PDF'i üret: `alvatix --test-pdf cikti.pdf`
        if (args.Length >= 2 && args[0].Equals("--test-pdf", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // The bundle folder is fixed here, and the value returned by the fetch is passed
                // to the renderer as the executable to use.
                var exe = HtmlToPdfRenderer.FetchChromiumToAsync("chromium-bundle").GetAwaiter().GetResult();
                var html = "<html><head><meta charset='utf-8'></head><body style='font-family:sans-serif'>" +
                    "<h1>alvatix PDF TEST</h1><table border='1' cellpadding='6'>" +
                    "<tr><th>Kalem</th><th>Tutar</th></tr><tr><td>Deneme</td><td>1.234,56 TL</td></tr></table></body></html>";
                var p = HtmlToPdfRenderer.RenderWithExeAsync(html, exe).GetAwaiter().GetResult();
                // Overwrites any existing file at the given path with the rendered PDF bytes.
                System.IO.File.WriteAllBytes(args[1], p);
                try { Console.WriteLine($"PDF OK: {args[1]} ({p.Length} bayt) exe={exe}"); } catch { }
                return 0;
            }
            catch (Exception ex)
            {
                try { Console.Error.WriteLine("test-pdf hata: " + ex); } catch { }
                return 1;
            }
        }
        // Checked only after the switches above have not matched, and across every argument,
        // case-insensitively.
        IsServiceMode = args.Any(a => a.Equals("--service", StringComparison.OrdinalIgnoreCase)
                                   || a.Equals("/service", StringComparison.OrdinalIgnoreCase));
        if (!IsServiceMode) return RunDesktop();
        return ServiceHost.Run(args);
    }

    /// <summary>Masaüstü shell: WPF uygulama döngüsü.</summary>
    private static int RunDesktop()
    {
        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}
