/*
 * Holds a date range and a status number for an advance list. None of the three is nullable, so
 * omitted keys leave DateTime.MinValue, DateTime.MinValue and 0.
 */
using System.Text.Json.Serialization;

namespace alvatix
{
    public class AdvanceListRequest
    {
        [JsonPropertyName("ilk_tarih")]
        public DateTime IlkTarih { get; set; }

        [JsonPropertyName("son_tarih")]
        public DateTime SonTarih { get; set; }

        [JsonPropertyName("avans_durumu")]
        public int AvansDurumu { get; set; }
    }
}
