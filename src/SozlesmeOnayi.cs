namespace alvatix;

/// <summary>
/// Bir sözleşmenin onay kaydı (SozlesmeOnayWindow doldurur): metnin sha256 özeti, açılış ve
/// onay zamanları (yerel, UTC, Unix) ve okuma süresi. sozlesme_onaylari.json içinde saklanır.
/// </summary>
public sealed class SozlesmeOnayi
{
    public string Sozlesme { get; init; } = "";
    public string Baslik { get; init; } = "";
    public string OzetSha256 { get; init; } = "";
    public string AcilisZamani { get; init; } = "";
    public string OnayZamani { get; init; } = "";
    public string OnayZamaniUtc { get; init; } = "";
    public long OnayZamaniUnix { get; init; }
    public double OkumaSaniye { get; init; }
}
