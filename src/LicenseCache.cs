using System.Text.Json;

namespace alvatix;

/// <summary>
/// Son başarılı auth/status'tan gelen lisans bilgisi; sunucuya ulaşılamadığında
/// (ağ yok / 5 sn zaman aşımı) kalan süreyi en son bildiğimiz değerden hesaplarız.
/// </summary>
public static class LicenseCache
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>
    /// A failed write is only logged at debug level and never thrown, so a missing cache never
    /// interrupts sign-in.
    /// </summary>
    public static void Save(LicenseInfo info)
    {
        try
        {
            Config.ConfigVault.WriteText("lisans_cache.json",
                JsonSerializer.Serialize(info, Json), "sistem", false);
        }
        catch (Exception ex) { Serilog.Log.Debug(ex, "[Lisans] Önbellek yazılamadı"); }
    }

    /// <summary>
    /// Returns null for an empty file, unreadable content or any exception, so callers must handle
    /// having no cached licence.
    /// </summary>
    public static LicenseInfo? Load()
    {
        try
        {
            var raw = Config.ConfigVault.ReadText("lisans_cache.json");
            var info = string.IsNullOrEmpty(raw)
                ? null
                : JsonSerializer.Deserialize<LicenseInfo>(raw, Json);
            // Kalan gün önbelleğe yazıldığı günün sayısıdır; bitiş tarihinden bugüne göre yeniden sayılır.
            if (info?.EndDate is { } end) info.RemainingDays = (end.Date - DateTime.Today).Days;
            return info;
        }
        catch (Exception ex) { Serilog.Log.Debug(ex, "[Lisans] Önbellek okunamadı"); return null; }
    }
}
