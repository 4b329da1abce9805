namespace alvatix.Mikro;

/// <summary>Bir tabloya tek işlem içinde yazılacak satırlar.</summary>
public sealed class MikroYazmaIstegi
{
    public string TabloAdi { get; init; } = "";

    public MikroYazmaTipi Tip { get; init; }

    /// <summary>Her satır kolon adı → değer.</summary>
    public IReadOnlyList<IReadOnlyDictionary<string, object?>> Satirlar { get; init; } = Array.Empty<IReadOnlyDictionary<string, object?>>();

    /// <summary>Güncelleme ve silmede WHERE'e giren kolonlar.</summary>
    public IReadOnlyList<string> AnahtarKolonlar { get; init; } = Array.Empty<string>();
}
