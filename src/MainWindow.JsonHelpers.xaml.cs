/*
 * Holds shared helpers for the main window: a check of whether a session token may use a requested
 * company database, static regexes, lookup tables and a shared HTTP client, and functions that
 * turn JSON values into dates, text, integers and plain objects. The JSON helpers are static and
 * return fallbacks such as empty strings, null or today's date instead of throwing on missing or
 * odd values. A form-designer dispatcher maps action names and payload fields onto service calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Data.SqlClient;
using Serilog;

namespace alvatix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// An empty or blank database name, or one equal to the base connection's catalog (compared
        /// case-insensitively), is allowed without a query. Any other name needs an active,
        /// unexpired token row joined to a user-company row for that database. If the user-company
        /// table does not exist, the query yields 0 and access is denied.
        /// </summary>
        private async Task<bool> IsCompanyAllowedAsync(string sessionToken, string requestedDb)
        {
            if (string.IsNullOrWhiteSpace(requestedDb)) return true;
            try
            {
                var baseConnStr = CreateConnectionString(null);
                var b = new SqlConnectionStringBuilder(baseConnStr);
                if (string.Equals(b.InitialCatalog, requestedDb, StringComparison.OrdinalIgnoreCase)) return true;
                using var conn = new SqlConnection(baseConnStr);
                await conn.OpenAsync().ConfigureAwait(false);
                // Token and database go in as parameters, not text, so neither can change the SQL.
                using var cmd = new SqlCommand(@"
IF OBJECT_ID('CALDEVAN_kullanici_firmalar','U') IS NULL SELECT CAST(0 AS INT)
ELSE SELECT COUNT(1)
FROM CALDEVAN_tokens t
JOIN CALDEVAN_kullanici_firmalar f ON f.kullanici_id=t.user_id
WHERE t.token=@token AND t.durum=1 AND t.expires>=GETDATE() AND f.firma_db=@db", conn);
                cmd.Parameters.AddWithValue("@token", sessionToken);
                cmd.Parameters.AddWithValue("@db", requestedDb);
                // ExecuteScalarAsync gets the single value from whichever SELECT branch ran.
                var n = Convert.ToInt32(await cmd.ExecuteScalarAsync().ConfigureAwait(false));
                return n > 0;
            }
            catch (Exception ex)
            {
                // Any failure, such as no connection or a missing token table, is logged and
                // denies access.
                Log.Warning(ex, "Firma erişim doğrulaması başarısız (db={Db})", requestedDb);
                return false;
            }
        }

        private static readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// Turkish culture is the second parse attempt in GetDateProperty, after the invariant
        /// culture.
        /// </summary>
        private static readonly CultureInfo Tr = new CultureInfo("tr-TR");

        /// <summary>
        /// Not anchored, so it finds an address inside longer text, and it needs a final label of
        /// at least two letters.
        /// </summary>
        private static readonly Regex _userEmailRx = new Regex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}", RegexOptions.Compiled);
        /// <summary>
        /// Captures the shortest text between the person emoji and the next middle dot, with
        /// surrounding whitespace left outside the group.
        /// </summary>
        private static readonly Regex _userTagRx = new Regex(@"👤\s*(.+?)\s*·", RegexOptions.Compiled);

        /// <summary>
        /// Group 1 keeps a secret-like JSON key, its colon and spacing, and group 2 is its quoted
        /// string or bare digits. A replacement can then swap only the value. Key names match
        /// regardless of case.
        /// </summary>
        private static readonly Regex _secretRedactRx = new Regex(
            "(\"(?:password|passwd|sifre|sifre_tekrar|pass|token|session_token|refresh_token|api_key|apikey|authorization)\"\\s*:\\s*)(\"[^\"]*\"|\\d+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly TimeSpan CerceveZamanAsimi = TimeSpan.FromSeconds(90);

        /// <summary>
        /// Table names are checked by prefix here and by exact, case-insensitive name in the set
        /// below.
        /// </summary>
        private static readonly string[] _veriEsitleIzinliOnekler =
        {
            "CALDEVAN_gorev", "CALDEVAN_istak", "CALDEVAN_ziyaret", "CALDEVAN_aktivite"
        };

        private static readonly HashSet<string> _veriEsitleIzinliTablolar =
            new(StringComparer.OrdinalIgnoreCase)
            {
                "CALDEVAN_musteri_v2",
                "CALDEVAN_yetkiler",
                "CALDEVAN_firma_yetkileri",
                "CALDEVAN_menu_yetkileri", "CALDEVAN_menu_yetki", "CALDEVAN_menu_yetki_v2",
                "CALDEVAN_isler_yorum",
                "CALDEVAN_is_tipleri", "CALDEVAN_is_turleri", "CALDEVAN_is_cagri_turleri",
                "CALDEVAN_asama_tanimlari", "CALDEVAN_ulasim_araclari", "CALDEVAN_hedef_tanimlari",
                "istak", "isler_yorum", "is_tipleri", "is_turleri", "cagri_turleri",
                "asama_tanimlari", "ulasim_araclari", "hedef_tanimlari"
            };

        /// <summary>
        /// Both menu-table variants are also in the allowed set, and this map points each to a
        /// single target table.
        /// </summary>
        private static readonly Dictionary<string, string> _veriEsitleTabloEslemesi =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["CALDEVAN_menu_yetki"] = "CALDEVAN_menu_yetkileri",
                ["CALDEVAN_menu_yetki_v2"] = "CALDEVAN_menu_yetkileri"
            };

        /// <summary>
        /// Names are tried in order. A property that is missing, blank or unparseable in both
        /// cultures moves on to the next name, and null means none succeeded.
        /// </summary>
        internal static DateTime? GetDateProperty(JsonElement root, params string[] names)
        {
            foreach (var x in names)
            {
                if (root.TryGetProperty(x, out var v))
                {
                    var s = v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString();
                    if (string.IsNullOrWhiteSpace(s)) continue;
                    if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var d1))
                        return d1;
                    if (DateTime.TryParse(s, Tr, DateTimeStyles.AssumeLocal, out var d2))
                        return d2;
                }
            }
            return null;
        }

        private sealed class SyncUser
        {
            public bool ServerActive;
            public bool EffectiveActive;
            public string TamAd = "";
            public string Eposta = "";
            public string Sifre = "";
            public string Tel = "";
        }

        /// <summary>
        /// Each tab, CR or LF becomes one space, so "a\r\nb" becomes "a  b" with two spaces. Null
        /// gives "".
        /// </summary>
        internal static string ToSingleLine(string s)
        {
            return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }

        /// <summary>
        /// Progress state for a multi-part data sync. It holds totals, rows per table, and
        /// case-insensitive sets of tables cleared, skipped and mapped. Both timestamps start at
        /// construction time in UTC.
        /// </summary>
        private sealed class VeriEsitleDurumu
        {
            public int ToplamSatir;
            public int ParcaSayisi;
            public string Firma = "";
            public readonly Dictionary<string, int> TabloSatir =
                new(StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<string> Temizlenen =
                new(StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<string> AtlananTablolar =
                new(StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<string> EslenenTablolar =
                new(StringComparer.OrdinalIgnoreCase);
            public DateTime BaslangicUtc = DateTime.UtcNow;
            public DateTime SonHareketUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// A string is parsed first with the invariant culture, then with the current culture. A
        /// number counts as Unix milliseconds, so 1000 gives one second past the epoch in local
        /// time.
        /// </summary>
        internal static DateTime ParseJsonDate(JsonElement el)
        {
            try
            {
                if (el.ValueKind == JsonValueKind.String)
                {
                    var s = el.GetString();
                    if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
                    if (DateTime.TryParse(s, out d)) return d;
                }
                if (el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var ms))
                    return DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;
            }
            catch { }
            // An unparseable value, another kind, or an out-of-range number caught above all end
            // here. The caller cannot tell this fallback from a real value for today.
            return DateTime.Today;
        }

        /// <summary>
        /// A non-object element or a missing property gives "". Numbers, arrays and objects come
        /// back as their JSON text.
        /// </summary>
        internal static string GetPropertyText(JsonElement el, string ad)
        {
            if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(ad, out var v)) return "";
            return v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : v.ToString();
        }

        internal static object? ToPlainValue(JsonElement v)
        {
            switch (v.ValueKind)
            {
                case JsonValueKind.String: return v.GetString();
                // Whole numbers that fit in a long are boxed as long, so 42 gives 42L and 2.5
                // gives a double.
                case JsonValueKind.Number: return v.TryGetInt64(out var l) ? (object)l : v.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.Null: return null;
                // Objects and arrays are returned as raw JSON text, not converted recursively.
                default: return v.GetRawText();
            }
        }

        internal static Dictionary<string, object?> JsonObjectToDictionary(JsonElement obj)
        {
            var d = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            if (obj.ValueKind != JsonValueKind.Object) return d;

            // Keys ignore case, so a later property named "ID" overwrites an earlier "id".
            foreach (var p in obj.EnumerateObject())
                d[p.Name] = ToPlainValue(p.Value);

            return d;
        }

        /// <summary>
        /// obj must be a JSON object. Numbers must fit in Int32, so 3.5 fails. Strings use
        /// NumberStyles.Integer, so " -7 " gives -7. value stays -1 whenever the method returns
        /// false.
        /// </summary>
        internal static bool TryGetInt(JsonElement obj, string name, out int value)
        {
            value = -1;
            if (!obj.TryGetProperty(name, out var el)) return false;
            if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var i))
            {
                value = i;
                return true;
            }
            if (el.ValueKind == JsonValueKind.String &&
                int.TryParse(el.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var j))
            {
                value = j;
                return true;
            }
            return false;
        }

        private async Task<object> HandleFormDesignerAction(MikroV16Service service, string action, JsonElement payload)
        {
            // Returns "" for a missing key, and expects a string or null value when the key is
            // present.
            string PayloadText(string k)
            {
                if (!payload.TryGetProperty(k, out var el)) return "";
                return el.GetString() ?? "";
            }

            // Each action awaits one service call and returns its result as object. Unknown names
            // get an anonymous error object with type and message instead of an exception.
            return action switch
            {
                "get_tables" => await service.FormDesignerGetTablesAsync().ConfigureAwait(false),
                "get_columns" => await service.FormDesignerGetColumnsAsync(PayloadText("table")).ConfigureAwait(false),
                "execute_query" => await service.FormDesignerExecuteQueryAsync(PayloadText("sql"), PayloadText("alias")).ConfigureAwait(false),
                "save_template" => await service.FormDesignerSaveTemplateAsync(PayloadText("name"), PayloadText("evrak"), PayloadText("schema")).ConfigureAwait(false),
                "load_template" => await service.FormDesignerLoadTemplateAsync(PayloadText("file")).ConfigureAwait(false),
                "list_templates" => await service.FormDesignerListTemplatesAsync().ConfigureAwait(false),
                "delete_template" => await service.FormDesignerDeleteTemplateAsync(PayloadText("file")).ConfigureAwait(false),
                _ => new { type = "error", message = "Bilinmeyen form designer aksiyonu: " + action }
            };
        }
    }
}
