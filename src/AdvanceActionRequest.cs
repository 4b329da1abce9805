/*
 * Carries an action name and a list of advance rows. Each property binds to the exact JSON key in
 * its attribute, so renaming a C# property does not change the key it reads.
 */
using System.Text.Json.Serialization;

namespace alvatix
{
    public class AdvanceActionRequest
    {
        [JsonPropertyName("action")]
        public string? Action { get; set; }

        /// <summary>
        /// Starts as an empty list, so a body without "data" can still be looped over. An explicit
        /// JSON null replaces it with null.
        /// </summary>
        [JsonPropertyName("data")]
        public List<AdvanceActionItem> Data { get; set; } = new();
    }

    public class AdvanceActionItem
    {
        [JsonPropertyName("guid")]
        public string? Guid { get; set; }

        [JsonPropertyName("cari_personel_kodu")]
        public string? CariPersonelKodu { get; set; }

        [JsonPropertyName("ay")]
        public string? Ay { get; set; }

        [JsonPropertyName("personel_maili")]
        public string? PersonelMaili { get; set; }

        [JsonPropertyName("adi_soyadi")]
        public string? AdiSoyadi { get; set; }

        [JsonPropertyName("grup")]
        public string? Grup { get; set; }

        /// <summary>
        /// Nullable, so an omitted amount stays null and is not read as 0.
        /// </summary>
        [JsonPropertyName("talep_edilen_avans")]
        public double? TalepEdilenAvans { get; set; }

        [JsonPropertyName("aciklama")]
        public string? Aciklama { get; set; }

        [JsonPropertyName("ilk_kayit_tarihi")]
        public DateTime? IlkKayitTarihi { get; set; }
    }
}
