/*
 * Shapes a two-part request body: a formData header and a gridData list of line rows. Each header
 * field is wrapped in its own small object, so the JSON nests one level deeper than the value, for
 * example "cari": {"cari_kodu": ..., "cari_ismi": ...}. These classes share their shape with the
 * Senet, Teminat and Tahsilat types but are separate, so editing one set leaves the others
 * unchanged.
 */
using System.Text.Json.Serialization;

namespace alvatix
{
    public class CekGirisBordosuRequest
    {
        [JsonPropertyName("formData")]
        public CekGirisFormData? FormData { get; set; }

        /// <summary>
        /// Null, not empty, when "gridData" is omitted, so callers must check before looping.
        /// </summary>
        [JsonPropertyName("gridData")]
        public List<CekGirisGridItem>? GridData { get; set; }
    }

    public class CekGirisFormData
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
        public CekGirisCariData? Cari { get; set; }

        [JsonPropertyName("sorumlu")]
        public CekGirisSorumluData? Sorumlu { get; set; }

        [JsonPropertyName("doviz")]
        public CekGirisDovizData? Doviz { get; set; }

        [JsonPropertyName("sorumlulukMerkezi")]
        public CekGirisSormMerkData? SorumlulukMerkezi { get; set; }
    }

    public class CekGirisCariData
    {
        [JsonPropertyName("cari_kodu")]
        public string? CariKodu { get; set; }

        [JsonPropertyName("cari_ismi")]
        public string? CariIsmi { get; set; }
    }

    public class CekGirisSorumluData
    {
        [JsonPropertyName("sorumlu")]
        public string? Sorumlu { get; set; }
    }

    public class CekGirisDovizData
    {
        /// <summary>
        /// Not nullable, so an omitted "doviz" and a sent 0 both read as 0.
        /// </summary>
        [JsonPropertyName("doviz")]
        public int Doviz { get; set; }

        /// <summary>
        /// Keeps 1 when "doviz_kuru" is omitted. An explicit 0 is accepted as is, and an explicit
        /// JSON null throws a JsonException because double is not nullable.
        /// </summary>
        [JsonPropertyName("doviz_kuru")]
        public double DovizKuru { get; set; } = 1;
    }

    public class CekGirisSormMerkData
    {
        [JsonPropertyName("sorumlulukMerkezi")]
        public string? SorumlulukMerkezi { get; set; }
    }

    public class CekGirisGridItem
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
        /// Not nullable, unlike most fields around it: an omitted key gives 0 and an explicit null
        /// fails deserialization.
        /// </summary>
        [JsonPropertyName("meblag")]
        public double Meblag { get; set; }

        [JsonPropertyName("aciklama")]
        public string? Aciklama { get; set; }

        [JsonPropertyName("sorm_kodu")]
        public string? SormKodu { get; set; }

        [JsonPropertyName("proje_kodu")]
        public string? ProjeKodu { get; set; }

        [JsonPropertyName("vade")]
        public DateTime? Vade { get; set; }

        [JsonPropertyName("referans")]
        public string? Referans { get; set; }

        [JsonPropertyName("grup")]
        public int? Grup { get; set; }
    }
}
