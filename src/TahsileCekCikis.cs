/*
 * Shapes a two-part request body whose formData header names a banka object instead of cari and
 * sorumlu. The gridData rows are TahsileCekCikisGridItem. The wrapper objects for doviz and
 * sorumlulukMerkezi follow the same pattern as the other header types, but as separate classes.
 */
using System.Text.Json.Serialization;

namespace alvatix
{
    public class TahsileCekCikisRequest
    {
        [JsonPropertyName("formData")]
        public TahsileCekCikisFormData? FormData { get; set; }

        [JsonPropertyName("gridData")]
        public List<TahsileCekCikisGridItem>? GridData { get; set; }
    }

    public class TahsileCekCikisFormData
    {
        [JsonPropertyName("seriSira")]
        public SeriSira? SeriSira { get; set; }

        [JsonPropertyName("tarih")]
        public DateData? Tarih { get; set; }

        [JsonPropertyName("belge_no")]
        public BelgeNoData? BelgeNo { get; set; }

        [JsonPropertyName("belge_tarihi")]
        public BelgeTarihiData? BelgeTarihi { get; set; }

        [JsonPropertyName("banka")]
        public BankaData? Banka { get; set; }

        [JsonPropertyName("doviz")]
        public TahsileCekCikisDovizData? Doviz { get; set; }

        [JsonPropertyName("sorumlulukMerkezi")]
        public TahsileCekCikisSormMerkData? SorumlulukMerkezi { get; set; }
    }

    public class TahsileCekCikisDovizData
    {
        /// <summary>
        /// Not nullable, so an omitted key and a sent 0 both read as 0.
        /// </summary>
        [JsonPropertyName("doviz")]
        public int Doviz { get; set; }

        /// <summary>
        /// Defaults to 1 when omitted. An explicit null throws because double is not nullable, and
        /// a sent 0 is kept as is.
        /// </summary>
        [JsonPropertyName("doviz_kuru")]
        public double DovizKuru { get; set; } = 1;
    }

    public class TahsileCekCikisSormMerkData
    {
        [JsonPropertyName("sorumlulukMerkezi")]
        public string? SorumlulukMerkezi { get; set; }
    }
}
