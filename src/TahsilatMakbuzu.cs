/*
 * Shapes a three-part request body: a formData header, gridData rows and evrakAciklamalari. The
 * header lists the same wrapped fields as the cheque and note types in a different order, which
 * does not affect binding because JSON keys are matched by name, not position. Grid rows add
 * odemeEmriGuid beside guid and carry detayData as a string.
 */
using System.Text.Json.Serialization;

namespace alvatix
{
    public class TahsilatMakbuzuRequest
    {
        [JsonPropertyName("formData")]
        public TahsilatFormData? FormData { get; set; }

        [JsonPropertyName("gridData")]
        public List<TahsilatGridItem>? GridData { get; set; }

        [JsonPropertyName("evrakAciklamalari")]
        public List<EvrakAciklamaItem>? EvrakAciklamalari { get; set; }
    }

    public class TahsilatFormData
    {
        [JsonPropertyName("seriSira")]
        public SeriSira? SeriSira { get; set; }

        [JsonPropertyName("tarih")]
        public DateData? Tarih { get; set; }

        [JsonPropertyName("belge_no")]
        public BelgeNoData? BelgeNo { get; set; }

        [JsonPropertyName("belge_tarihi")]
        public BelgeTarihiData? BelgeTarihi { get; set; }

        [JsonPropertyName("sorumlulukMerkezi")]
        public TahsilatSormMerkData? SorumlulukMerkezi { get; set; }

        [JsonPropertyName("sorumlu")]
        public TahsilatSorumluData? Sorumlu { get; set; }

        [JsonPropertyName("cari")]
        public TahsilatCariData? Cari { get; set; }

        [JsonPropertyName("doviz")]
        public TahsilatDovizData? Doviz { get; set; }
    }

    public class TahsilatSormMerkData
    {
        [JsonPropertyName("sorumlulukMerkezi")]
        public string? SorumlulukMerkezi { get; set; }
    }

    public class TahsilatSorumluData
    {
        [JsonPropertyName("sorumlu")]
        public string? Sorumlu { get; set; }
    }

    public class TahsilatCariData
    {
        [JsonPropertyName("cari_kodu")]
        public string? CariKodu { get; set; }

        [JsonPropertyName("cari_ismi")]
        public string? CariIsmi { get; set; }
    }

    public class TahsilatDovizData
    {
        /// <summary>
        /// Omitted reads as 0, because int is not nullable.
        /// </summary>
        [JsonPropertyName("doviz")]
        public int Doviz { get; set; }

        /// <summary>
        /// Defaults to 1 when omitted. An explicit null throws a JsonException, and a sent 0 is
        /// kept.
        /// </summary>
        [JsonPropertyName("doviz_kuru")]
        public double DovizKuru { get; set; } = 1;
    }

    public class TahsilatGridItem
    {
        [JsonPropertyName("guid")]
        public string? Guid { get; set; }

        /// <summary>
        /// A separate key from "guid". Both are plain strings, and no GUID format is checked here.
        /// </summary>
        [JsonPropertyName("odemeEmriGuid")]
        public string? OdemeEmriGuid { get; set; }

        [JsonPropertyName("cinsi")]
        public string? Cinsi { get; set; }

        [JsonPropertyName("referans")]
        public string? Referans { get; set; }

        [JsonPropertyName("vade")]
        public DateTime? Vade { get; set; }

        [JsonPropertyName("kodu")]
        public string? Kodu { get; set; }

        [JsonPropertyName("adi")]
        public string? Adi { get; set; }

        /// <summary>
        /// Not nullable: omitted becomes 0, and explicit null fails deserialization.
        /// </summary>
        [JsonPropertyName("meblag")]
        public double Meblag { get; set; }

        [JsonPropertyName("aciklama")]
        public string? Aciklama { get; set; }

        [JsonPropertyName("proje_kodu")]
        public string? ProjeKodu { get; set; }

        [JsonPropertyName("sorm_kodu")]
        public string? SormKodu { get; set; }

        /// <summary>
        /// Typed as string, so a JSON object or array here fails deserialization. Nested content
        /// has to arrive already serialized as a JSON string.
        /// </summary>
        [JsonPropertyName("detayData")]
        public string? DetayData { get; set; }
    }
}
