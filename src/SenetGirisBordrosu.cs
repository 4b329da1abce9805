/*
 * Shapes a two-part request body, a formData header and gridData rows. It uses the same keys and
 * layout as the CekGiris types, but as separate classes, so changing one set does not carry over
 * to the other. Each header field sits inside its own wrapper object, for example "doviz":
 * {"doviz": ..., "doviz_kuru": ...}.
 */
using System.Text.Json.Serialization;

namespace alvatix
{
    public class SenetGirisBordrosuRequest
    {
        [JsonPropertyName("formData")]
        public SenetGirisFormData? FormData { get; set; }

        /// <summary>
        /// Null, not an empty list, when "gridData" is omitted.
        /// </summary>
        [JsonPropertyName("gridData")]
        public List<SenetGirisGridItem>? GridData { get; set; }
    }

    public class SenetGirisFormData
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
        public SenetGirisCariData? Cari { get; set; }

        [JsonPropertyName("sorumlu")]
        public SenetGirisSorumluData? Sorumlu { get; set; }

        [JsonPropertyName("doviz")]
        public SenetGirisDovizData? Doviz { get; set; }

        [JsonPropertyName("sorumlulukMerkezi")]
        public SenetGirisSormMerkData? SorumlulukMerkezi { get; set; }
    }

    public class SenetGirisCariData
    {
        [JsonPropertyName("cari_kodu")]
        public string? CariKodu { get; set; }

        [JsonPropertyName("cari_ismi")]
        public string? CariIsmi { get; set; }
    }

    public class SenetGirisSorumluData
    {
        [JsonPropertyName("sorumlu")]
        public string? Sorumlu { get; set; }
    }

    public class SenetGirisDovizData
    {
        /// <summary>
        /// Not nullable, so an omitted key reads as 0, the same as a sent 0.
        /// </summary>
        [JsonPropertyName("doviz")]
        public int Doviz { get; set; }

        /// <summary>
        /// Stays 1 when the key is omitted. An explicit null throws a JsonException, and an
        /// explicit 0 passes through unchanged.
        /// </summary>
        [JsonPropertyName("doviz_kuru")]
        public double DovizKuru { get; set; } = 1;
    }

    public class SenetGirisSormMerkData
    {
        [JsonPropertyName("sorumlulukMerkezi")]
        public string? SorumlulukMerkezi { get; set; }
    }

    public class SenetGirisGridItem
    {
        [JsonPropertyName("guid")]
        public string? Guid { get; set; }

        [JsonPropertyName("cinsi")]
        public string? Cinsi { get; set; }

        [JsonPropertyName("kodu")]
        public string? Kodu { get; set; }

        [JsonPropertyName("adi")]
        public string? Adi { get; set; }

        /// <summary>
        /// Not nullable: omitted gives 0, and explicit null fails deserialization.
        /// </summary>
        [JsonPropertyName("meblag")]
        public double Meblag { get; set; }

        [JsonPropertyName("aciklama")]
        public string? Aciklama { get; set; }

        [JsonPropertyName("sorm_kodu")]
        public string? SormKodu { get; set; }

        [JsonPropertyName("proje_kodu")]
        public string? ProjeKodu { get; set; }

        /// <summary>
        /// Nullable, so a row without "vade" keeps null rather than DateTime.MinValue.
        /// </summary>
        [JsonPropertyName("vade")]
        public DateTime? Vade { get; set; }

        [JsonPropertyName("referans")]
        public string? Referans { get; set; }

        /// <summary>
        /// int?, so a fractional JSON number fails deserialization, while null or an omitted key
        /// gives null.
        /// </summary>
        [JsonPropertyName("grup")]
        public int? Grup { get; set; }
    }
}
