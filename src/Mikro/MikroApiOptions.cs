namespace alvatix.Mikro;

/// <summary>
/// Mikro Desktop API bağlantı bilgileri: servis adresi (Host/Port/Https) ve kimlik doğrulama alanları
/// (ApiKey, FirmaKodu, KullaniciKodu, düz Sifre, CalismaYili). Şifre isteğe konmadan önce hash'lenir.
/// </summary>
public sealed class MikroApiOptions
{
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public bool Https { get; set; }
    public string ApiKey { get; set; } = "";
    public string KullaniciKodu { get; set; } = "";
    public string Sifre { get; set; } = "";
    public string FirmaKodu { get; set; } = "";
    public int CalismaYili { get; set; }

    /// <summary>Servisin taban adresi, ör. http://localhost:8094 (sonunda / yok).</summary>
    public string TabanAdres => $"{(Https ? "https" : "http")}://{Host}:{Port}";
}
