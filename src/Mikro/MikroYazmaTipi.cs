namespace alvatix.Mikro;

/// <summary>Bir yazma isteğindeki satırların tabloya ne olacağı.</summary>
public enum MikroYazmaTipi
{
    Ekle,
    Guncelle,
    Sil
}
