/*
 * Helpers for the transfer module's queries: they read values out of JSON, convert loose objects
 * to numbers or dates, and look up display names for users, accounts, personnel and stock or
 * service codes. Each lookup takes an open connection from the caller, drops blank and duplicate
 * keys, and returns early with an empty result before building SQL. The batched lookups pass their
 * keys through BuildInClause, which returns the placeholder list for the IN clause and fills the
 * same SqlParameter list that is then attached to the command. Most lookups catch their own errors
 * and fall back to zero, an empty string or an empty collection.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;

namespace alvatix
{
    public partial class TransferModuluService
    {
        // Türkçe karakter/emoji destekli substr (IndexOf/Substring değil StringInfo kullanıyoruz)
        private static string SubstrTs(string s, int len)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Length is counted in text elements, so a base character with its combining marks, or
            // an emoji built from several chars, counts as one and is never cut in half; a string
            // of 5 elements with len 3 keeps the first 3, and a string already within len comes
            // back unchanged.
            var info = new System.Globalization.StringInfo(s);
            return info.LengthInTextElements > len ? info.SubstringByTextElements(0, len) : s;
        }

        // Parametreli IN (params) sorgusu üretir; her eleman kendi değeriyle parametre olarak bağlanır, liste boşsa NULL parametre kullanılır
        private static string BuildInClause(string paramPrefix, IEnumerable<object> values, List<SqlParameter> targetParams)
        {
            // Each value gets its own numbered name, e.g. prefix "uid" with three values gives
            // "@uid0,@uid1,@uid2", and the same names are added to targetParams in the same order.
            var paramNames = new List<string>();
            int i = 0;
            foreach (var v in values)
            {
                var name = "@" + paramPrefix + (i++);
                paramNames.Add(name);
                targetParams.Add(new SqlParameter(name, v));
            }
            // With no values, a single NULL parameter is returned so the SQL still reads "IN
            // (@x_none)", which is valid syntax and matches no rows.
            if (paramNames.Count == 0)
            {
                targetParams.Add(new SqlParameter("@" + paramPrefix + "_none", DBNull.Value));
                return "@" + paramPrefix + "_none";
            }
            return string.Join(",", paramNames);
        }

        // ---------- Kullanıcı/config yardımcıları ----------

        private static async Task<int> GetGorebilecegiServisTuruAsync(SqlConnection conn, int kullaniciId)
        {
            // Non-positive ids skip the query and mean the default service type 0.
            if (kullaniciId <= 0) return 0;
            try
            {
                string sql = "SELECT TOP 1 veri FROM CALDEVAN_yetkiler WHERE kullanici_id=@uid AND durum=1";
                using var cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@uid", kullaniciId);
                var obj = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                if (obj != null && obj != DBNull.Value)
                {
                    using var json = JsonDocument.Parse(obj.ToString() ?? "{}");
                    // Expects a permissions object of the form {"TeknikServis": {"Servis": ...}};
                    // Servis may be a JSON number or a numeric string such as "3", and any other
                    // shape falls through to 0.
                    if (json.RootElement.TryGetProperty("TeknikServis", out var ts) && ts.ValueKind == JsonValueKind.Object &&
                        ts.TryGetProperty("Servis", out var gst))
                    {
                        // GetInt32 throws on a fractional number, and the catch below turns that
                        // into 0 as well.
                        if (gst.ValueKind == JsonValueKind.Number) return gst.GetInt32();
                        if (gst.ValueKind == JsonValueKind.String && int.TryParse(gst.GetString(), out int n)) return n;
                    }
                }
            }
            catch { /* sessizce kabul edilebilir */ }
            return 0;
        }

        private static async Task<List<string>> GetTarihFiltresizDurumlarAsync(SqlConnection conn)
        {
            var list = new List<string>();
            try
            {
                // Only the row with the highest id is read, so the most recently inserted company
                // configuration wins.
                string sql = "SELECT TOP 1 config_json FROM CALDEVAN_firma_yetkileri ORDER BY id DESC";
                using var cmd = new SqlCommand(sql, conn);
                var obj = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                if (obj != null && obj != DBNull.Value)
                {
                    using var json = JsonDocument.Parse(obj.ToString() ?? "{}");
                    if (json.RootElement.TryGetProperty("TeknikServis", out var ts) && ts.ValueKind == JsonValueKind.Object &&
                        ts.TryGetProperty("TarihFiltresizDurumlar", out var arr) && arr.ValueKind == JsonValueKind.Array)
                    {
                        // Each array item is turned into text with JsonValToStrTs in array order,
                        // so the caller gets a list of status values that are exempt from the date
                        // filter.
                        foreach (var item in arr.EnumerateArray())
                            list.Add(JsonValToStrTs(item));
                    }
                }
            }
            catch { /* config yok/bozuk: boş liste döner */ }
            return list;
        }

        // JSON'dan tarih okur; yoksa veya ayrıştırılamazsa fallbackToNow=true ise şu anı, aksi takdirde null
        private static DateTime? ToDateTimeTs(JsonElement obj, string field, bool fallbackToNow = true)
        {
            string s = GetStr(obj, field, "");
            // A missing or empty field and unparsable text are handled the same way: the current
            // local time is returned when fallbackToNow is true, null otherwise.
            if (string.IsNullOrEmpty(s)) return fallbackToNow ? DateTime.Now : null;
            // Parsing uses the invariant culture, so the result does not depend on the server's
            // regional date settings.
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                return d;
            return fallbackToNow ? DateTime.Now : null;
        }

        internal static double NumOrDefaultTs(JsonElement obj, string field, double def)
        {
            string s = GetStr(obj, field, "");
            // NumberStyles.Any with the invariant culture accepts text such as "1,234.5" as
            // 1234.5; a parsed value of exactly 0 is treated like a missing or unparsable one, so
            // "0" also yields def.
            if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) && d != 0)
                return d;
            return def;
        }

        private static object NullableStrTs(JsonElement obj, string field)
        {
            // A missing field, a JSON null and a non-object input all give a real null rather than
            // an empty string, so callers can tell that the value was absent.
            if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(field, out var v) || v.ValueKind == JsonValueKind.Null || v.ValueKind == JsonValueKind.Undefined)
                return null;
            return JsonValToStrTs(v);
        }

        // PHP truthiness: false/null/0/""/"0" false; true/dizi/nesne true (PHP'de dizi truthy)
        internal static bool IsJsTruthyTs(JsonElement el)
        {
            switch (el.ValueKind)
            {
                case JsonValueKind.Undefined:
                case JsonValueKind.False:
                case JsonValueKind.Null:
                    return false;
                case JsonValueKind.Object:
                case JsonValueKind.Array:
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.String:
                    // An empty string and the string "0" are treated as false.
                    { var sv = el.GetString(); return !string.IsNullOrEmpty(sv) && sv != "0"; }
                case JsonValueKind.Number:
                    // Only a raw number text of exactly "0" is false, so 0.0 or -0 written that
                    // way count as true.
                    return el.GetRawText() != "0";
                default:
                    return true;
            }
        }

        // Atanan kişi listesini normalize eder; id hem object içinde hem de düz olarak gelebilir (id || a veya a doğrudan)
        internal static List<string> NormalizeAssigneesTs(JsonElement servis)
        {
            var list = new List<string>();
            // servis must be a JSON object, since TryGetProperty throws on other value kinds; a
            // missing or non-array assigneeIds gives an empty list.
            if (!servis.TryGetProperty("assigneeIds", out var arr) || arr.ValueKind != JsonValueKind.Array) return list;
            foreach (var a in arr.EnumerateArray())
            {
                string id;
                // Entries may be plain ids (5 or "5") or objects carrying an id ({"id": 5}); an
                // object without "id" is converted as a whole, and entries that convert to empty
                // text are dropped.
                if (a.ValueKind == JsonValueKind.Object && a.TryGetProperty("id", out var id2))
                    id = JsonValToStrTs(id2);
                else
                    id = JsonValToStrTs(a);
                if (!string.IsNullOrEmpty(id)) list.Add(id);
            }
            return list;
        }

        private static async Task<(string name, string avatar)> GetKullaniciAdiAvatarAsync(SqlConnection conn, int kullaniciId)
        {
            string name = "", resim = null;
            try
            {
                string sql = "SELECT tamad, resim FROM CALDEVAN_kullanicilar WHERE id=@id";
                using var cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@id", kullaniciId);
                using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                if (await rd.ReadAsync().ConfigureAwait(false))
                {
                    // If the user row is missing or the query fails, the name stays empty and the
                    // picture stays null, which leads to the default avatar below.
                    name = rd["tamad"] == DBNull.Value ? "" : rd["tamad"].ToString() ?? "";
                    resim = rd["resim"] == DBNull.Value ? null : rd["resim"].ToString();
                }
            }
            catch { /* okunamazsa varsayılan avatar kullanılır */ }
            string avatar;
            // Stored paths that contain "assets/" are relative and get the file host prefixed, any
            // other non-empty value is used as it is, and an empty value gets the default avatar
            // image.
            if (!string.IsNullOrEmpty(resim) && resim.Contains("assets/"))
                avatar = "https://files.example/" + resim;
            else if (!string.IsNullOrEmpty(resim))
                avatar = resim;
            else
                avatar = "https://files.example/assets/user-img/Diversity_Avatar_Boy_10.svg";
            return (name, avatar);
        }

        private static async Task<Dictionary<int, string>> GetKullaniciAdlariAsync(SqlConnection conn, List<int> ids)
        {
            var map = new Dictionary<int, string>();
            var validIds = new List<int>();
            // Zero, negative and repeated ids are dropped before the query; ids with no matching
            // user are simply absent from the returned map.
            foreach (var id in ids) if (id > 0 && !validIds.Contains(id)) validIds.Add(id);
            if (validIds.Count == 0) return map;

            var p = new List<SqlParameter>();
            // Ids are boxed to object because BuildInClause takes IEnumerable<object>.
            string inClause = BuildInClause("uid", validIds.ConvertAll(i => (object)i), p);
            string sql = "SELECT id, tamad FROM CALDEVAN_kullanicilar WHERE id IN (" + inClause + ")";
            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddRange(p.ToArray());
            using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await rd.ReadAsync().ConfigureAwait(false))
            {
                int key = Convert.ToInt32(rd["id"]);
                map[key] = rd["tamad"] == DBNull.Value ? "" : (rd["tamad"]?.ToString() ?? "");
            }
            return map;
        }

        private static async Task<string> GetPersonelKoduAsync(SqlConnection conn, int kullaniciId)
        {
            // Unlike most lookups here, query errors are not caught and reach the caller; only a
            // non-positive id or a NULL or missing code gives "".
            if (kullaniciId <= 0) return "";
            string sql = "SELECT personel_kodu FROM CALDEVAN_kullanicilar WHERE id=@id";
            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@id", kullaniciId);
            var obj = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
            return obj != null && obj != DBNull.Value ? (obj.ToString() ?? "") : "";
        }

        private static async Task<Dictionary<string, string>> GetCariUnvanlariAsync(SqlConnection conn, List<string> cariKodlar)
        {
            var map = new Dictionary<string, string>();
            var distinctKodlar = new List<string>();
            // Empty codes are skipped and repeats are kept once, in first-seen order.
            foreach (var k in cariKodlar) if (!string.IsNullOrEmpty(k) && !distinctKodlar.Contains(k)) distinctKodlar.Add(k);
            if (distinctKodlar.Count == 0) return map;

            var p = new List<SqlParameter>();
            string inClause = BuildInClause("ck", distinctKodlar.ConvertAll(i => (object)i), p);
            string sql = "SELECT cari_kod, cari_unvan1, cari_unvan2 FROM CARI_HESAPLAR WHERE cari_kod IN (" + inClause + ")";
            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddRange(p.ToArray());
            using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await rd.ReadAsync().ConfigureAwait(false))
            {
                string key = rd["cari_kod"] == DBNull.Value ? "" : (rd["cari_kod"]?.ToString() ?? "");
                string ua1 = rd["cari_unvan1"] == DBNull.Value ? "" : (rd["cari_unvan1"]?.ToString() ?? "");
                string ua2 = rd["cari_unvan2"] == DBNull.Value ? "" : (rd["cari_unvan2"]?.ToString() ?? "");
                // Boş olmayan ünvan parçaları boşlukla birleştirilir
                var parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(ua1)) parts.Add(ua1);
                if (!string.IsNullOrWhiteSpace(ua2)) parts.Add(ua2);
                // A row with titles "ABC" and "Ltd" maps to "ABC Ltd"; if only one part is
                // non-blank it is used alone, and if both are blank the code maps to "".
                map[key] = string.Join(" ", parts);
            }
            return map;
        }

        // Atanan kişi: personel kodu varsa trim edilmiş string, yoksa kullanıcı id (int)
        private static async Task<Dictionary<int, List<object>>> GetAtananByIsAsync(SqlConnection conn, List<int> ids)
        {
            var map = new Dictionary<int, List<object>>();
            // Ids are not deduplicated or filtered here, unlike the other lookups; every id passed
            // becomes its own parameter, so long lists are read in chunks under the server's limit.
            if (ids.Count == 0) return map;
            // For example, 4500 ids are queried as 2000, 2000 and 500 through recursive calls, and
            // each chunk's map is merged into this one.
            if (ids.Count > 2000)
            {
                foreach (var idChunk in ids.Chunk(2000))
                    foreach (var kv in await GetAtananByIsAsync(conn, idChunk.ToList()).ConfigureAwait(false)) map[kv.Key] = kv.Value;
                return map;
            }
            var p = new List<SqlParameter>();
            string inClause = BuildInClause("aid", ids.ConvertAll(i => (object)i), p);
            string sql = "SELECT is_id, kullanici_id, personel_kodu FROM CALDEVAN_transfer_kullanici WHERE is_id IN (" + inClause + ")";
            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddRange(p.ToArray());
            using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await rd.ReadAsync().ConfigureAwait(false))
            {
                int isId = Convert.ToInt32(rd["is_id"]);
                string pk = rd["personel_kodu"] == DBNull.Value ? "" : (rd["personel_kodu"]?.ToString() ?? "");
                // An assignee with personnel code " P01 " is stored as the string "P01", while one
                // without a code is stored as its int user id, so one job's list can hold both
                // types.
                object val = !string.IsNullOrWhiteSpace(pk) ? (object)pk.Trim() : Convert.ToInt32(rd["kullanici_id"]);
                // One job can have several assignee rows, so values are collected per is_id in the
                // order the reader returns them.
                if (!map.TryGetValue(isId, out var list))
                {
                    list = new List<object>();
                    map[isId] = list;
                }
                list.Add(val);
            }
            return map;
        }

        private static async Task<Dictionary<string, string>> GetPersonelAdlariAsync(SqlConnection conn, List<string> kodlar)
        {
            var map = new Dictionary<string, string>();
            var validKodlar = new List<string>();
            // Codes are trimmed before deduplication, so " P01" and "P01" become a single
            // parameter.
            foreach (var k in kodlar) if (!string.IsNullOrWhiteSpace(k))
            {
                string t = k.Trim();
                if (!validKodlar.Contains(t)) validKodlar.Add(t);
            }
            if (validKodlar.Count == 0) return map;

            var p = new List<SqlParameter>();
            string inClause = BuildInClause("pk", validKodlar.ConvertAll(i => (object)i), p);
            // The database joins first name and surname and trims the result, so a person with
            // only a first name maps to that name with no trailing space.
            string sql = "SELECT cari_per_kod, RTRIM(LTRIM(ISNULL(cari_per_adi,'') + ' ' + ISNULL(cari_per_soyadi,''))) AS tamad FROM CARI_PERSONEL_TANIMLARI WHERE cari_per_kod IN (" + inClause + ")";
            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddRange(p.ToArray());
            using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await rd.ReadAsync().ConfigureAwait(false))
            {
                string key = rd["cari_per_kod"] == DBNull.Value ? "" : (rd["cari_per_kod"]?.ToString() ?? "");
                map[key] = rd["tamad"] == DBNull.Value ? "" : (rd["tamad"]?.ToString() ?? "");
            }
            return map;
        }

        // type 'stok' → STOKLAR, 'hizmet' → HIZMET_HESAPLARI. Boşları atla, başarısız olursa sessizce geç
        private static async Task<Dictionary<string, string>> GetVerilenHizmetAdlariAsync(SqlConnection conn, List<(string type, string code)> rows)
        {
            var map = new Dictionary<string, string>();
            var stokKodlar = new List<string>();
            // Only rows typed exactly "stok" or "hizmet" are used; any other type and empty codes
            // are ignored.
            foreach (var r in rows) if (r.type == "stok" && !string.IsNullOrEmpty(r.code) && !stokKodlar.Contains(r.code)) stokKodlar.Add(r.code);
            var hizmetKodlar = new List<string>();
            foreach (var r in rows) if (r.type == "hizmet" && !string.IsNullOrEmpty(r.code) && !hizmetKodlar.Contains(r.code)) hizmetKodlar.Add(r.code);
            if (stokKodlar.Count == 0 && hizmetKodlar.Count == 0) return map;

            // Both queries share one try block, so if the service query fails, the stock names
            // read before it stay in the map.
            try
            {
                if (stokKodlar.Count > 0)
                {
                    var p = new List<SqlParameter>();
                    string inClause = BuildInClause("sk", stokKodlar.ConvertAll(i => (object)i), p);
                    string sql = "SELECT sto_kod, sto_isim FROM STOKLAR WHERE sto_kod IN (" + inClause + ")";
                    using var cmd = new SqlCommand(sql, conn);
                    cmd.Parameters.AddRange(p.ToArray());
                    using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                    while (await rd.ReadAsync().ConfigureAwait(false))
                    {
                        string key = rd["sto_kod"] == DBNull.Value ? "" : (rd["sto_kod"]?.ToString() ?? "");
                        // Keys are prefixed with the row type, so a stock code and a service code
                        // with the same text cannot overwrite each other; callers look up "stok:"
                        // + code or "hizmet:" + code.
                        map["stok:" + key] = rd["sto_isim"] == DBNull.Value ? "" : (rd["sto_isim"]?.ToString() ?? "");
                    }
                }
                if (hizmetKodlar.Count > 0)
                {
                    var p = new List<SqlParameter>();
                    string inClause = BuildInClause("hk", hizmetKodlar.ConvertAll(i => (object)i), p);
                    string sql = "SELECT hiz_kod, hiz_isim FROM HIZMET_HESAPLARI WHERE hiz_kod IN (" + inClause + ")";
                    using var cmd = new SqlCommand(sql, conn);
                    cmd.Parameters.AddRange(p.ToArray());
                    using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                    while (await rd.ReadAsync().ConfigureAwait(false))
                    {
                        string key = rd["hiz_kod"] == DBNull.Value ? "" : (rd["hiz_kod"]?.ToString() ?? "");
                        map["hizmet:" + key] = rd["hiz_isim"] == DBNull.Value ? "" : (rd["hiz_isim"]?.ToString() ?? "");
                    }
                }
            }
            catch { /* hizmet adı/stok adı alınamazsa sessizce geç */ }
            return map;
        }

        // İki tarih arasındaki farkı "gün, saat, dakika" olarak verir; biri boşsa veya çevrilemezse boş string döner
        internal static string TarihFarkiTs(object baslangic, object bitis)
        {
            // Either value missing gives an empty string, and so does any value Convert.ToDateTime
            // cannot handle.
            if (baslangic == null || bitis == null) return "";
            DateTime bas, bit;
            try { bas = Convert.ToDateTime(baslangic); bit = Convert.ToDateTime(bitis); }
            catch { return ""; }
            // The difference is taken as absolute whole minutes, so the order of the two dates
            // does not matter and leftover seconds are dropped.
            long tm = (long)Math.Floor(Math.Abs((bit - bas).TotalMilliseconds) / 60000.0);
            // Example: 1 day, 2 hours, 30 minutes and 45 seconds gives tm = 1590, so gun = 1, sa =
            // 150 / 60 = 2 and dk = 1590 % 60 = 30, returned as "1 gün, 2 saat, 30 dakika".
            long gun = tm / 1440; long sa = (tm % 1440) / 60; long dk = tm % 60;
            var parcalar = new List<string>();
            // Zero parts are left out, so exactly two days gives "2 gün", and a gap under one
            // minute gives an empty string.
            if (gun > 0) parcalar.Add($"{gun} gün");
            if (sa > 0) parcalar.Add($"{sa} saat");
            if (dk > 0) parcalar.Add($"{dk} dakika");
            return string.Join(", ", parcalar);
        }

        // Değeri int'e çevirir; null veya dönüşemezse 0
        private static int RIntFromObj(object v)
        {
            if (v == null) return 0;
            // DBNull and non-numeric text fail the conversion and yield 0; doubles are rounded
            // rather than truncated, e.g. 12.7 gives 13.
            try { return Convert.ToInt32(v); } catch { return 0; }
        }
        // Değeri double'a çevirir; null veya dönüşemezse 0
        private static double RNumFromObj(object v)
        {
            if (v == null) return 0;
            // Text such as "12.5" is converted using the current culture's number format; anything
            // that cannot be converted gives 0.
            try { return Convert.ToDouble(v); } catch { return 0; }
        }

        // Insert sonucunun status alanı "success" değilse message (yoksa "bilinmeyen hata") ile hata fırlatır
        private static void ThrowIfInsertFailed(object result, string baglam)
        {
            // The result is read by reflection, so any object with public status and message
            // properties works, such as an anonymous type; a null result, or one without status,
            // counts as a failure.
            string status = result?.GetType().GetProperty("status")?.GetValue(result)?.ToString();
            if (status != "success")
            {
                string mesaj = result?.GetType().GetProperty("message")?.GetValue(result)?.ToString() ?? "bilinmeyen hata";
                // The message starts with the caller's context, e.g. baglam "Kayıt" and message
                // "x" give "Kayıt: x".
                throw new Exception(baglam + ": " + mesaj);
            }
        }
    }
}
