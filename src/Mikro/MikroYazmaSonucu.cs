namespace alvatix.Mikro;

/// <summary>Bir yazma isteğinin sonucu.</summary>
public sealed class MikroYazmaSonucu
{
    public bool Basarili { get; init; }

    public int EtkilenenSatir { get; init; }
}
