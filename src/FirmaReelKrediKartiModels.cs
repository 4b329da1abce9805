using System.Text.Json.Serialization;

namespace alvatix;

/// <summary>
/// Firma Reel Kredi Kartı istek DTO'su
/// </summary>
public class FirmaReelKrediKartiRequest
{
    [JsonPropertyName("formData")]
    public FirmaReelKrediKartiFormData FormData { get; set; } = new();
    
    [JsonPropertyName("gridData")]
    public List<FirmaReelKrediKartiGridItem> GridData { get; set; } = new();
    
    [JsonPropertyName("evrakAciklamalari")]
    public List<EvrakAciklamaItem>? EvrakAciklamalari { get; set; }
}

/// <summary>
/// Firma Reel Kredi Kartı form verileri DTO'su
/// </summary>
public class FirmaReelKrediKartiFormData
{
    /// <summary>
    /// Every section is nullable, so a form missing any one of them leaves that property null.
    /// </summary>
    public EvrakSeriSira? seriSira { get; set; }
    public TarihData? tarih { get; set; }
    public BelgeNoData? belge_no { get; set; }
    public BelgeTarihData? belge_tarihi { get; set; }
    /// <summary>
    /// If this section is present without doviz_kuru, the rate keeps its default of 1.
    /// </summary>
    public HavaleEvrakDovizData? doviz { get; set; }
    public SorumlulukData? sorumlulukMerkezi { get; set; }
    public BankaData? banka { get; set; }
}

/// <summary>
/// Firma Reel Kredi Kartı için Grid Item DTO'su
/// </summary>
public class FirmaReelKrediKartiGridItem
{
    public string? guid { get; set; }              // Doc ID
    
    /// <summary>
    /// Free string; nothing here limits it to B or A.
    /// </summary>
    public string? borc_alacak { get; set; }       // Borç / Alacak (B/A)
    public string? cinsi { get; set; }             // sth_cins
    public string? kodu { get; set; }              // sth_cari_kodu
    public string? sorm_kodu { get; set; }         // sth_sorumlu_merkez
    public string? aciklama { get; set; }          // sth_aciklama
    public double meblag { get; set; }             // sth_tutar / BRÜT (KDV Dahil)
    public int grup { get; set; } = 0;             // sth_grup_no
    public int odeme_plani { get; set; }           // sth_odeme_op
    public string? proje_kodu { get; set; }        // sth_proje_kod
    
    /// <summary>
    /// Same tolerant converter as HavaleGridItem, but this item has no separate doviz_kuru, so only
    /// KurNo and Fiyat inside doviz are carried.
    /// </summary>
    [JsonConverter(typeof(HavaleGridDovizConverter))]
    public HavaleGridDovizData? doviz { get; set; }
}
