/*
 * Defines the request body for VerilenTeklif, which uses a flat header unlike the slip requests:
 * each field is a direct nullable value, not a nested wrapper. The three trailing sections stay as
 * raw JsonElement values, so reading their structure is left to the consuming code.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace alvatix;

public class VerilenTeklifRequest
{
    [JsonPropertyName("formData")]
    public VerilenTeklifFormData FormData { get; set; }

    [JsonPropertyName("gridData")]
    public List<VerilenTeklifGridItem> GridData { get; set; }

    /// <summary>
    /// JsonElement? keeps these sections unparsed, and an omitted key binds as null. Unlike the
    /// slip requests, evrakAciklamalari here does not bind to EvrakAciklamaItem, so no shape is
    /// checked during deserialization.
    /// </summary>
    [JsonPropertyName("evrakAciklamalari")]
    public JsonElement? EvrakAciklamalari { get; set; }

    [JsonPropertyName("evrakAsamalari")]
    public JsonElement? EvrakAsamalari { get; set; }

    [JsonPropertyName("tevkifatData")]
    public JsonElement? TevkifatData { get; set; }
}

public class VerilenTeklifFormData
{
    /// <summary>
    /// Every header field is nullable, so any of them may be omitted. Seri and sira are separate
    /// keys here, not a seriSira object, and tarih and belge_tarihi are plain date values.
    /// </summary>
    [JsonPropertyName("seri")]                      public string? Seri { get; set; }
    [JsonPropertyName("sira")]                      public int? Sira { get; set; }
    [JsonPropertyName("tarih")]                     public DateTime? Tarih { get; set; }
    [JsonPropertyName("belge_no")]                  public string? BelgeNo { get; set; }
    [JsonPropertyName("belge_tarihi")]              public DateTime? BelgeTarihi { get; set; }
    [JsonPropertyName("cari_kodu")]                 public string? CariKodu { get; set; }
    [JsonPropertyName("cari_turu")]                 public int? CariTuru { get; set; }
    [JsonPropertyName("cariYetkiliGuid")]           public string? CariYetkiliGuid { get; set; }
    [JsonPropertyName("cariAdresNo")]               public int? CariAdresNo { get; set; }
    [JsonPropertyName("doviz")]                     public int? Doviz { get; set; }
    /// <summary>
    /// The initializer keeps the rate at 1 only when "doviz_kuru" is absent, because an explicit
    /// null overwrites it. For example, {} gives 1 while {"doviz_kuru": null} gives null. Doviz has
    /// no initializer and binds as null when absent.
    /// </summary>
    [JsonPropertyName("doviz_kuru")]                public double? DovizKuru { get; set; } = 1;
    [JsonPropertyName("sorumlulukMerkezi")]         public string? SorumlulukMerkezi { get; set; }
    [JsonPropertyName("proje")]                     public string? Proje { get; set; }
    [JsonPropertyName("depo")]                      public int? Depo { get; set; }
    [JsonPropertyName("sorumlu")]                   public string? Sorumlu { get; set; }
    [JsonPropertyName("teslim_turu")]               public string? TeslimTuru { get; set; }
    [JsonPropertyName("odemePlani")]                public int? OdemePlani { get; set; }
    [JsonPropertyName("gecerlilik_tarihi")]         public DateTime? GecerlilikTarihi { get; set; }
    [JsonPropertyName("cagrilabilir_fl")]           public int? CagrilabilirFl { get; set; }
    [JsonPropertyName("onaylayanKulNo")]            public int? OnaylayanKulNo { get; set; }
    [JsonPropertyName("programId")]                 public int? ProgramId { get; set; }
}
