using System.Text.Json.Serialization;

namespace alvatix;

/// <summary>
/// Stok Ana Grup İşlem Kartı Genel Bilgiler DTO'su
/// </summary>
public class StokAnaGrupKartiGenel
{
    public string? san_Guid { get; set; }
    public string? anaGrupKodu { get; set; }
    public string? anaGrupIsmi { get; set; }
}

/// <summary>
/// Stok Ana Grup İşlem Kartı İstek DTO'su
/// </summary>
public class StokAnaGrupKartiRequest
{
    /// <summary>
    /// Nullable; a request without genelBilgiler deserialises with no group data at all.
    /// </summary>
    public StokAnaGrupKartiGenel? genelBilgiler { get; set; }
}
