/*
 * Converts loosely typed transfer data (JSON elements, grid rows, config and SQL scalars) into
 * plain .NET values, and looks up related records. These include firm settings, series names, next
 * sequence numbers, the exchange rate, assigned staff names, customer mail addresses and the firm
 * logo. Most lookups catch their own exceptions and return a neutral value (empty, 0, 1.0 or a
 * fallback), so callers get no errors from them. The public methods open their own connection,
 * resolve a service id from the payload and return anonymous status/message objects instead of
 * throwing for invalid input. The grid normalizer and the hareket-tipi/KDV helpers are meant to be
 * used together when turning a grid into document lines.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace alvatix;

public partial class TransferModuluService
{
    /// <summary>JSON elemanını .NET nesnesine (dictionary / list / string / double / bool / null) çevirir.</summary>
    private static object? JsonElementToObj(JsonElement el)
    {
        // Recurses through arrays (and through JsonElementToDict for objects), so nested
        // structures come back as lists and dictionaries. Every number becomes a double, and JSON
        // null or an undefined element becomes null.
        switch (el.ValueKind)
        {
            case JsonValueKind.Object:
                return JsonElementToDict(el);
            case JsonValueKind.Array:
                return el.EnumerateArray().Select(JsonElementToObj).ToList();
            case JsonValueKind.String:
                return el.GetString();
            case JsonValueKind.Number:
                // Falls back to 0.0 whenever TryGetDouble fails, so a number that cannot be read
                // never throws here.
                return el.TryGetDouble(out var d) ? d : 0.0;
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            default:
                return null;
        }
    }

    /// <summary>
    /// Grid normalize (sira_no yoksa int index + alias alanlar). guid alanı korunur.
    /// </summary>
    private static List<Dictionary<string, object?>> NormalizeTransferGrid(List<Dictionary<string, object?>> grid, bool faturasiz)
    {
        var list = new List<Dictionary<string, object?>>();
        int i = 0;
        foreach (var row in grid)
        {
            // Copies the row with a case-insensitive comparer, so keys such as "Miktar" and
            // "miktar" resolve to the same entry and the caller's row is left unchanged.
            var item = new Dictionary<string, object?>(row, StringComparer.OrdinalIgnoreCase);
            // sira_no → int index (d.sira_no || index)
            item["sira_no"] = item.TryGetValue("sira_no", out var snv) && snv != null ? snv : i;
            // guid → korunur; yoksa ""
            item["guid"] = DStr(item, "guid");
            // cinsi alias
            item["cinsi"] = item.TryGetValue("cinsi", out var c) && c != null && !string.IsNullOrEmpty(c.ToString()) ? c : "Stok";
            item["kodu"] = DStr(item, "kodu");
            item["miktar"] = DNum(item, "miktar");
            item["birimFiyat"] = DNum(item, "birimFiyat");
            // Always writes iskonto1 through iskonto6 as numbers, so later code can read all six
            // without checking whether they exist.
            for (var k = 1; k <= 6; k++)
                item["iskonto" + k] = DNum(item, "iskonto" + k);
            item["aciklama"] = DStr(item, "aciklama");

            // vergi varsayılan (faturasız ise KDV %0; vergi yoksa K.D.V. (%) 20)
            if (faturasiz)
                item["vergi"] = new Dictionary<string, object?> { ["kdvFiyat"] = 1.0, ["kdvAdi"] = "KDV %0", ["kdvNo"] = 0, ["kdvYuzde"] = 0.0 };
            else if (!item.TryGetValue("vergi", out var vg) || vg == null || vg is not Dictionary<string, object?>)
                item["vergi"] = new Dictionary<string, object?> { ["kdvFiyat"] = 1.2, ["kdvAdi"] = "K.D.V. (%) 20", ["kdvNo"] = "8", ["kdvYuzde"] = 20.0 };

            // vergi_fiyati: faturasiz true iken 0 saklanır.
            item["vergi_fiyati"] = faturasiz ? 0.0 : DNum(item, "vergi_fiyati");

            list.Add(item);
            i++;
        }

        return list;
    }

    /// <summary>Cinsi → hareket tipi ve stok/hizmet/masraf/demirbaş bayrağı.</summary>
    private static (int hareketTipi, int Stok0Hizmet1Masraf2Demirbas3) TransferHareketTipi(string cinsi)
    {
        // Matching is exact and case-sensitive; any other text, e.g. "hizmet", falls into the
        // default (0, 1). Only Stok gets 1 in the second element.
        return cinsi switch
        {
            "Stok" => (0, 1),
            "Hizmet" => (1, 0),
            "Masraf" => (2, 0),
            "Demirbaş" => (3, 0),
            _ => (0, 1)
        };
    }

    private static int TransferVergiKdvNo(Dictionary<string, object?> satir)
    {
        // Returns 0 when vergi or kdvNo is missing or vergi is not a dictionary. An int is used
        // directly; anything else is parsed as invariant text and truncated, so "8" gives 8 and
        // "8.9" gives 8.
        if (!satir.TryGetValue("vergi", out var v) || v is not Dictionary<string, object?> vergi)
            return 0;
        if (!vergi.TryGetValue("kdvNo", out var o) || o == null)
            return 0;
        if (o is int i)
            return i;
        if (double.TryParse(o.ToString(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var d))
            return (int)d;
        return 0;
    }

    /// <summary>CALDEVAN_firma_yetkileri.config_json → Transfer</summary>
    private static async Task<Dictionary<string, object?>> GetTransferFirmaAyarlariAsync(SqlConnection conn)
    {
        // Uses case-insensitive keys so setting names match regardless of casing. Any failure,
        // such as a missing table or invalid JSON, is swallowed and whatever was collected so far
        // is returned, normally an empty dictionary.
        var result = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Reads only the row with the highest id; older rows are ignored.
            await using var cmd = new SqlCommand("SELECT TOP 1 config_json FROM CALDEVAN_firma_yetkileri ORDER BY id DESC", conn);
            var o = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
            if (o == null || o == DBNull.Value)
                return result;
            using var doc = JsonDocument.Parse(o.ToString() ?? "{}");
            if (doc.RootElement.TryGetProperty("Transfer", out var tr) && tr.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in tr.EnumerateObject())
                    result[prop.Name] = JsonElementToObj(prop.Value);
            }
        }
        catch
        {
            /* boş */
        }

        return result;
    }

    private static string NzTrim(Dictionary<string, object?> trf, string key, string def)
    {
        // Returns def when the key is missing, null, or only whitespace after trimming; otherwise
        // it returns the trimmed text.
        if (trf.TryGetValue(key, out var v) && v != null)
        {
            var s = v.ToString()?.Trim() ?? "";
            if (s.Length > 0)
                return s;
        }

        return def;
    }

    /// <summary>JS benzeri doğruluk: null, boş, "0" ve "false" yanlış sayılır.</summary>
    internal static bool IsJsTruthyStr(object? v)
    {
        if (v == null)
            return false;
        // A real bool is returned as is. Everything else is judged by its text: null, "", "0" and
        // "false" in any casing are false, while "0.0", " " or "no" count as true.
        if (v is bool b)
            return b;
        var s = v.ToString();
        return !(string.IsNullOrEmpty(s) || s == "0" || s.ToLowerInvariant() == "false");
    }

    /// <summary>Verilen tip için ilk aktif adı.</summary>
    private static async Task<string> GetTransferParametreSerisiAsync(SqlConnection conn, string tip, string fallback)
    {
        try
        {
            // Picks the active row with the lowest sira for the type. A blank name, no row, or any
            // database error all yield fallback.
            await using var cmd = new SqlCommand(
                "SELECT TOP 1 adi FROM CALDEVAN_transfer_parametreler WHERE tip=@tip AND aktif=1 ORDER BY sira ASC", conn);
            cmd.Parameters.AddWithValue("@tip", tip);
            var x = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
            var s = (x == null || x == DBNull.Value) ? "" : x.ToString() ?? "";
            return string.IsNullOrWhiteSpace(s) ? fallback : s;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Seri için sıradaki sıra no'yu (MAX + 1) üretir.
    /// extraWhereSql: ek koşul (örn. "tip=0").
    /// </summary>
    private static async Task<int> GetTransferSiraAsync(
        SqlConnection conn, string table, string seriCol, string siraCol,
        string seri, string? extraWhereSql, SqlTransaction? tx = null)
    {
        // With no matching rows ISNULL gives 0, so the first number is 1. With existing numbers 1,
        // 2 and 5 the result is 6. extraWhereSql is appended as-is after AND, and tx lets the read
        // run inside the caller's transaction.
        var sql = $"SELECT ISNULL(MAX({siraCol}), 0) + 1 FROM {table} WHERE {seriCol} = @seri";
        if (!string.IsNullOrEmpty(extraWhereSql))
            sql += " AND " + extraWhereSql;
        await using var cmd = new SqlCommand(sql, conn, tx);
        cmd.Parameters.AddWithValue("@seri", seri);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync().ConfigureAwait(false));
    }

    /// <summary>fn_KurBul ile güncel döviz kuru; boş veya hata durumunda 1.</summary>
    private static async Task<double> GetTransferDovizKuruAsync(SqlConnection conn, SqlTransaction? tx = null)
    {
        // A NULL from the function becomes 1.0 in SQL, and a null scalar or any exception also
        // yields 1.0, so callers always get a usable multiplier.
        const string doviz = "SELECT ISNULL(dbo.fn_KurBul(GETDATE(), 1, 2), 1.0)";
        try
        {
            await using var c2 = new SqlCommand(doviz, conn, tx);
            var v = await c2.ExecuteScalarAsync().ConfigureAwait(false);
            return v == null || v == DBNull.Value ? 1.0 : Convert.ToDouble(v);
        }
        catch
        {
            return 1.0;
        }
    }

    // ─── PARSE HELPERS ─────────────────────────────────────────────────────────

    private static DateTime? DashRaporTarihTs(JsonElement dateRanges, int idx)
    {
        // Walks the array to position idx and returns null when the value is not an array, idx is
        // out of range, or the element is not truthy by IsJsTruthyTs. A truthy element whose text
        // does not parse gives DateTime.Now rather than null.
        if (dateRanges.ValueKind != JsonValueKind.Array)
            return null;
        var i = 0;
        foreach (var el in dateRanges.EnumerateArray())
        {
            if (i == idx)
            {
                if (!IsJsTruthyTs(el))
                    return null;
                return DateTime.TryParse(JsonValToStrTs(el), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var d) ? d : DateTime.Now;
            }

            i++;
        }
        return null;
    }

    /// <summary>ucretlendirme_verileri JSON içindeki genelToplam.</summary>
    private static double TransferGenelToplamTs(Dictionary<string, object?> r)
    {
        // Expects ucretlendirme_verileri to hold a JSON text. Missing data, non-object JSON, an
        // absent genelToplam or malformed JSON all give 0.
        if (!r.TryGetValue("ucretlendirme_verileri", out var uvObj) || uvObj == null)
            return 0;
        try
        {
            var json = uvObj.ToString() ?? "{}";
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return 0;
            if (!doc.RootElement.TryGetProperty("genelToplam", out var g))
                return 0;
            if (g.ValueKind == JsonValueKind.Number && g.TryGetDouble(out var d))
                return d;
            // Also accepts genelToplam stored as text. NumberStyles.Any with the invariant culture
            // reads "1,250.5" as 1250.5, and unparseable text gives 0.
            if (g.ValueKind == JsonValueKind.String)
                return double.TryParse(g.GetString(), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var d2) ? d2 : 0;
            return 0;
        }
        catch
        {
            return 0;
        }
    }

    internal static bool TransferFaturaliTs(Dictionary<string, object?> r)
    {
        // The numeric status 1 decides first. Otherwise the status name must end in "faturalı" or
        // "faturali", so a name such as "Faturasız" returns false.
        if (DInt(r, "fatura_durumu_deger") == 1) return true;
        var an = DStr(r, "fatura_durumu_adi");
        return Regex.IsMatch(an, "fatural[ıi]$", RegexOptions.IgnoreCase);
    }

    // ─── ATANAN PERSONEL ADLARI ────────────────────────────────────────────────

    private static async Task<Dictionary<int, List<string>>> GetAtananAdlariByIsAsync(SqlConnection conn, List<int> ids)
    {
        var result = new Dictionary<int, List<string>>();
        // Ignores non-positive and repeated ids. More than 2000 ids are split into chunks that are
        // each handled by a recursive call and merged, e.g. 4500 ids run as 2000, 2000 and 500;
        // each recursive call stays under the limit, so the nesting is only one level deep.
        var distinctIds = ids.Where(i => i > 0).Distinct().ToList();
        if (distinctIds.Count == 0) return result;
        if (distinctIds.Count > 2000)
        {
            foreach (var idChunk in distinctIds.Chunk(2000))
                foreach (var kv in await GetAtananAdlariByIsAsync(conn, idChunk.ToList()).ConfigureAwait(false)) result[kv.Key] = kv.Value;
            return result;
        }

        var ph = new List<SqlParameter>();
        var inSql = BuildInClause("aaid", distinctIds.Cast<object>(), ph);
        var rows = new List<(int rowIsId, int userId, string personelKodu)>();
        await using (var cmd = new SqlCommand($@"SELECT is_id, kullanici_id, personel_kodu FROM CALDEVAN_transfer_kullanici WHERE is_id IN ({inSql})", conn))
        {
            cmd.Parameters.AddRange(ph.ToArray());
            await using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await rd.ReadAsync().ConfigureAwait(false))
            {
                var isId = Convert.ToInt32(rd["is_id"]);
                var uid = rd["kullanici_id"] == DBNull.Value ? 0 : Convert.ToInt32(rd["kullanici_id"]);
                var kod = rd["personel_kodu"] != DBNull.Value ? rd["personel_kodu"]?.ToString() ?? "" : "";
                rows.Add((isId, uid, kod));
            }
        }

        // Yalnızca kullanıcı id dolu / personel kodu NULL olanlar için fallback.
        // Personel kodu dolu olanları gereksiz CALDEVAN_kullanicilar sorgusuna sokmuyoruz.
        var needUserLookup = rows.Where(r => string.IsNullOrEmpty(r.personelKodu))
                                 .Select(r => r.userId)
                                 .Where(x => x > 0)
                                 .Distinct()
                                 .ToList();
        var userAd = needUserLookup.Count > 0
            ? await GetKullaniciAdlariAsync(conn, needUserLookup).ConfigureAwait(false)
            : new Dictionary<int, string>();

        // Passes every row's code, including empty ones, to the personnel name lookup.
        var personelKodlari = rows.Select(r => r.personelKodu).ToList();
        var personelAd = await GetPersonelAdlariAsync(conn, personelKodlari).ConfigureAwait(false);

        foreach (var (isIdRow, uid, pkod) in rows)
        {
            string ad;
            // The name comes from the personnel name, then the raw personnel code, then the user
            // name. Rows that end with no name are skipped, so an is_id without any resolvable
            // name is absent from the result. The same name can appear twice if two rows resolve
            // to it.
            if (!string.IsNullOrEmpty(pkod))
                ad = personelAd.TryGetValue(pkod, out var pn) && !string.IsNullOrEmpty(pn) ? pn : pkod;
            else
                ad = userAd.TryGetValue(uid, out var un) ? un : "";
            if (string.IsNullOrEmpty(ad)) continue;
            if (!result.TryGetValue(isIdRow, out var list))
            {
                list = new List<string>();
                result[isIdRow] = list;
            }

            list.Add(ad);
        }

        return result;
    }

    // ─── MÜŞTERİ MAİL / FORM ───────────────────────────────────────────────────

    public async Task<List<string>> GetTransferMusteriMailAdresleriAsync(JsonElement payload)
    {
        // Accepts the id under "servisId" or, when that is missing or non-positive, under "id".
        // Without a positive id it returns an empty list without touching the database.
        var servisId = GetInt(payload, "servisId", 0);
        if (servisId <= 0)
            servisId = GetInt(payload, "id", 0);
        if (servisId <= 0)
            return new List<string>();

        // Makes sure the transfer tables exist before the record is queried.
        await EnsureTransferModuluTablesExistAsync().ConfigureAwait(false);
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);

        string musteri;
        await using (var cmd = new SqlCommand("SELECT musteri FROM CALDEVAN_transfer_kayitlari WHERE id=@id", conn))
        {
            cmd.Parameters.AddWithValue("@id", servisId);
            var o = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
            musteri = o == null || o == DBNull.Value ? "" : o.ToString() ?? "";
        }

        if (string.IsNullOrWhiteSpace(musteri))
            return new List<string>();

        var mikro = new MikroV16Service(_connectionString);
        var adresler = await mikro.GetMusteriMailAdresleriEvraklarAsync(musteri, 0).ConfigureAwait(false);
        // Drops blank addresses, trims the rest and removes duplicates ignoring case; when
        // duplicates differ only in casing, the first form is kept.
        return adresler.Where(x => !string.IsNullOrWhiteSpace(x))
                       .Select(x => x.Trim())
                       .Distinct(StringComparer.OrdinalIgnoreCase)
                       .ToList();
    }

    public async Task<object> SendTransferFormMailAsync(JsonElement payload)
    {
        // Validation returns error objects in a fixed order: the service id is checked first, then
        // the main address, and both checks happen before any form is built.
        var servisId = GetInt(payload, "servisId", 0);
        if (servisId <= 0)
            return new { status = "error", message = "Geçersiz servis id." };

        var hasForm = payload.TryGetProperty("formData", out var form) && form.ValueKind == JsonValueKind.Object;
        var ana = hasForm ? GetStr(form, "anaMailAdresi", "") : "";
        if (string.IsNullOrWhiteSpace(ana))
            return new { status = "error", message = "Ana e-posta adresi girilmedi." };

        var ccList = new List<string>();
        // CC entries that are not strings or are blank are skipped; the rest are added as is,
        // without trimming or removing duplicates.
        if (hasForm && form.TryGetProperty("ccMailAdresleri", out var cc) && cc.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in cc.EnumerateArray())
            {
                if (el.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(el.GetString()))
                    ccList.Add(el.GetString()!);
            }
        }

        // The form HTML is built before any mail call, so a build failure returns its message and
        // nothing is sent.
        var (ok, hata, html) = await BuildServisFormHtmlAsync(servisId).ConfigureAwait(false);
        if (!ok)
            return new { status = "error", message = hata };

        var mail = new MailService(_connectionString);
        var sonuc = await mail.SendMailAsync("transfer-modulu", servisId, ana, ccList, "Transfer Formu Bildirimi", html,
            "Pritezo Bilgilendirme Sistemi").ConfigureAwait(false);
        // Passes the mail service's status and message through unchanged.
        return new { status = sonuc.Status, message = sonuc.Message };
    }

    public async Task<object> RenderTransferFormHtmlAsync(JsonElement payload)
    {
        var servisId = GetInt(payload, "servisId", 0);
        // Does no local id check; a missing or invalid servisId is left to
        // BuildServisFormHtmlAsync to report.
        var (ok, hata, html) = await BuildServisFormHtmlAsync(servisId).ConfigureAwait(false);
        if (!ok)
            return new { status = "error", message = hata };
        return new { status = "success", html = html };
    }

    private static async Task<string> GetTransferFirmaLogoDataUriAsync(SqlConnection conn)
    {
        try
        {
            // Takes the most recently added file in the firm-logo folder.
            await using var cmd = new SqlCommand(@"SELECT TOP 1 dosya_tip, dosya_icerik FROM CALDEVAN_dosyalar
                    WHERE klasor = 'firma-logo' ORDER BY eklenme_tar DESC", conn);
            await using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            if (await rd.ReadAsync().ConfigureAwait(false))
            {
                var icerik = rd["dosya_icerik"] == DBNull.Value ? null : (byte[])rd["dosya_icerik"];
                // A NULL or empty content type defaults to image/png, giving a result such as
                // "data:image/png;base64,...". Empty content, no row, or any error returns "".
                var tip = rd["dosya_tip"] == DBNull.Value ? "image/png" : rd["dosya_tip"].ToString() ?? "";
                if (tip.Length == 0)
                    tip = "image/png";
                if (icerik != null && icerik.Length > 0)
                    return "data:" + tip + ";base64," + Convert.ToBase64String(icerik);
            }
        }
        catch
        {
            /* boş */
        }

        return "";
    }
}
