using System.Text.Json.Serialization;

namespace alvatix;

/// <summary>
/// Cari Hesap Kredi Kartı Ödeme istek DTO'su
/// </summary>
public class CariHesapKrediKartiOdemeRequest
{
    /// <summary>
    /// Same HavaleFormData as the cash transfer request. Omitted formData or gridData is empty,
    /// while omitted evrakAciklamalari is null.
    /// </summary>
    [JsonPropertyName("formData")]
    public HavaleFormData FormData { get; set; } = new();
    
    [JsonPropertyName("gridData")]
    public List<CariHesapKrediKartiOdemeGridItem> GridData { get; set; } = new();
    
    [JsonPropertyName("evrakAciklamalari")]
    public List<EvrakAciklamaItem>? EvrakAciklamalari { get; set; }
}

/// <summary>
/// Cari Hesap Kredi Kartı Ödeme için Grid Item DTO'su
/// </summary>
public class CariHesapKrediKartiOdemeGridItem
{
    public string? guid { get; set; }              // Doc ID
    /// <summary>
    /// Separate from guid: this points at the card record that is debited, not at this row.
    /// </summary>
    public string? sck_guid { get; set; }          // Cari Kredi Kartı GUID (Borçlandırma Yapılan Cari Kart Bilgileri)
    
    public string? cinsi { get; set; }             // sth_cins
    public string? kodu { get; set; }              // sth_stok_kod
    
    public string? aciklama { get; set; }          // sth_aciklama
    public string? proje_kodu { get; set; }        // sth_proje_kod
    public string? sorm_kodu { get; set; }         // sth_sorumlu_merkez
    
    public double meblag { get; set; }             // sth_tutar / BRÜT (KDV Dahil)
    public string? referans { get; set; }          // sth_belge_no
}
