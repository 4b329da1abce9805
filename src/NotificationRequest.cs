/*
 * Pairs a notification id and a user id with a platform string that stays "web" when the JSON
 * omits it.
 */
using System.Text.Json.Serialization;

namespace alvatix
{
    public class NotificationRequest
    {
        [JsonPropertyName("bildirim_id")]
        public int BildirimId { get; set; }

        [JsonPropertyName("kullanici_id")]
        public int KullaniciId { get; set; }

        [JsonPropertyName("platform")]
        public string Platform { get; set; } = "web";
    }
}
