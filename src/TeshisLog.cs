using System;
using System.IO;
using System.Text;

namespace alvatix;

/// <summary>
/// Teşhis kaydı — satırlar günlük bir dosyaya da yazılır; bir şıkıntı olduğunda kullanıcı kopyalayıp iletebilir.
/// Tek dosya değil günlük döner (teshis-YYYYMMDD.log); 20 MB'ı aşınca .1'e devreder; 7 günden eskileri atılır.
/// </summary>
internal static class TeshisLog
{
    /// <summary>
    /// 20 MB per daily file; past that the file moves to .1, replacing any earlier .1, so one day
    /// keeps at most about 40 MB.
    /// </summary>
    private const long MaxDosyaBoyutu = 20L * 1024 * 1024;
    private const int SaklamaGunu = 7;
    private static readonly object _kilit = new();
    private static DateOnly _acikGun;
    private static string? _acikDosya;
    private static bool _temizlendi;

    public static void Yaz(string satir)
    {
        if (string.IsNullOrEmpty(satir)) return;
        try
        {
            // One lock covers choosing the file, rolling over and appending, so concurrent writers
            // cannot interleave or move a file mid-write.
            lock (_kilit)
            {
                var dosya = GunlukDosya();
                DevretGerekiyorsa(dosya);
                var sb = new StringBuilder(satir.Length + 32);
                sb.Append(DateTime.Now.ToString("HH:mm:ss.fff")).Append("  ").Append(satir).Append('\n');
                File.AppendAllText(dosya, sb.ToString(), Encoding.UTF8);
            }
        }
        catch
        {
            // teşhis yazılamazsa sessizce geç — uygulamanın kendisi çalışmaya devam etsin
        }
    }

    private static string GunlukDosya()
    {
        var bugun = DateOnly.FromDateTime(DateTime.Now);
        // The file name is cached until the date changes; the first call after midnight switches
        // to a new file and prunes.
        if (_acikDosya != null && _acikGun == bugun) return _acikDosya;
        Directory.CreateDirectory(AppPaths.LogsDir);
        _acikGun = bugun;
        _acikDosya = Path.Combine(AppPaths.LogsDir, $"teshis-{bugun:yyyyMMdd}.log");
        if (!_temizlendi)
        {
            EskileriBudama();
            _temizlendi = true;
        }
        else
        {
            EskileriBudama();
        }
        return _acikDosya;
    }

    private static void DevretGerekiyorsa(string yol)
    {
        try
        {
            var info = new FileInfo(yol);
            // The size is checked before writing, so a file can go slightly past the limit by one
            // line.
            if (!info.Exists || info.Length < MaxDosyaBoyutu) return;
            var eski = yol + ".1";
            if (File.Exists(eski)) File.Delete(eski);
            File.Move(yol, eski);
        }
        catch
        {
            // yazılamıyorsa geçerli dosyaya eklemeye devam et
        }
    }

    private static void EskileriBudama()
    {
        try
        {
            var son = DateTime.Now.AddDays(-SaklamaGunu);
            // The pattern also matches the .1 rollover files, so they are purged by age too.
            foreach (var dosya in Directory.EnumerateFiles(AppPaths.LogsDir, "teshis-*.log*"))
            {
                try
                {
                    // Age is by last write time, so a file still being written today is never
                    // removed.
                    if (File.GetLastWriteTime(dosya) < son) File.Delete(dosya);
                }
                catch
                {
                    // tek bir dosya silinemezse diğerlerini engelleme
                }
            }
        }
        catch
        {
            // dizin okunamazsa sessizce geç
        }
    }
}
