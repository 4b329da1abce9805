/*
 * Shapes two request bodies that share one row type. TeminatRequest has formData, gridData and
 * evrakAciklamalari. TeminatSilRequest has the same two lists but no formData header. Because both
 * use TeminatGridItem, a field added to that row type appears in both bodies. The header wrapper
 * classes mirror those of the cheque and note types but are separate.
 */
using System.Text.Json.Serialization;

namespace alvatix
{
    public class TeminatRequest
    {
        [JsonPropertyName("formData")]
        public TeminatFormData? FormData { get; set; }

        [JsonPropertyName("gridData")]
        public List<TeminatGridItem>? GridData { get; set; }

        [JsonPropertyName("evrakAciklamalari")]
        public List<EvrakAciklamaItem>? EvrakAciklamalari { get; set; }
    }

    /// <summary>
    /// Same lists as TeminatRequest without formData, so header values such as seriSira, tarih or
    /// cari are not present in this body.
    /// </summary>
    public class TeminatSilRequest
    {
        [JsonPropertyName("gridData")]
        public List<TeminatGridItem>? GridData { get; set; }

        [JsonPropertyName("evrakAciklamalari")]
        public List<EvrakAciklamaItem>? EvrakAciklamalari { get; set; }
    }

    public class TeminatFormData
    {
        [JsonPropertyName("seriSira")]
        public SeriSira? SeriSira { get; set; }

        [JsonPropertyName("tarih")]
        public DateData? Tarih { get; set; }

        [JsonPropertyName("belge_no")]
        public BelgeNoData? BelgeNo { get; set; }

        [JsonPropertyName("belge_tarihi")]
        public BelgeTarihiData? BelgeTarihi { get; set; }

        [JsonPropertyName("cari")]
        public TeminatCariData? Cari { get; set; }

        [JsonPropertyName("sorumlu")]
        public TeminatSorumluData? Sorumlu { get; set; }

        [JsonPropertyName("doviz")]
        public TeminatDovizData? Doviz { get; set; }

        [JsonPropertyName("sorumlulukMerkezi")]
        public TeminatSormMerkData? SorumlulukMerkezi { get; set; }
    }

    public class TeminatCariData
    {
        [JsonPropertyName("cari_kodu")]
        public string? CariKodu { get; set; }

        [JsonPropertyName("cari_ismi")]
        public string? CariIsmi { get; set; }
    }

    public class TeminatSorumluData
    {
        [JsonPropertyName("sorumlu")]
        public string? Sorumlu { get; set; }
    }

    public class TeminatDovizData
    {
        [JsonPropertyName("doviz")]
        public int Doviz { get; set; }

        /// <summary>
        /// Stays 1 when "doviz_kuru" is omitted. An explicit null throws a JsonException because
        /// double is not nullable.
        /// </summary>
        [JsonPropertyName("doviz_kuru")]
        public double DovizKuru { get; set; } = 1;
    }

    public class TeminatSormMerkData
    {
        [JsonPropertyName("sorumlulukMerkezi")]
        public string? SorumlulukMerkezi { get; set; }
    }

    public class TeminatGridItem
    {
        [JsonPropertyName("guid")]
        public string? Guid { get; set; }

        [JsonPropertyName("odemeEmriGuid")]
        public string? OdemeEmriGuid { get; set; }

        [JsonPropertyName("cinsi")]
        public string? Cinsi { get; set; }

        [JsonPropertyName("kodu")]
        public string? Kodu { get; set; }

        /// <summary>
        /// Not nullable: an omitted key gives 0, and an explicit null fails deserialization.
        /// </summary>
        [JsonPropertyName("meblag")]
        public double Meblag { get; set; }

        [JsonPropertyName("aciklama")]
        public string? Aciklama { get; set; }

        [JsonPropertyName("sorm_kodu")]
        public string? SormKodu { get; set; }

        [JsonPropertyName("ksorm_kodu")]
        public string? KSormKodu { get; set; }

        [JsonPropertyName("proje_kodu")]
        public string? ProjeKodu { get; set; }

        [JsonPropertyName("vade")]
        public DateTime? Vade { get; set; }

        /// <summary>
        /// Nullable, so a row without "sira_no" can be told apart from a row numbered 0.
        /// </summary>
        [JsonPropertyName("sira_no")]
        public int? SiraNo { get; set; }

        [JsonPropertyName("referans")]
        public string? Referans { get; set; }

        /// <summary>
        /// A string, not an object, so any nested detail must be sent as already-serialized text. A
        /// raw JSON object here fails deserialization.
        /// </summary>
        [JsonPropertyName("detayData")]
        public string? DetayData { get; set; }

    }
}
