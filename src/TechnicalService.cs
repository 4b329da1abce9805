/*
 * Reads service records from SQL Server into anonymous objects for JSON output, and holds helpers
 * shared with the rest of the partial class. Each public query opens and disposes its own
 * connection built from the stored connection string. The async helpers instead run on an open
 * connection passed in by the caller, catch their own exceptions and return fixed fallback values.
 * The paired extractors read a named field from a JsonElement payload or a SqlDataReader row, and
 * give the caller's default when the value is missing, null, empty or unparsable.
 */
#pragma warning disable
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace alvatix
{
    public partial class TechnicalService
    {
        private readonly string _connectionString;

        /// <summary>
        /// Only stores the string; nothing connects until a query method runs.
        /// </summary>
        public TechnicalService(string connectionString)
        {
            _connectionString = connectionString;
        }

        public async Task<object> GetServicesAsync(JsonElement payload)
        {
            using (var conn = new SqlConnection(_connectionString))
            {
                await conn.OpenAsync();
                
                string whereClause = "WHERE 1=1";
                
                // whereClause is always "WHERE 1=1" here, so every row of the joined query comes
                // back, highest id first. The LEFT JOINs keep records that have no matching user,
                // account or status row; those name columns then come back NULL.
                string sql = $@"
                SELECT i.*, u.tamad as sorumlusu_ad,
                       c.cari_unvan1 + ' ' + ISNULL(c.cari_unvan2, '') as musteri_ad,
                       d.durum_adi
                FROM CALDEVAN_istak i
                LEFT JOIN CALDEVAN_kullanicilar u ON u.id = i.sorumlusu
                LEFT JOIN CARI_HESAPLAR c ON c.cari_kod = i.musteri
                LEFT JOIN CALDEVAN_is_durumlari d ON d.id = i.durum
                {whereClause} ORDER BY i.id DESC";

                var list = new List<object>();
                using (var cmd = new SqlCommand(sql, conn))
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // NULL string columns become "" because DBNull's ToString is empty.
                        // Non-string columns such as id, durum and the dates are passed through as
                        // read, so a NULL there stays DBNull.
                        list.Add(new {
                            id = reader["id"],
                            tarih = reader["tarih"],
                            musteri = reader["musteri"]?.ToString(),
                            musteri_ad = reader["musteri_ad"]?.ToString(),
                            sorumlusu_ad = reader["sorumlusu_ad"]?.ToString(),
                            yapilacak_is = reader["yapilacak_is"]?.ToString(),
                            durum = reader["durum"],
                            durum_adi = reader["durum_adi"]?.ToString(),
                            talep_tarihi = reader["talep_tarihi"],
                            termin_tarihi = reader["termin_tarihi"]
                        });
                    }
                }
                return list;
            }
        }

        /// <summary>
        /// Returns an object whose status property is "success" or "error"; GetResultStatusTs reads
        /// that property back.
        /// </summary>
        public async Task<object> GetServiceDetailsAsync(int id)
        {
            using (var conn = new SqlConnection(_connectionString))
            {
                await conn.OpenAsync();
                
                string sql = @"
                SELECT i.*, u.tamad as sorumlusu_ad,
                       c.cari_unvan1 + ' ' + ISNULL(c.cari_unvan2, '') as musteri_ad
                FROM CALDEVAN_istak i
                LEFT JOIN CALDEVAN_kullanicilar u ON u.id = i.sorumlusu
                LEFT JOIN CARI_HESAPLAR c ON c.cari_kod = i.musteri
                WHERE i.id = @id";
                
                using (var cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        // Only the first matching row is read.
                        if (await reader.ReadAsync())
                        {
                            // The assigneeIds and comments lists inside servis stay empty. The
                            // filled lists are returned beside servis at the top level.
                            var servis = new {
                                id = reader["id"],
                                tarih = reader["tarih"],
                                son_tarih = reader["son_tarih"],
                                talep_tarihi = reader["talep_tarihi"],
                                termin_tarihi = reader["termin_tarihi"],
                                musteri = reader["musteri"]?.ToString(),
                                musteri_ad = reader["musteri_ad"]?.ToString(),
                                yapilacak_is = reader["yapilacak_is"]?.ToString(),
                                guncel_durum = reader["guncel_durum"]?.ToString(),
                                sonuc = reader["sonuc"]?.ToString(),
                                sorumlusu = reader["sorumlusu"],
                                durum = reader["durum"],
                                is_tipi = reader["is_tipi"],
                                is_turu = reader["is_turu"],
                                cagri = reader["cagri"],
                                arayan = reader["arayan"]?.ToString(),
                                irtibat = reader["irtibat"]?.ToString(),
                                arac = reader["arac"],
                                sormMerk = reader["sormMerk"],
                                km = reader["km"],
                                assigneeIds = new List<int>(),
                                comments = new List<object>()
                            };
                            // The reader has to be closed before the next command runs on the same
                            // connection, because a SqlConnection without multiple active result
                            // sets allows only one open reader at a time.
                            reader.Close();
                            
                            // Fetch assignees
                            var assignees = new List<int>();
                            // Each row of this link table adds one user id. A NULL kullanici_id
                            // would make GetInt32 throw.
                            using (var cmdA = new SqlCommand("SELECT kullanici_id FROM CALDEVAN_istak_kullanici WHERE is_id = @id", conn)) {
                                cmdA.Parameters.AddWithValue("@id", id);
                                using (var readerA = await cmdA.ExecuteReaderAsync()) {
                                    while(await readerA.ReadAsync()) assignees.Add(readerA.GetInt32(0));
                                }
                            }
                            
                            // Fetch comments
                            var comments = new List<object>();
                            // The inner JOIN leaves out comments whose user row is missing. The
                            // rest come newest first.
                            using (var cmdC = new SqlCommand(@"
                    SELECT y.*, u.tamad 
                    FROM CALDEVAN_isler_yorum y 
                    JOIN CALDEVAN_kullanicilar u ON u.id = y.kullanici_id 
                    WHERE y.is_id = @id ORDER BY y.tarih DESC", conn)) {
                                cmdC.Parameters.AddWithValue("@id", id);
                                using (var readerC = await cmdC.ExecuteReaderAsync()) {
                                    // The comment text is taken from the yorumlar column and
                                    // exposed as yorum, with the author's name nested under
                                    // kullanici.
                                    while(await readerC.ReadAsync()) comments.Add(new {
                                        id = readerC["id"],
                                        yorum = readerC["yorumlar"]?.ToString(),
                                        tarih = readerC["tarih"],
                                        kullanici = new { tamad = readerC["tamad"]?.ToString() }
                                    });
                                }
                            }
                            
                            return new { status = "success", servis, assigneeIds = assignees, comments };
                        }
                    }
                }
                // Reached only when no row has the requested id.
                return new { status = "error", message = "Servis kaydı bulunamadı."};
            }
        }

        // =====================================================================
        // SAFE JSON EXTRACTORS
        // =====================================================================
        private static string JsonValToStrTs(JsonElement el)
        {
            // Turns any JSON value into plain text so that the callers can parse it with one code
            // path.
            switch (el.ValueKind)
            {
                case JsonValueKind.Null:
                case JsonValueKind.Undefined:
                    return "";
                case JsonValueKind.String:
                    return el.GetString() ?? "";
                case JsonValueKind.Number:
                    // GetRawText keeps the number exactly as written in the payload, so 1.50 stays
                    // "1.50" and no culture formatting is applied.
                    return el.GetRawText();
                case JsonValueKind.True: return "true";
                case JsonValueKind.False: return "false";
                // Arrays and objects fall through to ToString, which gives their JSON text.
                default: return el.ToString();
            }
        }

        internal static string GetStr(JsonElement obj, string field, string def = "")
        {
            // Gives def when obj is not an object, when the field is absent, or when the field is
            // JSON null.
            if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(field, out var v) || v.ValueKind == JsonValueKind.Null || v.ValueKind == JsonValueKind.Undefined) return def;
            // Handles a field wrapped in an object. If the inner object has a property of the same
            // name, that property is used, so {"durum":{"durum":3}} gives "3". Otherwise the first
            // property's value is used. An empty object gives def. On this path an empty result is
            // returned as "" rather than replaced by def.
            if (v.ValueKind == JsonValueKind.Object) {
                if (v.TryGetProperty(field, out var v2)) return JsonValToStrTs(v2);
                foreach(var prop in v.EnumerateObject()) return JsonValToStrTs(prop.Value);
                return def;
            }
            var result = JsonValToStrTs(v);
            // An empty string counts as missing, so "" with def "x" gives "x".
            return string.IsNullOrEmpty(result) ? def : result;
        }

        internal static int GetInt(JsonElement obj, string field, int def = 0)
        {
            var val = GetStr(obj, field, "");
            if (string.IsNullOrEmpty(val)) return def;
            // "12" parses here directly. "12.7" fails this step, parses as a double in the next
            // step and is truncated toward zero to 12.
            if (int.TryParse(val, out int res)) return res;
            // NumberStyles.Any with the invariant culture also accepts a thousands separator, so
            // "1,000" gives 1000.
            if (double.TryParse(val, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double resD)) return (int)resD;
            return def;
        }

        internal static double GetDbl(JsonElement obj, string field, double def = 0.0)
        {
            var val = GetStr(obj, field, "");
            if (string.IsNullOrEmpty(val)) return def;
            // Parsing uses the invariant culture, so a decimal point is always "." whatever the
            // server locale is.
            if (double.TryParse(val, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double res)) return res;
            return def;
        }

        internal static DateTime GetDate(JsonElement obj, string field, DateTime def)
        {
            var val = GetStr(obj, field, "");
            if (string.IsNullOrEmpty(val)) return def;
            // Uses the invariant culture and no DateTimeStyles flags. Text that does not parse
            // gives def instead of throwing.
            if (DateTime.TryParse(val, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime res)) return res;
            return def;
        }

        // SqlDataReader forms of the same extractors. A column that is not in the SELECT or holds
        // NULL gives the default; dates are written as ISO text (IsoDateTs).
        private static object? ReaderValueTs(SqlDataReader rd, string field)
        {
            if (!rd.HasColumn(field)) return null;
            var v = rd[field];
            return v == DBNull.Value ? null : v;
        }

        private static string GetStr(SqlDataReader rd, string field, string def = "")
        {
            var v = ReaderValueTs(rd, field);
            if (v == null) return def;
            // Values other than dates are formatted with the invariant culture, so a decimal 1.5
            // becomes "1.5" on any server.
            var result = v is DateTime dt ? IsoDateTs(dt) : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "";
            return string.IsNullOrEmpty(result) ? def : result;
        }

        private static int GetInt(SqlDataReader rd, string field, int def = 0)
        {
            var v = ReaderValueTs(rd, field);
            if (v == null) return def;
            // Converting through double lets decimal, string and bool column values become an int.
            // Fractions are truncated, so 3.9 gives 3. A value that cannot be converted, such as
            // non-numeric text, gives def.
            try { return (int)Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture); }
            catch { return def; }
        }

        private static double GetDbl(SqlDataReader rd, string field, double def = 0.0)
        {
            var v = ReaderValueTs(rd, field);
            if (v == null) return def;
            try { return Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture); }
            catch { return def; }
        }

        /// <summary>
        /// Returns an empty list when servis is not an object or when assigneeIds is missing or is
        /// not an array.
        /// </summary>
        internal static List<int> GetAssigneeIds(JsonElement servis)
        {
            var ids = new List<int>();
            if (servis.ValueKind == JsonValueKind.Object && servis.TryGetProperty("assigneeIds", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in arr.EnumerateArray())
                {
                    int idVal = 0;
                    // An element may be a bare number, a string, or an object with an "id"
                    // property. [5, "7", {"id":9}] gives 5, 7, 9. Elements that do not parse as an
                    // int, such as 7.5 or an object without id, are skipped.
                    var val = item.ValueKind == JsonValueKind.Object ? (item.TryGetProperty("id", out var v1) ? JsonValToStrTs(v1) : "") : JsonValToStrTs(item);
                    if (int.TryParse(val, out idVal)) ids.Add(idVal);
                }
            }
            return ids;
        }

        private static string GetResultStatusTs(object result)
        {
            if (result == null) return "error";
            // Reflection reads a public property named status, such as the one on the anonymous
            // results above. A missing property or a null value gives "error".
            var prop = result.GetType().GetProperty("status");
            return prop?.GetValue(result)?.ToString() ?? "error";
        }

        private static string StripTagsTs(string html)
        {
            if (string.IsNullOrEmpty(html)) return "";
            // Removes anything between "<" and the next ">", so a lone "<" with no closing ">" is
            // left as it is, and entities such as "&amp;" are not decoded.
            return System.Text.RegularExpressions.Regex.Replace(html, "<[^>]*>", string.Empty);
        }

        /// <summary>
        /// Shortens s to len text elements and appends "...". With len 3, "abcdef" becomes
        /// "abc...", while a string of len or fewer elements is returned unchanged.
        /// </summary>
        private static string KisaltTs(string s, int len)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // StringInfo counts text elements, so a surrogate pair or a base character with a
            // combining mark is never split when the string is cut.
            var si = new System.Globalization.StringInfo(s);
            if (si.LengthInTextElements <= len) return s;
            return si.SubstringByTextElements(0, len) + "...";
        }

        // =====================================================================
        // ASYNC HELPERS
        // =====================================================================
        
        private static async Task ServisLogKaydetAsync(SqlConnection conn, int servisId, int kullaniciId, string islemTipi, string eskiVeriJson, string yeniVeriJson)
        {
            // Any exception from the insert is caught and dropped, so the caller carries on
            // whether or not the log row was written. The timestamp comes from the database server
            // through GETDATE.
            try {
                using var cmd = new SqlCommand("INSERT INTO CALDEVAN_servis_log (servis_id, kullanici_id, islem_tipi, islem_tarihi, eski_veri, yeni_veri) VALUES (@sid, @uid, @tip, GETDATE(), @eski, @yeni)", conn);
                cmd.Parameters.AddWithValue("@sid", servisId);
                cmd.Parameters.AddWithValue("@uid", kullaniciId);
                cmd.Parameters.AddWithValue("@tip", islemTipi);
                // Casting to object before ?? lets a null JSON string be sent as DBNull.Value.
                cmd.Parameters.AddWithValue("@eski", (object)eskiVeriJson ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@yeni", (object)yeniVeriJson ?? DBNull.Value);
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            } catch { }
        }

        /// <summary>
        /// Looks up a tax entry's percentage and name through two database functions and returns
        /// them with a multiplier.
        /// </summary>
        private static async Task<object> GetKdvInfoAsync(SqlConnection conn, int kdvNo)
        {
            try {
                using var cmd = new SqlCommand("SELECT dbo.fn_VergiYuzde(@no) AS Yuzde, dbo.fn_VergiIsim(@no) AS VergiAdi", conn);
                cmd.Parameters.AddWithValue("@no", kdvNo);
                using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                if (await r.ReadAsync().ConfigureAwait(false)) {
                    // A NULL percentage is treated as 0.
                    double yuzde = r["Yuzde"] == DBNull.Value ? 0 : Convert.ToDouble(r["Yuzde"]);
                    string ad = r["VergiAdi"] != DBNull.Value ? r["VergiAdi"]?.ToString() ?? "" : "";
                    // An empty or NULL name is treated as no tax entry, and the neutral multiplier
                    // 1.0 is returned.
                    if (string.IsNullOrEmpty(ad)) return new { katsayi = 1.0, tipAdi = "YOK", tipNo = 0, yuzde = 0.0 };
                    // Entry 0 keeps its looked-up percentage but is always labelled "TANIMSIZ".
                    if (kdvNo == 0) ad = "TANIMSIZ";
                    // katsayi is 1 + percentage/100, so a 20 percent rate gives 1.2.
                    return new { katsayi = 1.0 + (yuzde / 100.0), tipAdi = ad, tipNo = kdvNo, yuzde = yuzde };
                }
            } catch { }
            
            // Reached when the query returns no row or throws.
            return new { katsayi = 1.0, tipAdi = "YOK", tipNo = 0, yuzde = 0.0 };
        }

        /// <summary>
        /// Returns the named child only when it is itself a JSON object.
        /// </summary>
        private static JsonElement SubEl(JsonElement obj, string field)
        {
            if (obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(field, out var v) && v.ValueKind == JsonValueKind.Object) return v;
            // default(JsonElement) has ValueKind Undefined, so the JSON extractors given this
            // value return their defaults instead of throwing.
            return default(JsonElement);
        }

        private static async Task<double> GetKurTCMBTsAsync(SqlConnection conn, int dovizCinsi = 1)
        {
            try {
                // ISNULL turns a NULL result from the rate function into 1.0. The currency
                // argument defaults to 1.
                using var cmd = new SqlCommand("SELECT ISNULL(dbo.fn_KurBul(GETDATE(), @dov, 1), 1.0)", conn);
                cmd.Parameters.AddWithValue("@dov", dovizCinsi);
                var r = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                // Any failure also gives 1.0, so an amount multiplied by the rate comes out
                // unchanged.
                return r == null || r == DBNull.Value ? 1.0 : Convert.ToDouble(r);
            } catch { return 1.0; }
        }

        private static async Task<string> GetServisSiparisSerisiAsync(SqlConnection conn)
        {
            try {
                // Only the config row with the highest id is read.
                using var cmd = new SqlCommand("SELECT TOP 1 config_json FROM CALDEVAN_firma_yetkileri ORDER BY id DESC", conn);
                var res = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                if (res != null && res != DBNull.Value) {
                    using var doc = System.Text.Json.JsonDocument.Parse(res.ToString() ?? "{}");
                    // The value sits at TeknikServis.servisSiparisSerisi in the stored JSON.
                    if (doc.RootElement.TryGetProperty("TeknikServis", out var tsEl) && tsEl.ValueKind == System.Text.Json.JsonValueKind.Object && tsEl.TryGetProperty("servisSiparisSerisi", out var serisiEl)) {
                        // A non-string value is converted through JsonValToStrTs, so the number 12
                        // gives "12".
                        var serisi = serisiEl.ValueKind != System.Text.Json.JsonValueKind.String ? JsonValToStrTs(serisiEl) : serisiEl.GetString() ?? "";
                        if (!string.IsNullOrWhiteSpace(serisi)) return serisi;
                    }
                }
            } catch { }
            // Fallback used when the row, the key or a non-blank value is missing, or when the
            // JSON fails to parse.
            return "ISTAK";
        }

        private static async Task<string> GetServisFormSerisiAsync(SqlConnection conn)
        {
            try {
                using var cmd = new SqlCommand("SELECT TOP 1 config_json FROM CALDEVAN_firma_yetkileri ORDER BY id DESC", conn);
                var res = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                if (res != null && res != DBNull.Value) {
                    using var doc = System.Text.Json.JsonDocument.Parse(res.ToString() ?? "{}");
                    if (doc.RootElement.TryGetProperty("TeknikServis", out var tsEl) && tsEl.ValueKind == System.Text.Json.JsonValueKind.Object && tsEl.TryGetProperty("servisFormSerisi", out var serisiEl)) {
                        // Unlike the order-series lookup, this returns the configured value even
                        // when it is empty or whitespace.
                        return serisiEl.ValueKind != System.Text.Json.JsonValueKind.String ? JsonValToStrTs(serisiEl) : serisiEl.GetString() ?? "";
                    }
                }
            } catch { }
            // Returned when there is no config row, no key, or any error.
            return "";
        }

        /// <summary>
        /// Looks up a user's display name and builds an avatar address from the stored picture
        /// value.
        /// </summary>
        private static async Task<(string name, string avatar)> GetKullaniciAdiAvatarAsync(SqlConnection conn, int kullaniciId)
        {
            string name = "";
            string? resim = null;
            try {
                using var cmd = new SqlCommand("SELECT tamad, resim FROM CALDEVAN_kullanicilar WHERE id=@id", conn);
                cmd.Parameters.AddWithValue("@id", kullaniciId);
                using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                if (await rd.ReadAsync().ConfigureAwait(false)) {
                    name = rd["tamad"] != DBNull.Value ? rd["tamad"]?.ToString() ?? "" : "";
                    resim = rd["resim"] == DBNull.Value ? null : rd["resim"]?.ToString();
                }
            } catch { }
            
            string avatarUrl;
            // A picture path containing "assets/" is prefixed with the fixed files host. Any other
            // non-empty value is used as stored. No picture, a user that is not found, or a failed
            // query gives the fixed default avatar on the same host.
            if (!string.IsNullOrEmpty(resim) && resim.Contains("assets/")) avatarUrl = "https://files.service-portal.example/" + resim;
            else if (!string.IsNullOrEmpty(resim)) avatarUrl = resim;
            else avatarUrl = "https://files.service-portal.example/assets/user-img/Diversity_Avatar_Boy_10.svg";

            // The name is "" when the user is not found or the query fails.
            return (name, avatarUrl);
        }
    }
}
