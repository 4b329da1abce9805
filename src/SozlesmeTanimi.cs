namespace alvatix;

/// <summary>
/// Kurulumda onaya sunulan bir sözleşmenin tanımı: anahtar, başlık, onay cümlesi ve
/// metnin gömülü kaynak adı (bkz. <see cref="Sozlesmeler.Tumu"/>).
/// </summary>
public sealed class SozlesmeTanimi
{
    public string Anahtar { get; init; } = "";
    public string Baslik { get; init; } = "";
    public string OnayCumlesi { get; init; } = "";
    public string Kaynak { get; init; } = "";
}
