using System.Text.Json.Serialization;

namespace alvatix;

/// <summary>
/// Nakit Transfer istek DTO'su
/// </summary>
public class NakitTransferRequest
{
    [JsonPropertyName("formData")]
    public HavaleFormData FormData { get; set; } = new();
    
    [JsonPropertyName("gridData")]
    public List<NakitTransferGridItem> GridData { get; set; } = new();
    
    [JsonPropertyName("evrakAciklamalari")]
    public List<EvrakAciklamaItem>? EvrakAciklamalari { get; set; }
}

public class NakitTransferGridItem
{
    public string? guid { get; set; }              // Doc ID
    
    public string? kodu { get; set; }              // sth_cari_kodu
    public string? kasa_kodu { get; set; }         // sth_stok_kod (Kasa ve Banka Hesabı Kodu)
    
    public string? sorm_kodu { get; set; }         // sth_sorumlu_merkez
    
    public string? aciklama { get; set; }          // sth_aciklama
    public double meblag { get; set; }             // sth_tutar / BRÜT (KDV Dahil)
    public string? proje_kodu { get; set; }        // sth_proje_kod
}
