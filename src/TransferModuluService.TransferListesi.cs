/*
 * Lists transfer records for the calling user as display-ready objects. The user id is read from
 * the JSON payload, the user's visibility level is checked, and a parameterized SQL query over the
 * records and their lookup tables is built from the optional filters. The matching rows are then
 * enriched with batch lookups of account titles, service names, assigned staff names and
 * responsible-user names, and each row is projected to an anonymous object. One open connection is
 * shared by every helper call, and the @params list is shared with BuildInClause while the query
 * is built.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace alvatix;

/// <summary>Transfer Modülü API endpointlerinin iş mantığı.</summary>
public partial class TransferModuluService
{
    // ═══════════════════════════════════════════════════════════════════════════
    //  GET _transfer.listele360
    // ═══════════════════════════════════════════════════════════════════════════

    /// <summary>_transfer.listele360 — Transfer kayıtlarını listeler.</summary>
    public async Task<object> GetTransfersAsync(JsonElement payload)
    {
        int kullaniciId = GetInt(payload, "kullanici_id");

        // The table check runs before the connection is opened, so the queries below can assume
        // the tables are present.
        await EnsureTransferModuluTablesExistAsync().ConfigureAwait(false);

        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);

        // Only levels 0 and 1 may list records. Any other level returns an error object instead of
        // throwing. Level 1 limits the results to the caller's own assignments (see below), while
        // level 0 takes its assignee filter from the payload.
        int servisTuru = await GetGorebilecegiServisTuruAsync(conn, kullaniciId).ConfigureAwait(false);
        if (servisTuru != 0 && servisTuru != 1)
            return new { error = "Yetkiniz Yok" };

        // Every filter read below depends on this flag, so a "filters" value that is missing or is
        // not a JSON object means no filters at all.
        bool hasFilters = payload.TryGetProperty("filters", out var filters) && filters.ValueKind == JsonValueKind.Object;
        var searchValue = GetStr(payload, "searchValue", "");

        // Tarih aralığı
        DateTime tarihIlk, tarihSon;
        {
            // Both bounds default to today. If dateRanges has a single element, only the start
            // moves and the end stays today. Elements that cannot be parsed fall back to today
            // through ParseDateOnlyTs.
            var bugun = DateTime.Now;
            tarihIlk = bugun.Date;
            tarihSon = bugun.Date;
            if (hasFilters && filters.TryGetProperty("dateRanges", out var drEl) && drEl.ValueKind == JsonValueKind.Array)
            {
                var drArr = drEl.EnumerateArray().ToList();
                if (drArr.Count > 0) tarihIlk = ParseDateOnlyTs(drArr[0], bugun.Date);
                if (drArr.Count > 1) tarihSon = ParseDateOnlyTs(drArr[1], bugun.Date);
            }
            tarihIlk = tarihIlk.Date;
            // The end is moved to 23:59:59 of its own day, so the inclusive "<=" comparison covers
            // the whole last day.
            tarihSon = tarihSon.Date.AddDays(1).AddSeconds(-1);
        }

        // tarihTuru 1 filters on kayit_tarih. Any other value, or no filters, filters on tarih.
        int tarihTuru = hasFilters ? GetInt(filters, "tarihTuru") : 0;
        var durumlar = new List<int>();
        // Status entries that do not parse as integers are dropped without error.
        if (hasFilters && filters.TryGetProperty("durumlar", out var durEl) && durEl.ValueKind == JsonValueKind.Array)
            foreach (var d in durEl.EnumerateArray())
                if (int.TryParse(JsonValToStrTs(d), out var v)) durumlar.Add(v);

        // Customer codes are kept as strings, and empty entries are skipped.
        var secilenMusteriler = new List<string>();
        if (hasFilters && filters.TryGetProperty("secilenMusteriler", out var smEl) && smEl.ValueKind == JsonValueKind.Array)
            foreach (var sm in smEl.EnumerateArray())
            {
                var s = JsonValToStrTs(sm);
                if (!string.IsNullOrEmpty(s)) secilenMusteriler.Add(s);
            }

        var assigneeDegerleri = new List<string>();
        // For level 1, any payload assignees are ignored. The filter is forced to the caller's
        // numeric id (only when positive) and the caller's trimmed staff code (when one exists).
        if (servisTuru == 1)
        {
            if (kullaniciId > 0) assigneeDegerleri.Add(kullaniciId.ToString());
            var personelKodu = await GetPersonelKoduAsync(conn, kullaniciId).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(personelKodu))
                assigneeDegerleri.Add(personelKodu.Trim());
        }
        else if (hasFilters && filters.TryGetProperty("assignees", out var assEl) && assEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var a in assEl.EnumerateArray())
            {
                var s = JsonValToStrTs(a);
                if (!string.IsNullOrEmpty(s)) assigneeDegerleri.Add(s);
            }
        }

        var @params = new List<SqlParameter>();
        var whereParts = new List<string>();

        // A non-empty search replaces the date condition entirely. Searching matches yapilacak_is
        // over all dates, and the search text is wrapped in % wildcards.
        if (!string.IsNullOrEmpty(searchValue))
        {
            whereParts.Add("tk.yapilacak_is LIKE @arama");
            @params.Add(new SqlParameter("@arama", $"%{searchValue}%"));
        }
        else if (tarihTuru == 1)
        {
            whereParts.Add("tk.kayit_tarih >= @ilk AND tk.kayit_tarih <= @son");
            @params.Add(new SqlParameter("@ilk", tarihIlk));
            @params.Add(new SqlParameter("@son", tarihSon));
        }
        else
        {
            whereParts.Add("tk.tarih >= @ilk AND tk.tarih <= @son");
            @params.Add(new SqlParameter("@ilk", tarihIlk));
            @params.Add(new SqlParameter("@son", tarihSon));
        }

        // Matches records linked through CALDEVAN_transfer_kullanici. Every value is compared to
        // personel_kodu, and the all-digit values are also compared to kullanici_id. For example,
        // assignees ["12","P07"] give personel_kodu IN (two placeholders) OR kullanici_id IN (one
        // placeholder holding 12).
        if (assigneeDegerleri.Count > 0)
        {
            // The all-digit check removes signs and spaces, and TryParse then drops digit strings
            // that overflow int, such as "99999999999".
            var aktifPersonelIds = assigneeDegerleri
                .Where(a => a.Length > 0 && a.All(char.IsDigit))
                .Select(a => int.TryParse(a, out var v) ? v : (int?)null)
                .Where(v => v.HasValue)
                .Select(v => (object)v!.Value)
                .ToList();
            var pkIn = BuildInClause("ak", assigneeDegerleri.Cast<object>(), @params);
            var cond = $"tk.id IN (SELECT is_id FROM CALDEVAN_transfer_kullanici WHERE personel_kodu IN ({pkIn})";
            if (aktifPersonelIds.Count > 0)
            {
                var pIn = BuildInClause("an", aktifPersonelIds, @params);
                cond += $" OR kullanici_id IN ({pIn})";
            }
            // Closes the subquery parenthesis opened in cond.
            cond += ")";
            whereParts.Add(cond);
        }

        if (secilenMusteriler.Count > 0)
        {
            var ph = BuildInClause("mus", secilenMusteriler.Cast<object>(), @params);
            whereParts.Add($"tk.musteri IN ({ph})");
        }

        if (durumlar.Count > 0)
        {
            var ph = BuildInClause("dur", durumlar.Cast<object>(), @params);
            whereParts.Add($"tk.durum IN ({ph})");
        }

        // One of the three branches above always adds a condition, so a WHERE clause is always
        // produced here.
        var where = whereParts.Count > 0 ? "WHERE " + string.Join(" AND ", whereParts) : "";

        // Only placeholder text is interpolated into the SQL. All filter values travel as
        // parameters.
        var query = $@"SELECT tk.*, td.durum_adi, td.renk, tt.adi AS is_tipi_adi, ttr.adi AS is_turu_adi, tct.adi AS is_cagri_turu, pfd.deger AS fatura_durumu_deger
                FROM CALDEVAN_transfer_kayitlari tk
                LEFT OUTER JOIN CALDEVAN_transfer_parametreler pfd ON pfd.id = tk.fatura_durumu
                LEFT OUTER JOIN CALDEVAN_transfer_durumlari td ON td.id = tk.durum
                LEFT OUTER JOIN CALDEVAN_is_tipleri tt ON tt.id = tk.is_tipi
                LEFT OUTER JOIN CALDEVAN_is_turleri ttr ON ttr.id = tk.is_turu
                LEFT OUTER JOIN CALDEVAN_cagri_turleri tct ON tct.id = tk.cagri
                {where}
                ORDER BY tk.tarih DESC";

        var rows = new List<Dictionary<string, object?>>();
        // The block disposes the reader before the batch lookups reuse the same connection. By
        // default a SqlConnection allows only one open reader at a time.
        using (var cmd = new SqlCommand(query, conn))
        {
            cmd.Parameters.AddRange(@params.ToArray());
            using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                var r = new Dictionary<string, object?>();
                // DBNull becomes null. If a column name repeats, such as a tk column that shares a
                // name with a joined alias, the later column overwrites the earlier one in the
                // dictionary.
                for (int i = 0; i < reader.FieldCount; i++)
                    r[reader.GetName(i)] = reader.GetValue(i) == DBNull.Value ? null : reader.GetValue(i);
                rows.Add(r);
            }
        }

        // With no rows, the method returns early and skips every batch lookup.
        if (rows.Count == 0)
            return new List<object>();

        // Batch queries
        var ids = rows.Select(r => Convert.ToInt32(r["id"])).ToList();
        // Missing or null customer and supplier codes become "", and both lists are passed to one
        // title lookup.
        var musterileri = rows.Select(r => r.TryGetValue("musteri", out var v) ? v?.ToString() ?? "" : "").ToList();
        var tedarikciKodlari = rows.Select(r => r.TryGetValue("tedarikci_cari_kod", out var v) ? v?.ToString() ?? "" : "").ToList();

        var cariUnvanlari = await GetCariUnvanlariAsync(conn, musterileri.Concat(tedarikciKodlari).ToList()).ConfigureAwait(false);

        // The type and code pairs are looked up together. The results are read back under a
        // "type:code" key when each row is built.
        var hizmetTipKod = rows.Select(r =>
        {
            var tip = r.TryGetValue("verilen_hizmet_tip", out var v) ? (v?.ToString() ?? "") : "";
            var kod = r.TryGetValue("verilen_hizmet_kod", out var v2) ? (v2?.ToString() ?? "") : "";
            return (tip, kod);
        }).ToList();
        var hizmetAdlari = await GetVerilenHizmetAdlariAsync(conn, hizmetTipKod).ConfigureAwait(false);

        // Transfer kullanıcıları
        var transferKullaniciData = new List<(int isId, int kullaniciId, string personelKodu)>();
        // Ids are queried in chunks of 2000, which keeps each command under SQL Server's limit of
        // 2100 parameters.
        if (ids.Count > 0)
        {
            foreach (var idChunk in ids.Chunk(2000))
            {
                var idParams = new List<SqlParameter>();
                var idIn = BuildInClause("lid", idChunk.Cast<object>(), idParams);
                using var cmd = new SqlCommand($@"SELECT is_id, kullanici_id, personel_kodu FROM CALDEVAN_transfer_kullanici WHERE is_id IN ({idIn})", conn);
                cmd.Parameters.AddRange(idParams.ToArray());
                using var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                while (await rdr.ReadAsync().ConfigureAwait(false))
                {
                    int isId = Convert.ToInt32(rdr["is_id"]);
                    // A null user id becomes 0, and a null staff code becomes "".
                    int kId = rdr["kullanici_id"] == DBNull.Value ? 0 : Convert.ToInt32(rdr["kullanici_id"]);
                    string pk = rdr["personel_kodu"] != DBNull.Value ? rdr["personel_kodu"]?.ToString() ?? "" : "";
                    transferKullaniciData.Add((isId, kId, pk));
                }
            }
        }

        // User names are fetched only for links that have no staff code and a positive user id,
        // without duplicates.
        var aktifKullaniciIds = transferKullaniciData
            .Where(a => string.IsNullOrEmpty(a.personelKodu))
            .Select(a => a.kullaniciId)
            .Where(x => x > 0)
            .Distinct()
            .ToList();
        var aktifAdlari = aktifKullaniciIds.Count > 0
            ? await GetKullaniciAdlariAsync(conn, aktifKullaniciIds).ConfigureAwait(false)
            : new Dictionary<int, string>();

        var personelKodlari = transferKullaniciData.Select(a => a.personelKodu).ToList();
        var personelAdlari = await GetPersonelAdlariAsync(conn, personelKodlari).ConfigureAwait(false);

        var isPersonelleri = new Dictionary<int, List<string>>();
        foreach (var (isId, kId, pk) in transferKullaniciData)
        {
            // Name preference: the looked-up staff name, else the raw staff code, else the user
            // name for kId, else "". An empty result is not added, so a link with code "" and an
            // unknown user contributes no name.
            string perAd = !string.IsNullOrEmpty(pk) && personelAdlari.TryGetValue(pk, out var p) && !string.IsNullOrEmpty(p)
                ? p : (!string.IsNullOrEmpty(pk) ? pk : (aktifAdlari.TryGetValue(kId, out var a) ? a : ""));
            if (!string.IsNullOrEmpty(perAd))
            {
                if (!isPersonelleri.TryGetValue(isId, out var list)) { list = new List<string>(); isPersonelleri[isId] = list; }
                list.Add(perAd);
            }
        }

        // A null or missing sorumlusu becomes 0 before the name lookup.
        var sorumluIds = rows.Select(r => r.TryGetValue("sorumlusu", out var s) && s != null ? RIntFromObj(s) : 0).ToList();
        var sorumluAdlari = await GetKullaniciAdlariAsync(conn, sorumluIds).ConfigureAwait(false);

        // The time is taken once, so every row's deadline is compared with the same instant.
        var now = DateTime.Now;
        var liste = new List<object>();

        foreach (var r in rows)
        {
            int id = Convert.ToInt32(r["id"]);
            string? durumAdi = r["durum_adi"]?.ToString();
            string? renk = r["renk"]?.ToString();
            int durum = RIntFromObj(r["durum"]);
            // A row with no matching status record, or with durum 0, is shown as "Tamamlandı". It
            // gets a green default colour unless the join supplied a colour.
            if (durumAdi == null || durum == 0)
            {
                durumAdi = "Tamamlandı";
                if (string.IsNullOrEmpty(renk)) renk = "#00875a";
            }

            // A missing deadline becomes DateTime.MinValue, so a "Beklemede" row without a
            // deadline is reported as "Geçti".
            DateTime termin = r["termin_tarihi"] is DateTime dt ? dt : DateTime.MinValue;
            string terminDurumu = "";
            // A waiting row maps to "Geçti" if its deadline has passed and to "Beklemede" if the
            // deadline is ahead. A completed row maps to "Geçmedi". Every other status, or a
            // deadline exactly equal to now, gives "".
            if (termin < now && durumAdi == "Beklemede") terminDurumu = "Geçti";
            else if (termin > now && durumAdi == "Beklemede") terminDurumu = "Beklemede";
            else if (durumAdi == "Tamamlandı") terminDurumu = "Geçmedi";

            string sure = TarihFarkiTs(r["tarih"], r["son_tarih"]);
            string sf = r["evrak_seri"]?.ToString() ?? "";
            string ss = r["evrak_sira"]?.ToString() ?? "";
            // Trimming the slash handles missing parts. Seri "A" with an empty sira gives "A/" and
            // then "A", and two empty parts give "".
            string formatliSoz = $"{sf}/{ss}".Trim('/');

            string hizmetTipi = r["verilen_hizmet_tip"]?.ToString() ?? "";
            string hizmetKodu = r["verilen_hizmet_kod"]?.ToString() ?? "";
            // A service name is looked up only when a code exists, using the same "type:code" key
            // as the batch lookup.
            string hizmetAdi = !string.IsNullOrEmpty(hizmetKodu) && hizmetAdlari.TryGetValue($"{hizmetTipi}:{hizmetKodu}", out var ha) ? ha : "";

            string musteri = r["musteri"]?.ToString() ?? "";
            string tedarikciKod = r["tedarikci_cari_kod"]?.ToString() ?? "";
            // The supplier title is looked up only for a non-empty code. Otherwise it stays "" and
            // tedarikci_cari shows just the code.
            string tedarikciAdi = !string.IsNullOrEmpty(tedarikciKod) && cariUnvanlari.TryGetValue(tedarikciKod, out var tda) ? tda : "";

            // Several output fields are fixed values, such as cari_kod, bolge and grup, which are
            // always "". Status, deadline, service, supplier and monetary fields come from the
            // lookups and conversions above. Text fields pass through StripTagsTs, and numeric
            // columns pass through RIntFromObj or RNumFromObj.
            liste.Add(new
            {
                id,
                no = id.ToString(),
                kayit_tarih = r["kayit_tarih"],
                islem_tarih = r["islem_tarih"],
                tarih = r["tarih"],
                talep_tarihi = r["talep_tarihi"],
                son_tarih = r["son_tarih"],
                termin_tarihi = r["termin_tarihi"],
                musteri_unvan = cariUnvanlari.TryGetValue(musteri, out var mu) ? mu : "",
                musteri,
                cari_kod = "",
                bolge = "",
                sure_gun = sure,
                sozlesme = "Sözleşme Yok",
                sorumlusu = sorumluAdlari.TryGetValue(RIntFromObj(r["sorumlusu"]), out var sa) ? sa : "",
                personeller = isPersonelleri.TryGetValue(id, out var pl) ? string.Join(", ", pl) : "",
                yapilacak_is = StripTagsTs(r["yapilacak_is"]?.ToString() ?? ""),
                guncel_durum = StripTagsTs(r["guncel_durum"]?.ToString() ?? ""),
                sonuc = StripTagsTs(r["sonuc"]?.ToString() ?? ""),
                durum = durumAdi,
                durum_renk = renk ?? "",
                arayan = r["arayan"],
                irtibat = r["irtibat"],
                is_tipi = r["is_tipi_adi"],
                is_turu = r["is_turu_adi"],
                grup = "",
                gerceklesen = "Henüz yanıtlanmadı",
                cagri = r["is_cagri_turu"],
                tam_alan = "",
                sozlesme_formatli = formatliSoz,
                evrak_seri = sf,
                evrak_sira = ss,
                merkezi_satis = r["sormMerk"],
                zamanin_durumu = (object?)null,
                termin_durumu = terminDurumu,
                gidecek_adres = r["alinacak_yer"]?.ToString() ?? "",
                hizmet_kodu = string.IsNullOrEmpty(hizmetAdi) ? hizmetKodu : $"{hizmetKodu} - {hizmetAdi}",
                hizmet_tipi = hizmetTipi == "stok" ? "Stok" : (hizmetTipi == "hizmet" ? "Hizmet" : ""),
                tedarik_firma = RIntFromObj(r["calisma_tipi"]) == 1 ? "Tedarik" : "Kendimiz",
                fatura_durum = RIntFromObj(r["fatura_durumu_deger"]) == 1 ? "Faturalı" : "Faturasız",
                tedarikci_cari = string.IsNullOrEmpty(tedarikciAdi) ? tedarikciKod : $"{tedarikciKod} - {tedarikciAdi}",
                arac_plaka = r["arac_plaka"]?.ToString() ?? "",
                km_baslangic = RIntFromObj(r["km_baslangic"]),
                km_bitis = RIntFromObj(r["km_bitis"]),
                gun_sayisi = RIntFromObj(r["hizmet_gun_sayisi"]),
                ucret = RNumFromObj(r["ucret"]),
                toplam_ucret = RNumFromObj(r["toplam_ucret"]),
                toplam_ucret_try = RNumFromObj(r["toplam_ucret_try"]),
                maliyet = RNumFromObj(r["maliyet"]),
                kar = RNumFromObj(r["kar"]),
                sofor_tahsilat_tutari = RNumFromObj(r["sofor_tahsilat_tutari"]),
            });
        }

        // The list keeps the ORDER BY tk.tarih DESC order of the main query.
        return liste;
    }
}
