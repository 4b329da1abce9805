/*
 * Reads service jobs from CALDEVAN_istak for a list view and a calendar view, and writes status or
 * date changes back to them. Both read methods share one flow: they parse filters from the JSON
 * payload and open a connection. They then ask GetGorebilecegiServisTuruAsync for the caller's
 * visibility level and build a parameterized WHERE clause, with BuildInClause adding list
 * parameters to the same sqlParams collection. The list method then runs follow-up lookups on the
 * same connection for invoice numbers, cost-center names and order lines. The two update methods
 * stamp islem_tarih with the server time on every successful write.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Hosting.WindowsServices;
using System.Net.Http.Headers;
using QRCoder;
using PuppeteerSharp;
using System.Net.Http.Json;

namespace alvatix;

public partial class TechnicalService
{
    /// <summary>
    /// Returns an error object, an empty list, or a list of row dictionaries. When aramaMi is true,
    /// a text search on yapilacak_is replaces the date range, but the assignee, customer and status
    /// filters still apply.
    /// </summary>
    public async Task<object> GetServislerHareketAsync(JsonElement payload, bool aramaMi)
    {
        int kullaniciId = GetInt(payload, "kullanici_id", 0);
        string searchValue = GetStr(payload, "searchValue", "");
        var f = ParseServisFiltre(payload);

        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync();

        var gorebilecegiServisTipi = await GetGorebilecegiServisTuruAsync(conn, kullaniciId);
        // Only levels 0 and 1 get past this point; any other value, including an unknown user,
        // ends with the "Yetkiniz Yok" error.
        if (gorebilecegiServisTipi is not 0 and not 1)
        {
            return new { result = "error", value = "Yetkiniz Yok" };
        }

        var atananlar = f.Atanan.ToList();
        // At level 1 the requested assignee filter is discarded, so the caller only ever sees jobs
        // assigned to themselves; level 0 keeps whatever assignees were requested.
        if (gorebilecegiServisTipi == 1) atananlar = new List<int> { kullaniciId };

        var sqlParams = new List<SqlParameter>();
        string filtre;
        if (aramaMi)
        {
            filtre = "CALDEVAN_istak.yapilacak_is LIKE @arama";
            // The term is wrapped in % so it matches anywhere in the text. An empty term becomes
            // "%%", which matches every row whose yapilacak_is is not NULL.
            sqlParams.Add(new SqlParameter("@arama", "%" + searchValue + "%"));
        }
        else
        {
            // TarihTuru 1 bounds the record date on both sides. Any other value requires the job
            // to start on or after @ilk and end on or before @son. A job running past either
            // bound, or one with a NULL son_tarih, is therefore left out.
            filtre = f.TarihTuru == 1
                ? "CALDEVAN_istak.kayit_tarih >= @ilk AND CALDEVAN_istak.kayit_tarih <= @son"
                : "CALDEVAN_istak.tarih >= @ilk AND CALDEVAN_istak.son_tarih <= @son";
            sqlParams.Add(new SqlParameter("@ilk", f.IlkTarih));
            sqlParams.Add(new SqlParameter("@son", f.SonTarih));
        }

        // Each list filter is appended only when its list has entries, so an empty list means no
        // restriction rather than no rows.
        if (atananlar.Count > 0)
            filtre += $" AND CALDEVAN_istak.id IN (SELECT is_id FROM CALDEVAN_istak_kullanici WHERE kullanici_id IN ({BuildInClause("at", atananlar.Cast<object>(), sqlParams)}))";
        if (f.SecilenMusteriler.Count > 0)
            filtre += $" AND CALDEVAN_istak.musteri IN ({BuildInClause("mus", f.SecilenMusteriler.Cast<object>(), sqlParams)})";
        if (f.Durumlar.Count > 0)
            filtre += $" AND CALDEVAN_istak.durum IN ({BuildInClause("dur", f.Durumlar.Cast<object>(), sqlParams)})";

        // STRING_AGG joins the names of all users assigned to the job into one comma-separated
        // column. The LEFT joins keep jobs whose status, type, customer or owner has no matching
        // lookup row.
        var sql = $@"SELECT CALDEVAN_istak.*, ids.durum_adi, tp.adi AS is_tipi_adi, tr.adi AS is_turu_adi,
                    ct.adi AS is_cagri_turu, c.cari_unvan1 AS ad, sorumlu.tamad AS sorumlu_adi,
                    (SELECT STRING_AGG(k.tamad, ', ') FROM CALDEVAN_istak_kullanici ik2 JOIN CALDEVAN_kullanicilar k ON k.id = ik2.kullanici_id WHERE ik2.is_id = CALDEVAN_istak.id) AS kisiler
                FROM CALDEVAN_istak
                LEFT OUTER JOIN CALDEVAN_is_durumlari ids ON ids.id = CALDEVAN_istak.durum
                LEFT OUTER JOIN CALDEVAN_is_tipleri tp ON tp.id = CALDEVAN_istak.is_tipi
                LEFT OUTER JOIN CALDEVAN_is_turleri tr ON tr.id = CALDEVAN_istak.is_turu
                LEFT OUTER JOIN CALDEVAN_cagri_turleri ct ON ct.id = CALDEVAN_istak.cagri
                LEFT OUTER JOIN CARI_HESAPLAR c ON c.cari_kod = CALDEVAN_istak.musteri
                LEFT OUTER JOIN CALDEVAN_kullanicilar sorumlu ON sorumlu.id = CALDEVAN_istak.sorumlusu
                WHERE {filtre} ORDER BY CALDEVAN_istak.tarih DESC";

        var rows = new List<Dictionary<string, object?>>();
        await using (var cmd = new SqlCommand(sql, conn))
        {
            cmd.Parameters.AddRange(sqlParams.ToArray());
            await using var rd = await cmd.ExecuteReaderAsync();
            while (await rd.ReadAsync())
            {
                var d = new Dictionary<string, object?>();
                // DBNull is turned into null here, so later "as DateTime?" casts and ?.ToString()
                // calls behave uniformly on missing values.
                for (int i = 0; i < rd.FieldCount; i++) d[rd.GetName(i)] = rd.GetValue(i) == DBNull.Value ? null : rd.GetValue(i);
                rows.Add(d);
            }
        }
        // Returning early also skips the form-series lookup when nothing matched.
        if (rows.Count == 0) return new List<object>();

        var servisFormSerisi = await GetServisFormSerisiAsync(conn);
        var data = new List<Dictionary<string, object?>>();
        foreach (var row in rows)
        {
            // Deger yields null for a column that is absent from the result, as well as for one
            // that is NULL.
            object? Deger(string kolon) => row.TryGetValue(kolon, out var v) ? v : null;
            string Metin(string kolon) => Deger(kolon)?.ToString() ?? "";

            int id = Convert.ToInt32(Deger("id"));
            string evrakSeri = Metin("evrak_seri"), evrakSira = Metin("evrak_sira");
            object? terminDurumVal = null;
            var terminT = Deger("termin_tarihi") as DateTime?;
            string durumAdi = Metin("durum_adi");
            if (terminT.HasValue)
            {
                // The deadline status depends on both the deadline and the status name. For
                // example, a deadline of yesterday on a "Beklemede" job gives "Geçti", while a
                // "Tamamlandı" job gives "Geçmedi" whatever its deadline. Any other status, or no
                // deadline, leaves the value null.
                if (terminT.Value < DateTime.Now && durumAdi == "Beklemede") terminDurumVal = "Geçti";
                else if (terminT.Value > DateTime.Now && durumAdi == "Beklemede") terminDurumVal = "Beklemede";
                else if (durumAdi == "Tamamlandı") terminDurumVal = "Geçmedi";
            }
            // A missing start falls back to now, and a missing end falls back to the start, so in
            // that case the reported duration is zero.
            var kayitT = (Deger("tarih") as DateTime?) ?? DateTime.Now;
            var sonT = (Deger("son_tarih") as DateTime?) ?? kayitT;
            string saatFarki = FormatDateDiffTs(kayitT, sonT);
            // servisNo is the form series followed by the id padded to eight digits, so id 42
            // gives the series plus "00000042". siparis_no trims slashes, so seri "A" with an
            // empty sira gives "A", and two empty parts give "". The project name is fetched with
            // one awaited query per row.
            data.Add(new Dictionary<string, object?>
            {
                ["id"] = id, ["servisNo"] = servisFormSerisi + id.ToString().PadLeft(8, '0'), ["kayit_tarih"] = Deger("kayit_tarih"), ["islem_tarih"] = Deger("islem_tarih"),
                ["tarih"] = Deger("tarih"), ["talep_tarihi"] = Deger("talep_tarihi"), ["son_tarih"] = Deger("son_tarih"), ["termin_tarihi"] = Deger("termin_tarihi"),
                ["musteri"] = Metin("ad"), ["saatFarki"] = saatFarki, ["sorumlusu"] = Metin("sorumlu_adi"), ["atananlar"] = Metin("kisiler"),
                ["yapilacak_is"] = StripTagsTs(WebUtility.HtmlDecode(Metin("yapilacak_is"))), ["guncel_durum"] = StripTagsTs(WebUtility.HtmlDecode(Metin("guncel_durum"))),
                ["sonuc"] = StripTagsTs(WebUtility.HtmlDecode(Metin("sonuc"))), ["durum"] = durumAdi, ["talep_eden_kisi"] = Metin("arayan"), ["islemi_yapan_kisi"] = Metin("irtibat"),
                ["servis_tipi"] = Metin("is_tipi_adi"), ["servis_turu"] = Metin("is_turu_adi"), ["proje"] = await MikroV16Service.ProjeBagliAdiGetirAsync(conn, id, "teknik-servis"), ["cagri"] = Metin("is_cagri_turu"),
                ["ucret"] = Deger("ucret"), ["siparis_no"] = (evrakSeri + "/" + evrakSira).Trim('/'), ["evrak_seri"] = evrakSeri, ["evrak_sira"] = evrakSira, ["sormMerkezi"] = Metin("sormMerk"),
                ["terminDurum"] = terminDurumVal
            });
        }

        // Lookup keys come only from rows that have both seri and sira. If no row qualifies, no
        // row gets a fatura_no key at all; otherwise every row gets one, and "" stands for no
        // match.
        var ftrRows = data.Where(d => !string.IsNullOrEmpty(d["evrak_seri"]?.ToString()) && !string.IsNullOrEmpty(d["evrak_sira"]?.ToString())).ToList();
        if (ftrRows.Count > 0)
        {
            var serisi = ftrRows.Select(d => d["evrak_seri"].ToString()).Distinct().ToList();
            var siralar = ftrRows.Select(d => d["evrak_sira"].ToString()).Distinct().ToList();
            var ftrMap = await GetFaturaNoSimpleMapAsync(conn, serisi, siralar);
            foreach (var d in data) { string key = d["evrak_seri"]?.ToString() + "/" + d["evrak_sira"]?.ToString(); d["fatura_no"] = ftrMap.TryGetValue(key, out var v) ? v : ""; }
        }

        // As with fatura_no, the sormmerk key is added only when at least one row has a
        // cost-center code; rows without a code or without a match get null.
        var sormMerkIds = data.Where(d => !string.IsNullOrEmpty(d["sormMerkezi"]?.ToString())).Select(d => d["sormMerkezi"].ToString()).Distinct().ToList();
        if (sormMerkIds.Count > 0)
        {
            var sormMerkAds = await GetSormMerkAdlarAsync(conn, sormMerkIds);
            foreach (var d in data) { var sm = d["sormMerkezi"]?.ToString() ?? ""; d["sormmerk"] = !string.IsNullOrEmpty(sm) && sormMerkAds.TryGetValue(sm, out var ad) ? ad : null; }
        }

        // ToList copies the list but shares the dictionaries. The loop below therefore walks only
        // the base rows, even though extra rows are appended to data afterwards.
        var originalSnapshot = data.ToList();
        var istakIdsStr = originalSnapshot.Select(d => d["id"].ToString()).ToList();
        var siparisler2 = await GetSiparisDetaylarAsync(conn, istakIdsStr);
        var siparisEkstra = new List<Dictionary<string, object?>>();
        foreach (var row in originalSnapshot)
        {
            string idStr = row["id"].ToString();
            // Order lines are matched by sip_belgeno equal to the job id as text. A job with three
            // order lines therefore appears four times: once as its base row, and three more times
            // as copies after all base rows.
            foreach (var sr in siparisler2.Where(x => (x["sip_belgeno"]?.ToString() ?? "") == idStr))
            {
                // Copying the dictionary keeps the order fields off the base row and off the other
                // copies.
                var ekstra = new Dictionary<string, object?>(row) { ["sip_evrakno_seri"] = sr["sip_evrakno_seri"], ["sip_evrakno_sira"] = sr["sip_evrakno_sira"], ["sip_stok_kod"] = sr["sip_stok_kod"], ["sto_isim"] = sr["sto_isim"], ["sip_b_fiyat"] = sr["sip_b_fiyat"], ["sip_miktar"] = sr["sip_miktar"], ["tutar"] = sr["tutar"] };
                siparisEkstra.Add(ekstra);
            }
        }
        data.AddRange(siparisEkstra);
        return data.Cast<object>().ToList();
    }
    /// <summary>
    /// Returns calendar events filtered by date range, assignee, status and project. Level-0 users
    /// get status id and colour on each event; level-1 users get bare events restricted to their
    /// own jobs.
    /// </summary>
    public async Task<object> GetServislerTakvimAsync(JsonElement payload)
    {
        int kullaniciId = GetInt(payload, "kullanici_id", 0);
        var f = ParseServisFiltre(payload);

        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync();
        // The contract-table setup runs on every call, before the permission check.
        await new MikroV16Service(_connectionString).EnsureSozlesmeTablolariAsync();

        var gorebilecegiServisTipi = await GetGorebilecegiServisTuruAsync(conn, kullaniciId);
        if (gorebilecegiServisTipi is not 0 and not 1)
        {
            return new { result = "error", value = "Yetkiniz Yok" };
        }

        var atananlar = f.Atanan.ToList();
        if (gorebilecegiServisTipi == 1) atananlar = new List<int> { kullaniciId };

        var sqlParams = new List<SqlParameter>();
        string filtre = f.TarihTuru == 1
            ? "CALDEVAN_istak.kayit_tarih >= @ilk AND CALDEVAN_istak.kayit_tarih <= @son"
            : "CALDEVAN_istak.tarih >= @ilk AND CALDEVAN_istak.son_tarih <= @son";
        sqlParams.Add(new SqlParameter("@ilk", f.IlkTarih));
        sqlParams.Add(new SqlParameter("@son", f.SonTarih));
        if (atananlar.Count > 0)
            filtre += $" AND CALDEVAN_istak.id IN (SELECT is_id FROM CALDEVAN_istak_kullanici WHERE kullanici_id IN ({BuildInClause("at", atananlar.Cast<object>(), sqlParams)}))";
        if (f.Durumlar.Count > 0)
            filtre += $" AND CALDEVAN_istak.durum IN ({BuildInClause("dur", f.Durumlar.Cast<object>(), sqlParams)})";
        // The project filter refers to alias pb, which both queries below join. That LEFT JOIN
        // yields one row per project link, so a job linked to several projects appears once per
        // link.
        if (f.Projeler.Count > 0)
            filtre += $" AND pb.proje_id IN ({BuildInClause("prj", f.Projeler.Cast<object>(), sqlParams)})";

        var data = new List<object>();

        if (gorebilecegiServisTipi == 0)
        {
            // The job id is also selected as istak_id, and the status id is aliased to durum_id,
            // so the job's id can be read by a distinct name.
            string sql1 = $@"SELECT CALDEVAN_istak.*, sd.id AS durum_id, CALDEVAN_istak.id AS istak_id, sd.renk AS durum_renk
                    FROM CALDEVAN_istak
                    LEFT OUTER JOIN CALDEVAN_proje_baglantilari pb ON pb.special_id = CALDEVAN_istak.id AND pb.sayfa = 'teknik-servis'
                    LEFT OUTER JOIN CALDEVAN_is_durumlari sd ON CALDEVAN_istak.durum = sd.id
                    WHERE {filtre} ORDER BY CALDEVAN_istak.tarih DESC";
            await using (var cmd = new SqlCommand(sql1, conn))
            {
                cmd.Parameters.AddRange(sqlParams.ToArray());
                await using var rd = await cmd.ExecuteReaderAsync();
                while (await rd.ReadAsync())
                {
                    int id = Convert.ToInt32(rd["istak_id"]);
                    // Assigned people are loaded with a separate query on the same connection for
                    // each row, while the reader is still open.
                    var kisiler = await GetKisilerAsync(conn, id);
                    var tarih = rd["tarih"] == DBNull.Value ? (object?)null : rd["tarih"];
                    var sonTarih = rd["son_tarih"] == DBNull.Value ? (object?)null : rd["son_tarih"];
                    // Only the first 100 characters of yapilacak_is are taken; they are then
                    // HTML-decoded and stripped of tags to form the event description.
                    string isAciklama = StripTagsTs(WebUtility.HtmlDecode(SubstrTs(rd["yapilacak_is"] == DBNull.Value ? "" : rd["yapilacak_is"].ToString()!, 100)));
                    data.Add(new
                    {
                        id,
                        location_Id = rd["durum_id"] == DBNull.Value ? null : rd["durum_id"],
                        baslangic_tarihi = tarih,
                        bitis_tarihi = sonTarih,
                        baslangic = IsoDateTs(tarih),
                        bitis = IsoDateTs(sonTarih),
                        color = rd["durum_renk"] == DBNull.Value ? "" : rd["durum_renk"].ToString(),
                        aciklama = isAciklama,
                        extendedProps = new { atanankisiler = kisiler }
                    });
                }
            }
        }
        else
        {
            string sql2 = $@"SELECT CALDEVAN_istak.*
                    FROM CALDEVAN_istak
                    LEFT OUTER JOIN CALDEVAN_proje_baglantilari pb ON pb.special_id = CALDEVAN_istak.id AND pb.sayfa = 'teknik-servis'
                    WHERE {filtre} ORDER BY CALDEVAN_istak.tarih DESC";
            await using (var cmd = new SqlCommand(sql2, conn))
            {
                cmd.Parameters.AddRange(sqlParams.ToArray());
                await using var rd = await cmd.ExecuteReaderAsync();
                while (await rd.ReadAsync())
                {
                    int id = Convert.ToInt32(rd["id"]);
                    var kisiler = await GetKisilerAsync(conn, id);
                    var tarih = rd["tarih"] == DBNull.Value ? (object?)null : rd["tarih"];
                    var sonTarih = rd["son_tarih"] == DBNull.Value ? (object?)null : rd["son_tarih"];
                    string isAciklama = StripTagsTs(WebUtility.HtmlDecode(SubstrTs(rd["yapilacak_is"] == DBNull.Value ? "" : rd["yapilacak_is"].ToString()!, 100)));
                    data.Add(new
                    {
                        id,
                        baslangic_tarihi = tarih,
                        bitis_tarihi = sonTarih,
                        baslangic = IsoDateTs(tarih),
                        bitis = IsoDateTs(sonTarih),
                        aciklama = isAciklama,
                        extendedProps = new { atanankisiler = kisiler }
                    });
                }
            }
        }
        return data;
    }
    /// <summary>
    /// Sets a job's status to the column it was dropped into. A missing columnId defaults to 0 and
    /// is written as given, and success is reported only if a row was actually updated.
    /// </summary>
    public async Task<object> ServisDragAndDropAsync(JsonElement payload)
    {
        if (!payload.TryGetProperty("veri", out var veri) || veri.ValueKind != JsonValueKind.Object)
            return new { result = "error", value = "Servis durumu güncellenemedi." };
        int id = GetInt(veri, "id", 0); int columnId = GetInt(veri, "columnId", 0);
        // The same error message is used for a missing veri object, a non-positive id, and an id
        // that matches no row.
        if (id <= 0) return new { result = "error", value = "Servis durumu güncellenemedi." };
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync();
        string sql = "UPDATE CALDEVAN_istak SET islem_tarih=GETDATE(), durum=@durum WHERE id=@id";
        await using var upd = new SqlCommand(sql, conn); upd.Parameters.AddWithValue("@durum", columnId); upd.Parameters.AddWithValue("@id", id);
        int affected = await upd.ExecuteNonQueryAsync();
        return affected > 0 ? new { result = "success", value = "Servis durumu güncellendi." } : new { result = "error", value = "Servis durumu güncellenemedi." };
    }
    /// <summary>
    /// Moves a job to new start and end times taken from the veri object. Either date, when
    /// missing, defaults to the moment the request is handled.
    /// </summary>
    public async Task<object> ServisTarihDegistirAsync(JsonElement payload)
    {
        if (!payload.TryGetProperty("veri", out var veri) || veri.ValueKind != JsonValueKind.Object)
            return new { result = "error", value = "Servis tarihi değiştirilemedi" };
        var simdi = DateTime.Now;
        // The id key here is "is_Id", unlike "id" in the drag-and-drop payload; a missing key
        // gives 0, which the next check rejects.
        int isId = GetInt(veri, "is_Id", 0); DateTime baslangic = GetDate(veri, "baslangic_tarihi", simdi), bitis = GetDate(veri, "bitis_tarihi", simdi);
        if (isId <= 0) return new { result = "error", value = "Servis tarihi değiştirilemedi" };
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync();
        string sql = @"UPDATE CALDEVAN_istak SET islem_tarih=GETDATE(), tarih=@tarih, son_tarih=@son_tarih WHERE id=@id";
        await using var upd = new SqlCommand(sql, conn); upd.Parameters.AddWithValue("@tarih", baslangic); upd.Parameters.AddWithValue("@son_tarih", bitis); upd.Parameters.AddWithValue("@id", isId);
        return await upd.ExecuteNonQueryAsync() > 0 ? new { result = "success", value = "Servis tarihi değiştirildi" } : new { result = "error", value = "Servis tarihi değiştirilemedi" };
    }
}
