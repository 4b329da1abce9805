/*
 * Provides lookups for the technical-service side of TechnicalService: a customer's current
 * contracts, log writes, a user's service-visibility permission, the company's date-exempt
 * statuses, and batch resolution of ids and document keys into names, invoice numbers, amounts,
 * parent accounts and contract names. GetCustomerContractsAsync and LogWriteAsync open their own
 * connection from _connectionString, while the static helpers run parameterized queries on an open
 * SqlConnection that the caller supplies. The batch helpers use BuildInClause to turn a list into
 * numbered parameters, and they return dictionaries keyed by code or by "series/number" so callers
 * can join the results in memory. ParseServisFiltre and the date helpers turn a JSON payload into
 * a ServisFiltre with whole-day bounds, and they format durations and timestamps for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace alvatix;

public partial class TechnicalService
{
    // ======================================================================
    // SÖZLEŞME ADLARINI GETİRME
    // ======================================================================
    public async Task<object> GetCustomerContractsAsync(string customerCode)
    {
        // Tabloların varlığını garanti eden CALDEVAN metodunu çağırıyoruz
        var caldevan = new MikroV16Service(_connectionString);
        // The table check must finish before the SELECT below, because that query reads both
        // contract tables.
        await caldevan.EnsureSozlesmeTablolariAsync().ConfigureAwait(false);

        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);

        // Tarih kontrolü: Sadece GETDATE() ile bitiş tarihi bugüne eşit veya büyük olanları getir.
        const string sql = @"
                SELECT s.sozlesme_id, s.bitis_tarihi, st.adi AS sozlesme_adi
                FROM CALDEVAN_musteri_v2_sozlesme s
                LEFT JOIN CALDEVAN_sozlesme_tanimlari st ON s.sozlesme_id = st.id
                WHERE s.musteri_id = @musteriId AND s.bitis_tarihi >= CAST(GETDATE() AS DATE)";

        using var cmd = new SqlCommand(sql, conn);
        // A null customer code is sent as an empty string, so a missing code matches no rows and
        // does not cause a parameter error.
        cmd.Parameters.AddWithValue("@musteriId", customerCode ?? "");

        // Javascript'in parse edebileceği şekilde Invariant format kullanıyoruz
        string gununTarihi = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // Every returned item is an anonymous object, so the caller serializes it and reads it by
        // property name.
        var varolanlar = new List<object>();

        using (var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
        {
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                // The LEFT JOIN returns a null name when a contract has no definition row, and
                // such rows are skipped here.
                var adObj = reader["sozlesme_adi"];
                if (adObj != DBNull.Value && adObj != null)
                {
                    varolanlar.Add(new
                    {
                        value = adObj.ToString(),
                        kategori = 1, // Sabit olarak 1
                        baslangic = gununTarihi, // Günün tarihi
                        bitisTarihi = reader["bitis_tarihi"] == DBNull.Value ? null : reader["bitis_tarihi"] // Veritabanındaki bitiş tarihi
                    });
                }
            }
        }
        // When nothing matches, a single placeholder with kategori 0 is returned instead of an
        // empty list, so the caller can tell "no contract" apart from real entries, which carry
        // kategori 1.
        if (varolanlar.Count == 0)
        {
            varolanlar.Add(new
            {
                value = "Bu müşteriye ait hiçbir sözleşme yok.",
                kategori = 0
            });
        }
        return varolanlar;
    }
    // ======================================================================
    // SÖZLEŞME VE ÖNCEKİ TALEP TEKNİK SERVİS SAYFASI İÇİN EKLEME
    // ======================================================================
    private async Task LogWriteAsync(string page, int specialId, int userId, string log)
    {
        // This opens a separate connection for each log line, so a log write does not depend on
        // the caller's connection or transaction.
        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync();

        string sql = "INSERT INTO CALDEVAN_logs (page, special_id, user_id, log, create_date) VALUES (@p, @sid, @uid, @l, GETDATE())";
        using var cmd = new SqlCommand(sql, conn);
        // AddWithValue infers the SQL types from the arguments, and page and log are expected to
        // be non-null.
        cmd.Parameters.AddWithValue("@p", page);
        cmd.Parameters.AddWithValue("@sid", specialId);
        cmd.Parameters.AddWithValue("@uid", userId);
        cmd.Parameters.AddWithValue("@l", log);

        await cmd.ExecuteNonQueryAsync();
    }
    // ======================================================================
    // TEKNİK SERVİS CANLI SAYAÇ HESAPLAMALARI İÇİN EKLENMİŞTİR
    // ======================================================================
    private static async Task<int> GetGorebilecegiServisTuruAsync(SqlConnection conn, int kullaniciId)
    {
        // A non-positive user id returns 0 at once and does not run the query.
        if (kullaniciId <= 0) return 0;
        try
        {
            // Takes the first active permission row for the user. The JSON is read below.
            using var cmd = new SqlCommand("SELECT TOP 1 veri FROM CALDEVAN_yetkiler WHERE kullanici_id=@uid AND durum=1", conn);
            cmd.Parameters.AddWithValue("@uid", kullaniciId);
            var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
            if (result == null || result == DBNull.Value) return 0;
            // The permission JSON holds TeknikServis.Servis (0 all, 1 own, 2 none; written by
            // UserSettingsWindow) as a number or numeric string; anything else, including
            // malformed JSON or a query error, yields 0.
            using var doc = JsonDocument.Parse(result.ToString() ?? "{}");
            var root = doc.RootElement;
            if (root.TryGetProperty("TeknikServis", out var ts) && ts.ValueKind == JsonValueKind.Object)
            {
                if (ts.TryGetProperty("Servis", out var gt))
                {
                    if (gt.ValueKind == JsonValueKind.Number) return gt.GetInt32();
                    if (gt.ValueKind == JsonValueKind.String && int.TryParse(gt.GetString(), out var n)) return n;
                }
            }
        }
        catch { }
        return 0;
    }

    private static async Task<List<string>> GetTarihFiltresizDurumlarAsync(SqlConnection conn)
    {
        // An empty list is the result when there is no config row, the value is null, the JSON is
        // malformed, or TarihFiltresizDurumlar is missing.
        var result = new List<string>();
        try
        {
            // Only the newest company config counts, because id DESC with TOP 1 selects the most
            // recently inserted row.
            using var cmd = new SqlCommand("SELECT TOP 1 config_json FROM CALDEVAN_firma_yetkileri ORDER BY id DESC", conn);
            var val = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
            if (val == null || val == DBNull.Value) return result;
            using var doc = JsonDocument.Parse(val.ToString() ?? "{}");
            var root = doc.RootElement;
            if (root.TryGetProperty("TeknikServis", out var ts) && ts.ValueKind == JsonValueKind.Object
                && ts.TryGetProperty("TarihFiltresizDurumlar", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                // Each array element is normalized to a string by JsonValToStrTs, so numeric and
                // string status values end up in the same list.
                foreach (var el in arr.EnumerateArray()) result.Add(JsonValToStrTs(el));
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Returns the user ids linked to one task in reader order. Duplicates are kept, and NULL ids
    /// are skipped.
    /// </summary>
    private static async Task<List<int>> GetKisilerAsync(SqlConnection conn, int isId)
    {
        var result = new List<int>();
        using var cmd = new SqlCommand("SELECT kullanici_id FROM CALDEVAN_istak_kullanici WHERE is_id=@id", conn);
        cmd.Parameters.AddWithValue("@id", isId);
        using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await rd.ReadAsync().ConfigureAwait(false))
            if (rd["kullanici_id"] != DBNull.Value) result.Add(Convert.ToInt32(rd["kullanici_id"]));
        return result;
    }

    private static async Task<string> GetSorumluAdiAsync(SqlConnection conn, int sorumlusuId)
    {
        // Ids of 0 or below mean no responsible user, and the result is an empty string without a
        // query.
        if (sorumlusuId <= 0) return "";
        using var cmd = new SqlCommand("SELECT tamad FROM CALDEVAN_kullanicilar WHERE id=@id", conn);
        cmd.Parameters.AddWithValue("@id", sorumlusuId);
        var val = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
        // A missing user and a NULL name both give "", so callers never receive null.
        return (val != null && val != DBNull.Value) ? val.ToString() ?? "" : "";
    }

    /// <summary>
    /// Truncates by text elements and not by chars, so a surrogate pair or a base letter with its
    /// combining mark is never split; len must not be negative.
    /// </summary>
    private static string SubstrTs(string s, int len)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var si = new System.Globalization.StringInfo(s);
        // For example, SubstrTs("abcdef", 3) returns "abc", and any string of 3 or fewer elements
        // is returned as it is.
        return si.LengthInTextElements > len ? si.SubstringByTextElements(0, len) : s;
    }

    /// <summary>
    /// Builds a Turkish duration text by subtracting each calendar field and carrying negatives
    /// upward. Seconds are ignored, and zero-valued parts are left out.
    /// </summary>
    internal static string FormatDateDiffTs(System.DateTime start, System.DateTime end)
    {
        var s = start; var e = end;
        // The arguments are swapped when given in reverse order, so the result is the same either
        // way.
        if (e < s) { var tmp = s; s = e; e = tmp; }
        int yearDiff = e.Year - s.Year, monthDiff = e.Month - s.Month, dayDiff = e.Day - s.Day;
        int hourDiff = e.Hour - s.Hour, minDiff = e.Minute - s.Minute;
        // Negative minutes and hours borrow from the next larger unit. For example, 10 Jan 08:30
        // to 12 Mar 07:15 gives minutes -15→45, hours -1-1=-2→22 and days 2→1, which reads "2 ay,
        // 1 gün, 22 saat, 45 dakika".
        if (minDiff < 0) { minDiff += 60; hourDiff--; }
        if (hourDiff < 0) { hourDiff += 24; dayDiff--; }
        // Borrows the length of the month before the end date, and of the one before that while
        // the days stay negative, so 31 Jan 10:00 to 1 Mar 09:00 (leap year) reads "29 gün, 23 saat".
        for (int geri = 1; dayDiff < 0; geri++) { var prevMonth = new System.DateTime(e.Year, e.Month, 1).AddMonths(-geri); dayDiff += System.DateTime.DaysInMonth(prevMonth.Year, prevMonth.Month); monthDiff--; }
        if (monthDiff < 0) { monthDiff += 12; yearDiff--; }
        var parts = new System.Collections.Generic.List<string>();
        if (yearDiff > 0) parts.Add($"{yearDiff} yıl");
        if (monthDiff > 0) parts.Add($"{monthDiff} ay");
        if (dayDiff > 0) parts.Add($"{dayDiff} gün");
        if (hourDiff > 0) parts.Add($"{hourDiff} saat");
        if (minDiff > 0) parts.Add($"{minDiff} dakika");
        // A gap shorter than one minute leaves no parts and returns an empty string.
        return string.Join(", ", parts);
    }

    private static string IsoDateTs(object dt)
    {
        // Only a boxed DateTime is formatted, with an offset suffix such as +03:00. Any other
        // value, DBNull included, gives "".
        if (dt is System.DateTime d) return d.ToString("yyyy-MM-ddTHH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture);
        return "";
    }

    private static string BuildInClause(string paramPrefix, System.Collections.Generic.IEnumerable<object> values, System.Collections.Generic.List<SqlParameter> targetParams)
    {
        var names = new System.Collections.Generic.List<string>();
        int idx = 0;
        foreach (var v in values)
        {
            // Numbering restarts at 0 on every call, so two lists that share one command need
            // different prefixes, as "fs" and "fi" do. An empty sequence gives "", so callers
            // check the count first.
            string pName = $"@{paramPrefix}{idx++}";
            names.Add(pName);
            targetParams.Add(new SqlParameter(pName, v));
        }
        return string.Join(",", names);
    }

    private static ServisFiltre ParseServisFiltre(System.Text.Json.JsonElement payload)
    {
        var r = new ServisFiltre();
        var now = System.DateTime.Now;
        // Any missing or wrongly typed part of the payload leaves the ServisFiltre defaults in
        // place.
        if (payload.TryGetProperty("filters", out var f) && f.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            if (f.TryGetProperty("dateRanges", out var dr) && dr.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                var ranges = dr.EnumerateArray().ToList();
                // The first element of dateRanges is the start and the second is the end. An entry
                // that fails to parse falls back to the current moment through ParseDateOnlyTs.
                if (ranges.Count > 0) r.IlkTarih = ParseDateOnlyTs(ranges[0], now);
                if (ranges.Count > 1) r.SonTarih = ParseDateOnlyTs(ranges[1], now);
            }
            // tarihTuru uses 0 when the property is absent.
            r.TarihTuru = GetInt(f, "tarihTuru", 0);
            if (f.TryGetProperty("assignees", out var a) && a.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var el in a.EnumerateArray()) { if (int.TryParse(JsonValToStrTs(el), out var v)) r.Atanan.Add(v); }
            if (f.TryGetProperty("secilenMusteriler", out var sm) && sm.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var el in sm.EnumerateArray()) { var v = JsonValToStrTs(el); if (!string.IsNullOrEmpty(v)) r.SecilenMusteriler.Add(v); }
            if (f.TryGetProperty("durumlar", out var ds) && ds.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var el in ds.EnumerateArray()) { if (int.TryParse(JsonValToStrTs(el), out var v)) r.Durumlar.Add(v); }
            if (f.TryGetProperty("projeler", out var ps) && ps.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var el in ps.EnumerateArray()) { if (int.TryParse(JsonValToStrTs(el), out var v)) r.Projeler.Add(v); }
        }
        // When no range is given, both bounds fall to today.
        if (r.IlkTarih == default) r.IlkTarih = now.Date;
        if (r.SonTarih == default) r.SonTarih = now.Date;
        r.IlkTarih = r.IlkTarih.Date;
        // The end bound is pushed to 23:59:59 of its day, so a range from day D to day D covers D
        // 00:00:00 through D 23:59:59 when compared with a date column.
        r.SonTarih = r.SonTarih.Date.AddDays(1).AddSeconds(-1);
        return r;
    }

    private static System.DateTime ParseDateOnlyTs(System.Text.Json.JsonElement el, System.DateTime def)
    {
        // Parsing uses the invariant culture, so "yyyy-MM-dd" input reads the same on every server
        // locale. Any time part is kept here and removed by the caller.
        if (!System.DateTime.TryParse(JsonValToStrTs(el), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)) return def;
        return d;
    }

    private static async Task<System.Collections.Generic.Dictionary<string, (string no, double tutar)>> GetFaturaNoTutarMapAsync(SqlConnection conn, System.Collections.Generic.List<string> seriler, System.Collections.Generic.List<string> siralar)
    {
        var map = new System.Collections.Generic.Dictionary<string, (string, double)>();
        // Both lists must be non-empty, because an empty IN () list would be invalid SQL.
        if (seriler.Count == 0 || siralar.Count == 0) return map;
        var mpList = new System.Collections.Generic.List<SqlParameter>();
        // Series and numbers are filtered independently, so an order matches when its series is in
        // one list and its number is in the other.
        string inS = BuildInClause("fs", seriler.Cast<object>(), mpList);
        string inR = BuildInClause("fi", siralar.Cast<object>(), mpList);
        // The amount sums the document's order lines once each, apart from the joined movements,
        // and MAX picks a single invoice number when the lines link to different ones.
        var sql = $@"SELECT s.sip_evrakno_seri, s.sip_evrakno_sira,
                    (SELECT SUM(s2.sip_tutar) FROM SIPARISLER s2 WHERE s2.sip_evrakno_seri = s.sip_evrakno_seri AND s2.sip_evrakno_sira = s.sip_evrakno_sira) as sip_tutar,
                    MAX(COALESCE(ch1.cha_evrakno_seri, ch2.cha_evrakno_seri)) AS evrakno_seri,
                    MAX(COALESCE(ch1.cha_evrakno_sira, ch2.cha_evrakno_sira)) AS evrakno_sira
                FROM SIPARISLER s
                LEFT JOIN STOK_HAREKETLERI sh ON s.sip_Guid = sh.sth_sip_uid AND s.sip_harekettipi = 0
                LEFT JOIN CARI_HESAP_HAREKETLERI ch1 ON sh.sth_fat_uid = ch1.cha_Guid AND s.sip_harekettipi = 0
                LEFT JOIN CARI_HESAP_HAREKETLERI ch2 ON s.sip_Guid = ch2.cha_sip_uid AND s.sip_harekettipi != 0
                WHERE s.sip_evrakno_seri IN ({inS}) AND s.sip_evrakno_sira IN ({inR})
                GROUP BY s.sip_evrakno_seri, s.sip_evrakno_sira";
        using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddRange(mpList.ToArray());
        using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await rd.ReadAsync().ConfigureAwait(false))
        {
            // The key "series/number" matches the form callers build from the same two columns.
            string key = rd["sip_evrakno_seri"]?.ToString() + "/" + rd["sip_evrakno_sira"]?.ToString();
            string fSeri = rd["evrakno_seri"] != DBNull.Value ? rd["evrakno_seri"].ToString() ?? "" : "";
            string fSira = rd["evrakno_sira"] != DBNull.Value ? rd["evrakno_sira"].ToString() ?? "" : "";
            // Trim removes the separator when a part is missing. For example, a NULL series with
            // number 42 gives "42", and two NULLs give "".
            string fNo = (fSeri + "/" + fSira).Trim('/');
            // A NULL sum, as when every line amount is NULL, becomes 0.
            double tutar = rd["sip_tutar"] == DBNull.Value ? 0 : Convert.ToDouble(rd["sip_tutar"]);
            map[key] = (fNo, tutar);
        }
        return map;
    }

    private static async Task<System.Collections.Generic.Dictionary<string, string>> GetFaturaNoSimpleMapAsync(SqlConnection conn, System.Collections.Generic.List<string> seriler, System.Collections.Generic.List<string> siralar)
    {
        var map = new System.Collections.Generic.Dictionary<string, string>();
        // The same guard and the same series/number filtering apply as in
        // GetFaturaNoTutarMapAsync, but this query skips the amount subquery.
        if (seriler.Count == 0 || siralar.Count == 0) return map;
        var mpList = new System.Collections.Generic.List<SqlParameter>();
        string inS = BuildInClause("fs", seriler.Cast<object>(), mpList);
        string inR = BuildInClause("fi", siralar.Cast<object>(), mpList);
        // One row per order: MAX keeps an invoiced line's number when another line has none yet.
        var sql = $@"SELECT s.sip_evrakno_seri, s.sip_evrakno_sira,
                    MAX(COALESCE(ch1.cha_evrakno_seri, ch2.cha_evrakno_seri)) AS evrakno_seri,
                    MAX(COALESCE(ch1.cha_evrakno_sira, ch2.cha_evrakno_sira)) AS evrakno_sira
                FROM SIPARISLER s
                LEFT JOIN STOK_HAREKETLERI sh ON s.sip_Guid = sh.sth_sip_uid AND s.sip_harekettipi = 0
                LEFT JOIN CARI_HESAP_HAREKETLERI ch1 ON sh.sth_fat_uid = ch1.cha_Guid AND s.sip_harekettipi = 0
                LEFT JOIN CARI_HESAP_HAREKETLERI ch2 ON s.sip_Guid = ch2.cha_sip_uid AND s.sip_harekettipi != 0
                WHERE s.sip_evrakno_seri IN ({inS}) AND s.sip_evrakno_sira IN ({inR})
                GROUP BY s.sip_evrakno_seri, s.sip_evrakno_sira";
        using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddRange(mpList.ToArray());
        using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await rd.ReadAsync().ConfigureAwait(false))
        {
            string key = rd["sip_evrakno_seri"]?.ToString() + "/" + rd["sip_evrakno_sira"]?.ToString();
            string eSeri = rd["evrakno_seri"] != DBNull.Value ? rd["evrakno_seri"].ToString() ?? "" : "";
            string eSira = rd["evrakno_sira"] != DBNull.Value ? rd["evrakno_sira"].ToString() ?? "" : "";
            // An order that has no invoice yet maps to "" and is not left out, so a lookup by key
            // still succeeds.
            map[key] = (eSeri + "/" + eSira).Trim('/');
        }
        return map;
    }

    private static async Task<System.Collections.Generic.Dictionary<string, string>> GetSormMerkAdlarAsync(SqlConnection conn, System.Collections.Generic.List<string> kodlar)
    {
        var map = new System.Collections.Generic.Dictionary<string, string>();
        if (kodlar.Count == 0) return map;
        var mpList = new System.Collections.Generic.List<SqlParameter>();
        string inClause = BuildInClause("sm", kodlar.Cast<object>(), mpList);
        // Maps each responsibility-centre code to its name.
        using var cmd = new SqlCommand("SELECT som_isim, som_kod FROM SORUMLULUK_MERKEZLERI WHERE som_kod IN (" + inClause + ")", conn);
        cmd.Parameters.AddRange(mpList.ToArray());
        using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await rd.ReadAsync().ConfigureAwait(false))
        {
            string k = rd["som_kod"]?.ToString() ?? "";
            // Rows with an empty code are skipped. A NULL name is stored as "", and a repeated
            // code keeps the last row read.
            if (!string.IsNullOrEmpty(k)) map[k] = rd["som_isim"] != DBNull.Value ? rd["som_isim"].ToString() ?? "" : "";
        }
        return map;
    }

    private static async Task<System.Collections.Generic.Dictionary<string, (string kod, string unvan)>> GetAnaCariMapAsync(SqlConnection conn, System.Collections.Generic.List<string> musteriKodlari)
    {
        var map = new System.Collections.Generic.Dictionary<string, (string, string)>();
        if (musteriKodlari.Count == 0) return map;
        var mpList = new System.Collections.Generic.List<SqlParameter>();
        string inClause = BuildInClause("mk", musteriKodlari.Cast<object>(), mpList);
        // The self-join finds the parent account's title. Because it is a LEFT JOIN, an account
        // with no parent, or with a parent code that has no row, still appears with an empty
        // title.
        var sql = @"SELECT c.cari_kod, c.cari_Ana_cari_kodu, ac.cari_unvan1 AS ana_cari_unvani
                FROM CARI_HESAPLAR c LEFT JOIN CARI_HESAPLAR ac ON ac.cari_kod = c.cari_Ana_cari_kodu
                WHERE c.cari_kod IN (" + inClause + ")";
        using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddRange(mpList.ToArray());
        using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await rd.ReadAsync().ConfigureAwait(false))
        {
            string k = rd["cari_kod"]?.ToString() ?? "";
            if (string.IsNullOrEmpty(k)) continue;
            string aKod = rd["cari_Ana_cari_kodu"] != DBNull.Value ? rd["cari_Ana_cari_kodu"].ToString() ?? "" : "";
            string aUnv = rd["ana_cari_unvani"] != DBNull.Value ? rd["ana_cari_unvani"].ToString() ?? "" : "";
            // The tuple holds the parent code first and the parent title second, and both are ""
            // when absent.
            map[k] = (aKod, aUnv);
        }
        return map;
    }

    private static async Task<System.Collections.Generic.Dictionary<string, string>> GetMusteriSozlesmeMetinMapAsync(SqlConnection conn, System.Collections.Generic.List<string> musteriKodlari)
    {
        var map = new System.Collections.Generic.Dictionary<string, string>();
        if (musteriKodlari.Count == 0) return map;
        var mpList = new System.Collections.Generic.List<SqlParameter>();
        string inClause = BuildInClause("sz", musteriKodlari.Cast<object>(), mpList);
        // The INNER JOIN drops contracts whose definition is missing. Unlike
        // GetCustomerContractsAsync, no end-date filter is applied, so expired contracts are
        // included.
        var sql = $@"
                SELECT s.musteri_id, st.adi AS sozlesme_adi
                FROM CALDEVAN_musteri_v2_sozlesme s
                INNER JOIN CALDEVAN_sozlesme_tanimlari st ON s.sozlesme_id = st.id
                WHERE s.musteri_id IN ({inClause})
                ORDER BY s.id";
        using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddRange(mpList.ToArray());
        using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await rd.ReadAsync().ConfigureAwait(false))
        {
            string mId = rd["musteri_id"]?.ToString() ?? "";
            if (string.IsNullOrEmpty(mId)) continue;
            string adi = rd["sozlesme_adi"] != DBNull.Value ? rd["sozlesme_adi"].ToString() ?? "" : "";
            string mevcut = map.TryGetValue(mId, out var m) ? m : "";
            // Each name is appended with a trailing slash. For example, contracts A then B build
            // "A/B/". A NULL name adds only a slash, which gives "A//" in the middle of the text.
            map[mId] = mevcut + adi + "/";
        }
        // TrimEnd removes every trailing slash, which turns "A/B/" into "A/B". The keys are copied
        // to a list first because the loop assigns into the dictionary.
        foreach (var k in map.Keys.ToList()) map[k] = map[k].TrimEnd('/');
        return map;
    }
}
