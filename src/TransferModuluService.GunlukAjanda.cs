/*
 * Builds a calendar-style agenda for one user and date range by querying transfer jobs and vehicle
 * insurance expiries on one open connection. The user's visibility level decides whether the
 * assignee filter comes from the request or is forced to the user's own id and personnel code.
 * Date, status and assignee filters become parameterised WHERE parts; each transfer row is then
 * enriched with assignees and customer titles looked up by id and customer code. Insurance rows
 * are read with the same date window and appended as marker items, and any failure while reading
 * them leaves the transfer results intact.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Serilog;

namespace alvatix;

public partial class TransferModuluService
{
    /// <summary>
    /// Returns the agenda for one date range as a flat list: transfer jobs first, then insurance
    /// expiry entries. Returns an error object when the user's visibility level is neither 0 nor 1.
    /// </summary>
    public async Task<object> TransferGunlukAjandaAsync(JsonElement payload)
    {
        // A missing or unreadable user id falls back to 0, which later also keeps the id itself
        // out of the assignee list.
        var kullaniciId = GetInt(payload, "kullanici_id", 0);
        await EnsureTransferModuluTablesExistAsync().ConfigureAwait(false);
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync().ConfigureAwait(false);

        // Level 1 restricts the agenda to the caller's own jobs; level 0 honours the request's
        // assignee filter; any other value gets the error object before any query runs.
        int servisTuru = await GetGorebilecegiServisTuruAsync(connection, kullaniciId).ConfigureAwait(false);
        if (servisTuru != 0 && servisTuru != 1)
            return new { error = "Yetkiniz Yok" };

        // When "filters" is absent or not an object, filters stays a default JsonElement whose
        // ValueKind is Undefined, so hasFilters is false and every filter below is skipped.
        var filters = payload.TryGetProperty("filters", out var flt) && flt.ValueKind == JsonValueKind.Object ? flt : default;
        var hasFilters = filters.ValueKind == JsonValueKind.Object;

        var now = DateTime.Now;
        DateTime filterStartDate = now.Date;
        DateTime filterEndDate = now.Date;

        // With only one element the end stays today, so a start after today yields a window where
        // start is later than end and no rows match.
        if (hasFilters && filters.TryGetProperty("dateRanges", out var dr) && dr.ValueKind == JsonValueKind.Array)
        {
            var arr = dr.EnumerateArray().ToList();
            if (arr.Count > 0) filterStartDate = ParseDateOnlyTs(arr[0], now.Date);
            if (arr.Count > 1) filterEndDate = ParseDateOnlyTs(arr[1], now.Date);
        }

        filterStartDate = filterStartDate.Date;
        // Widens the end to the last second of its day, so a one-day range D to D covers D
        // 00:00:00 through D 23:59:59 inclusive.
        filterEndDate = filterEndDate.Date.AddDays(1).AddSeconds(-1);

        // tarihTuru 1 filters on the record's creation date column; any other value filters on the
        // job date.
        int tarihTuru = hasFilters ? GetInt(filters, "tarihTuru", 0) : 0;
        var durumlar = new List<int>();
        // Entries that don't parse as integers are silently dropped, so an all-invalid list
        // applies no status filter.
        if (hasFilters && filters.TryGetProperty("durumlar", out var d) && d.ValueKind == JsonValueKind.Array)
            foreach (var x in d.EnumerateArray())
                if (int.TryParse(JsonValToStrTs(x), out var dn)) durumlar.Add(dn);

        var assignees = new List<string>();
        // For level-1 users the request's assignees are ignored; both the numeric user id and the
        // trimmed personnel code are used so either kind of stored assignment matches.
        if (servisTuru == 1)
        {
            if (kullaniciId > 0)
                assignees.Add(kullaniciId.ToString());
            var personelKodu = await GetPersonelKoduAsync(connection, kullaniciId).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(personelKodu))
                assignees.Add(personelKodu.Trim());
        }
        else if (hasFilters && filters.TryGetProperty("assignees", out var asel) && asel.ValueKind == JsonValueKind.Array)
        {
            foreach (var v in asel.EnumerateArray())
            {
                var x = JsonValToStrTs(v);
                if (!string.IsNullOrEmpty(x)) assignees.Add(x);
            }
        }

        var sqlParams = new List<SqlParameter>();
        var whereParts = new List<string>();
        if (tarihTuru == 1)
            whereParts.Add("tk.kayit_tarih >= @ilk AND tk.kayit_tarih <= @son");
        else
            whereParts.Add("tk.tarih >= @ilk AND tk.tarih <= @son");
        sqlParams.Add(new SqlParameter("@ilk", filterStartDate));
        sqlParams.Add(new SqlParameter("@son", filterEndDate));

        // Atanan kişi alt sorgusu
        if (assignees.Count > 0)
        {
            // Keeps only all-digit assignees that fit in an int; e.g. ["15", "P07"] gives tr =
            // [15], so 15 is matched against both personnel code and user id while "P07" only
            // against personnel code.
            var tr = assignees
                .Where(a => a.Length > 0 && a.All(char.IsDigit))
                .Select(a => int.TryParse(a, out int v) ? (int?)v : null)
                .Where(v => v.HasValue)
                .Select(v => (object)v!.Value)
                .ToList();
            // sqlParams is the list bound to the command later, so the condition text returned
            // here and the parameters must stay in the same list.
            var tcond = BuildInClause("tak", assignees.Cast<object>(), sqlParams);
            var subParts = $"tk.id IN (SELECT is_id FROM CALDEVAN_transfer_kullanici WHERE personel_kodu IN ({tcond})";
            if (tr.Count > 0)
            {
                // IID=kullanici_id olarak da eşleştir
                var tcond2 = BuildInClause("tan", tr, sqlParams);
                subParts += $" OR kullanici_id IN ({tcond2})";
            }
            subParts += ")";
            whereParts.Add(subParts);
        }
        if (durumlar.Count > 0)
        {
            var cond = BuildInClause("tdur", durumlar.Cast<object>(), sqlParams);
            whereParts.Add($"tk.durum IN ({cond})");
        }

        // The date condition is always present, so whereParts is never empty and the clause is
        // always valid.
        string whereClause = "WHERE " + string.Join(" AND ", whereParts);
        string sql = $@"
                SELECT tk.id, tk.tarih, tk.son_tarih, tk.yapilacak_is, tk.musteri, tk.arac_plaka, tk.durum,
                       td.id AS durum_id, td.renk AS durum_renk
                FROM CALDEVAN_transfer_kayitlari tk
                LEFT OUTER JOIN CALDEVAN_transfer_durumlari td ON td.id = tk.durum
                {whereClause}
                ORDER BY tk.tarih DESC";

        var list = new List<Dictionary<string, object?>>();
        await using (var command = new SqlCommand(sql, connection))
        {
            command.Parameters.AddRange(sqlParams.ToArray());
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                var row = new Dictionary<string, object?>();
                for (int i = 0; i < reader.FieldCount; i++)
                    row[reader.GetName(i)] = reader.GetValue(i) == DBNull.Value ? null : reader.GetValue(i);
                list.Add(row);
            }
        }

        // Runs only after the transfer reader is disposed, since the same connection is reused;
        // any exception is swallowed so the agenda is still returned.
        try
        {
            await KaskoBildirimKontrolAsync(connection, kullaniciId).ConfigureAwait(false);
        }
        catch { }

        // Kasko/Sigorta bitiş tarihleri
        var kaskoList = new List<object>();
        // The insurance query reuses only the date window; assignee, status and tarihTuru filters
        // do not apply to these entries.
        try
        {
            await using var kscmd = new SqlCommand(
                @"SELECT id, arac_kodu, tur, bitis_tarihi, belge_no FROM CALDEVAN_arac_sigortalari
                    WHERE bitis_tarihi IS NOT NULL AND bitis_tarihi >= @ilk AND bitis_tarihi <= @son", connection);
            kscmd.Parameters.AddWithValue("@ilk", filterStartDate);
            kscmd.Parameters.AddWithValue("@son", filterEndDate);
            await using var kr = await kscmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await kr.ReadAsync().ConfigureAwait(false))
            {
                int id = Convert.ToInt32(kr["id"]);
                string aracKodu = kr["arac_kodu"] != null && kr["arac_kodu"] != DBNull.Value ? (kr["arac_kodu"]?.ToString() ?? "") : "";
                string tur = kr["tur"] != null && kr["tur"] != DBNull.Value ? (kr["tur"]?.ToString() ?? "") : "";
                // Any type other than exactly "kasko", including an empty or null value, is
                // labelled as general insurance.
                string turLabel = tur == "kasko" ? "Kasko" : "Sigorta";
                object bitisTarihi = kr["bitis_tarihi"] == DBNull.Value ? null : kr["bitis_tarihi"];
                string belgeNo = kr["belge_no"] != null && kr["belge_no"] != DBNull.Value ? (kr["belge_no"]?.ToString() ?? "") : "";
                string tarihIso = bitisTarihi is DateTime bt ? bt.ToString("o") : null;
                // The string id with a prefix keeps these entries distinguishable from the integer
                // ids of transfer items in the combined list.
                kaskoList.Add(new
                {
                    id = $"kasko-{id}",
                    durum_id = (object)null,
                    tarih = bitisTarihi,
                    son_tarih = bitisTarihi,
                    tarih_iso = tarihIso,
                    son_tarih_iso = tarihIso,
                    is_kasko = true,
                    durum_renk = "#dc2626",
                    baslik = $"🛡️ {turLabel} bitiş — {aracKodu}" + (!string.IsNullOrEmpty(belgeNo) ? $" ({belgeNo})" : ""),
                    extendedProps = new { tur = "kasko_sigorta_bitis", plaka = aracKodu }
                });
            }
        }
        catch { /* kasko tablo yoksa sessiz devam */ }

        // With no transfer rows the assignee and customer lookups are skipped and only insurance
        // entries are returned, which may be an empty list.
        if (list.Count == 0)
            return kaskoList;

        // Atanan kişileri getir
        var ids = list.Select(r => Convert.ToInt32(r["id"])).ToList();
        var atananByIs = await GetAtananByIsAsync(connection, ids).ConfigureAwait(false);

        // Cari ünvanları
        var cariKods = list.Select(r => r.TryGetValue("musteri", out var m) ? (m?.ToString() ?? "") : "").ToList();
        var cariMap = await GetCariUnvanlariAsync(connection, cariKods).ConfigureAwait(false);

        var takvimItems = new List<object>();

        foreach (var r in list)
        {
            int id = Convert.ToInt32(r["id"]);
            // Tags are stripped before truncating to 100 characters, so markup doesn't use up the
            // length budget.
            string yapilacaklIs = StripTagsTs(r["yapilacak_is"] as string);
            yapilacaklIs = SubstrTs(yapilacaklIs, 100);

            string cariKod = r.TryGetValue("musteri", out var mv) ? (mv?.ToString() ?? "") : "";
            // A customer code with no title leaves cariUnvan null, which is normalised to an empty
            // string and then dropped from the title.
            cariMap.TryGetValue(cariKod, out var cariUnvan);
            cariUnvan = SubstrTs(cariUnvan ?? "", 60);

            string plaka = r["arac_plaka"] as string;

            var parts = new List<string>();
            if (!string.IsNullOrEmpty(cariUnvan)) parts.Add(cariUnvan);
            // The task text is the subject, falling back to the plate; e.g. title "X Ltd" with an
            // empty task and plate "P1" gives "X Ltd — P1", and with none of the three the title
            // is "Transfer #id".
            string konu = !string.IsNullOrEmpty(yapilacaklIs) ? yapilacaklIs : plaka;
            if (!string.IsNullOrEmpty(konu)) parts.Add(konu);
            string baslik = parts.Count > 0 ? string.Join(" — ", parts) : $"Transfer #{id}";

            var tarihObj = r["tarih"];
            var sonTarihObj = r["son_tarih"];
            string tarihIso = tarihObj is DateTime td ? td.ToString("o") : null;
            string sonTarihIso = sonTarihObj is DateTime st ? st.ToString("o") : null;

            takvimItems.Add(new
            {
                id,
                durum_id = r["durum_id"],
                tarih = tarihObj,
                son_tarih = sonTarihObj,
                tarih_iso = tarihIso,
                son_tarih_iso = sonTarihIso,
                durum_renk = !string.IsNullOrEmpty(r["durum_renk"]?.ToString()) ? r["durum_renk"]?.ToString() : "#00875a",
                baslik,
                extendedProps = new
                {
                    atananlar = atananByIs.TryGetValue(id, out var ats) ? ats : new List<object>()
                }
            });
        }

        var allItems = new List<object>();
        allItems.AddRange(takvimItems);
        allItems.AddRange(kaskoList);
        return allItems;
    }
}
