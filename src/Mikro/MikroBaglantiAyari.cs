using System.Text.Json;
using alvatix.Config;

namespace alvatix.Mikro;

/// <summary>
/// Kayıtlı Mikro bağlantı ayarları. API servisinin adresi db_config.json içindeki
/// "MikroApi" nesnesinde durur: { "Host": "...", "Port": 8094, "Https": false }.
/// </summary>
public static class MikroBaglantiAyari
{
    /// <summary>
    /// Kayıtlı API adres ayarını okur; dosya ya da "MikroApi" bölümü yoksa veya okunamazsa null.
    /// </summary>
    public static MikroApiOptions? ApiAyariOku()
    {
        try
        {
            var json = ConfigVault.ReadText(ConfigVault.DbConfig);
            if (string.IsNullOrEmpty(json)) return null;

            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("MikroApi", out var api) || api.ValueKind != JsonValueKind.Object)
                return null;

            var ayar = new MikroApiOptions();
            if (api.TryGetProperty("Host", out var h) && h.ValueKind == JsonValueKind.String)
                ayar.Host = h.GetString() ?? "";
            if (api.TryGetProperty("Port", out var p))
            {
                if (p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var port)) ayar.Port = port;
                else if (p.ValueKind == JsonValueKind.String && int.TryParse(p.GetString(), out port)) ayar.Port = port;
            }
            if (api.TryGetProperty("Https", out var s))
                ayar.Https = s.ValueKind == JsonValueKind.True
                             || (s.ValueKind == JsonValueKind.String && bool.TryParse(s.GetString(), out var b) && b);
            return ayar;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[Mikro] API bağlantı ayarı okunamadı");
            return null;
        }
    }

    /// <summary>API servisinin adresi: kayıtlı Host/Port/Https, yoksa localhost:8094 (http).</summary>
    public static MikroApiOptions ApiAdresi()
    {
        var a = ApiAyariOku();
        return new MikroApiOptions
        {
            Host = string.IsNullOrWhiteSpace(a?.Host) ? "localhost" : a!.Host,
            Port = (a?.Port ?? 0) > 0 ? a!.Port : 8094,
            Https = a?.Https ?? false
        };
    }
}
