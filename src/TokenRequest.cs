/*
 * Links a user id to two token strings. An omitted "kullanici_id" reads as 0 because the int is
 * not nullable.
 */
using System.Text.Json.Serialization;

namespace alvatix
{
    public class TokenRequest
    {
        [JsonPropertyName("kullanici_id")]
        public int KullaniciId { get; set; }

        [JsonPropertyName("token")]
        public string? Token { get; set; }

        [JsonPropertyName("bildirimToken")]
        public string? BildirimToken { get; set; }
    }
}
