/*
 * Builds the technical-service job listings for a kanban board and for a flat list, plus a helper
 * that reads order lines for a set of document numbers. Both public methods read the filters from
 * the JSON payload, check which jobs the user may see, and build a WHERE string. BuildInClause
 * adds its values to the same parameter list that the command later receives. The kanban path maps
 * each row to an anonymous card and runs per-row lookups. The list path hands its WHERE text to
 * FetchServislerListeRowsAsync, which turns rows into dictionaries and then fills them in with
 * batched lookups. All of these queries share one open SqlConnection, and each reader here is
 * closed before the next command on that connection runs.
 */
using Microsoft.Data.SqlClient;
using System.Net;
using System.Data;
using System.Text.Json;

namespace alvatix;
public partial class TechnicalService
{
    // Sipariş Detayları (Fatura Detayı) için Helper
    private static async Task<List<Dictionary<string, object>>> GetSiparisDetaylarAsync(SqlConnection conn, List<string> belgeNolar)
    {
        // Results are keyed by column name, so callers read values as r["sip_stok_kod"] and so on.
        var list = new List<Dictionary<string, object>>();
        // An empty input returns an empty list without querying, so no "IN ()" text is ever sent,
        // which SQL Server would reject as a syntax error.
        if (belgeNolar.Count == 0) return list;
        var pars = new List<SqlParameter>();
        // The returned text holds the placeholders that go inside IN (...). The matching
        // parameters, named with the "bn" prefix, are added to pars.
        var inClauseBn = BuildInClause("bn", belgeNolar.Cast<object>(), pars);

        // The correlated TOP 1 subquery gives one stock name per order line. tutar is amount plus
        // tax, and it comes back NULL if either of the two is NULL.
        var sipSql = @"SELECT sip_belgeno, sip_evrakno_seri, sip_evrakno_sira, sip_stok_kod, sip_miktar,
                    (SELECT TOP 1 sto_isim FROM STOKLAR WHERE sto_kod = sip_stok_kod) as sto_isim,
                    sip_b_fiyat, (sip_tutar + sip_vergi) as tutar
                FROM SIPARISLER WHERE sip_belgeno IN (" + inClauseBn + ")";

        using var cmd = new SqlCommand(sipSql, conn);
        // pars holds only the parameters created by BuildInClause above, so the placeholder names
        // and the parameter names match.
        cmd.Parameters.AddRange(pars.ToArray());
        using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await rd.ReadAsync().ConfigureAwait(false))
        {
            var r = new Dictionary<string, object>();
            // DBNull is turned into a plain null, so callers can use ?. and == null on the values.
            for (int i = 0; i < rd.FieldCount; i++) r[rd.GetName(i)] = rd.GetValue(i) == DBNull.Value ? null : rd.GetValue(i);
            list.Add(r);
        }
        return list;
    }

    // ÖNEMLİ: tst_servisListeleKanban
    public async Task<object> GetServislerKanbanAsync(JsonElement payload, bool aramaMi)
    {
        // A missing kullanici_id or servisDurumu defaults to 0, and a missing searchValue defaults
        // to an empty string.
        int kullaniciId = GetInt(payload, "kullanici_id", 0);
        int gorevDurumu = GetInt(payload, "servisDurumu", 0);
        string searchValue = GetStr(payload, "searchValue", "");
        var f = ParseServisFiltre(payload);

        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);
        // Makes sure the contract tables exist before any query runs. This happens on every call
        // and uses a separate service instance built from the same connection string.
        await new MikroV16Service(_connectionString).EnsureSozlesmeTablolariAsync().ConfigureAwait(false);

        // Only the values 0 and 1 are allowed. Any other value returns an error object instead of
        // a list, which is why the return type is object.
        int servisTuru = await GetGorebilecegiServisTuruAsync(conn, kullaniciId).ConfigureAwait(false);
        if (servisTuru != 0 && servisTuru != 1) return new { status = "error", @return = "Yetkiniz Yok" };

        // With 0 the assignee filter from the payload is kept, and an empty list means no assignee
        // restriction. With 1 the user sees only jobs assigned to themselves, whatever the filter
        // says.
        var atanan = new List<int>(f.Atanan);
        if (servisTuru == 1) atanan = new List<int> { kullaniciId };

        var pars = new List<SqlParameter>();
        string where;
        // Search mode drops the date range but keeps the status column. The text is wrapped in %
        // so it matches anywhere inside yapilacak_is.
        if (aramaMi)
        {
            where = "CALDEVAN_istak.durum=@durum AND CALDEVAN_istak.yapilacak_is LIKE @arama";
            pars.Add(new SqlParameter("@durum", gorevDurumu));
            pars.Add(new SqlParameter("@arama", "%" + searchValue + "%"));
        }
        else
        {
            // Statuses in this set are shown without a date range. The check compares strings, so
            // a status of 5 matches only the entry "5".
            var tarihlerSizDurumlar = await GetTarihFiltresizDurumlarAsync(conn).ConfigureAwait(false);
            // With TarihTuru 1 the record date must fall inside the range. Otherwise the job's
            // start date must be on or after @ilk and its end date on or before @son, so the whole
            // job lies within the range.
            string tarihClause = f.TarihTuru == 1 ? "CALDEVAN_istak.kayit_tarih >= @ilk AND CALDEVAN_istak.kayit_tarih <= @son" : "CALDEVAN_istak.tarih >= @ilk AND CALDEVAN_istak.son_tarih <= @son";
            pars.Add(new SqlParameter("@ilk", f.IlkTarih));
            pars.Add(new SqlParameter("@son", f.SonTarih));
            // @ilk and @son stay in pars even when the date clause is left out. SQL Server accepts
            // parameters that the statement does not use.
            if (tarihlerSizDurumlar.Contains(gorevDurumu.ToString()))
                where = "CALDEVAN_istak.durum=@durum";
            else
                where = tarihClause + " AND CALDEVAN_istak.durum=@durum";
            pars.Add(new SqlParameter("@durum", gorevDurumu));
        }
        // The prefixes at, mus and prj keep parameter names unique, because every IN list writes
        // into the same pars list.
        if (atanan.Count > 0)
            where += " AND CALDEVAN_istak.id IN (SELECT is_id FROM CALDEVAN_istak_kullanici WHERE kullanici_id IN (" + BuildInClause("at", atanan.Cast<object>(), pars) + "))";
        if (f.SecilenMusteriler.Count > 0)
            where += " AND CALDEVAN_istak.musteri IN (" + BuildInClause("mus", f.SecilenMusteriler.Cast<object>(), pars) + ")";
        // The pb alias comes from the project left join in the query below. Filtering on
        // pb.proje_id keeps only jobs that have a matching project link.
        if (f.Projeler.Count > 0)
            where += " AND pb.proje_id IN (" + BuildInClause("prj", f.Projeler.Cast<object>(), pars) + ")";

        // Newest records come first. tp.adi is aliased to is_tipi, the same name as the is_tipi
        // column from CALDEVAN_istak.*.
        var sql = @"SELECT CALDEVAN_istak.*, tp.adi AS is_tipi, ct.adi AS is_cagri_turu, c.cari_unvan1 AS musteri_adi
                FROM CALDEVAN_istak
                LEFT OUTER JOIN CALDEVAN_is_tipleri tp ON tp.id = CALDEVAN_istak.is_tipi
                LEFT OUTER JOIN CALDEVAN_cagri_turleri ct ON ct.id = CALDEVAN_istak.cagri
                LEFT OUTER JOIN CALDEVAN_proje_baglantilari pb ON pb.special_id = CALDEVAN_istak.id AND pb.sayfa = 'teknik-servis'
                LEFT OUTER JOIN CARI_HESAPLAR c ON c.cari_kod = CALDEVAN_istak.musteri
                WHERE " + where + " ORDER BY CALDEVAN_istak.kayit_tarih DESC";

        var rows = new List<Dictionary<string, object>>();
        using (var cmd = new SqlCommand(sql, conn))
        {
            cmd.Parameters.AddRange(pars.ToArray());
            using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await rd.ReadAsync().ConfigureAwait(false))
            {
                var r = new Dictionary<string, object>();
                // When two columns share a name, the later one overwrites the earlier key. So
                // row["is_tipi"] ends up holding the job type name from tp.adi, not the id.
                for (int i = 0; i < rd.FieldCount; i++) r[rd.GetName(i)] = rd.GetValue(i) == DBNull.Value ? null : rd.GetValue(i);
                rows.Add(r);
            }
        }

        var data = new List<object>();
        foreach (var row in rows)
        {
            int id = Convert.ToInt32(row["id"]);
            // The people and the responsible person's name are looked up per job, which adds two
            // queries for each row returned.
            var kisiler = await GetKisilerAsync(conn, id).ConfigureAwait(false);
            int sorumlusu;
            // A null or non-numeric sorumlusu leaves the value at 0 before the name lookup.
            int.TryParse(row["sorumlusu"]?.ToString(), out sorumlusu);
            string sorms = await GetSorumluAdiAsync(conn, sorumlusu).ConfigureAwait(false);
            // The length argument 100 is applied to the stored HTML before HtmlDecode and
            // StripTagsTs run, so the visible title can end up shorter than 100 characters.
            string yapilacakis = StripTagsTs(System.Net.WebUtility.HtmlDecode(SubstrTs(row["yapilacak_is"]?.ToString(), 100)));

            // Builds the card object for the board. id is repeated as tasksID, and the unused
            // fields are sent as empty strings.
            data.Add(new
            {
                id,
                tasksID = id,
                title = yapilacakis,
                subtTitle = "",
                status = row["durum"],
                color = "",
                tags = new[] { row["is_tipi"]?.ToString() ?? "", row["is_cagri_turu"]?.ToString() ?? "" },
                client = KisaltTs(row["musteri_adi"]?.ToString(), 40),
                employees = kisiler,
                sorumlusu = row["sorumlusu"],
                istatistik = "",
                dueDate = "",
                sorms,
                tarih = row["tarih"],
                son_tarih = row["son_tarih"],
                kayit_tarih = row["kayit_tarih"],
                islem_tarih = row["islem_tarih"]
            });
        }
        return data;
    }

    // ÖNEMLİ: tst_servisListeleListe
    public async Task<object> GetServislerListeAsync(JsonElement payload, bool aramaMi)
    {
        // Unlike the kanban method, no single status is read here. Statuses come only from the
        // filter's Durumlar list.
        int kullaniciId = GetInt(payload, "kullanici_id", 0);
        string searchValue = GetStr(payload, "searchValue", "");
        var f = ParseServisFiltre(payload);

        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);
        int servisTuru = await GetGorebilecegiServisTuruAsync(conn, kullaniciId).ConfigureAwait(false);
        // The same permission rule as the kanban method: 0 or 1 passes, and anything else returns
        // an error object.
        if (servisTuru != 0 && servisTuru != 1) return new { status = "error", @return = "Yetkiniz Yok" };

        var atanan = new List<int>(f.Atanan);
        if (servisTuru == 1) atanan = new List<int> { kullaniciId };

        var pars = new List<SqlParameter>();
        string where;
        // Search mode matches the text only, with no status or date condition. The filters below
        // can still be added with AND.
        if (aramaMi)
        {
            where = "CALDEVAN_istak.yapilacak_is LIKE @arama";
            pars.Add(new SqlParameter("@arama", "%" + searchValue + "%"));
        }
        else
        {
            // Same date rule as the kanban method. The date clause is always used here, because
            // the list has no status exemption.
            string tarihClause = f.TarihTuru == 1 ? "CALDEVAN_istak.kayit_tarih >= @ilk AND CALDEVAN_istak.kayit_tarih <= @son" : "CALDEVAN_istak.tarih >= @ilk AND CALDEVAN_istak.son_tarih <= @son";
            pars.Add(new SqlParameter("@ilk", f.IlkTarih));
            pars.Add(new SqlParameter("@son", f.SonTarih));
            where = tarihClause;
        }
        if (atanan.Count > 0)
            where += " AND CALDEVAN_istak.id IN (SELECT is_id FROM CALDEVAN_istak_kullanici WHERE kullanici_id IN (" + BuildInClause("at", atanan.Cast<object>(), pars) + "))";
        if (f.SecilenMusteriler.Count > 0)
            where += " AND CALDEVAN_istak.musteri IN (" + BuildInClause("mus", f.SecilenMusteriler.Cast<object>(), pars) + ")";
        // Each value in Durumlar becomes its own "dur" parameter.
        if (f.Durumlar.Count > 0)
            where += " AND CALDEVAN_istak.durum IN (" + BuildInClause("dur", f.Durumlar.Cast<object>(), pars) + ")";
        if (f.Projeler.Count > 0)
            where += " AND pb.proje_id IN (" + BuildInClause("prj", f.Projeler.Cast<object>(), pars) + ")";

        // true asks the shared fetch to add the parent account code and title to each row.
        return await FetchServislerListeRowsAsync(conn, where, pars, true).ConfigureAwait(false);
    }

    /// <summary>
    /// whereSql must refer only to parameters in pars and may use the aliases CALDEVAN_istak and
    /// pb.
    /// </summary>
    private async Task<List<object>> FetchServislerListeRowsAsync(SqlConnection conn, string whereSql, List<SqlParameter> pars, bool includeAnaCari)
    {
        await new MikroV16Service(_connectionString).EnsureSozlesmeTablolariAsync().ConfigureAwait(false);
        // kisiler joins the names of all assigned users into one string with ", " between them.
        // Rows are ordered by start date, newest first.
        var sql = @"SELECT CALDEVAN_istak.*, ids.durum_adi, ids.renk AS renk, tp.adi AS is_tipi_adi, tr.adi AS is_turu_adi,
                    ct.adi AS is_cagri_turu, c.cari_unvan1 AS ad, CALDEVAN_istak.musteri AS musteri_kod,
                    sorumlu.tamad AS sorumlu_adi,
                    (SELECT STRING_AGG(k.tamad, ', ') FROM CALDEVAN_istak_kullanici ik2 JOIN CALDEVAN_kullanicilar k ON k.id = ik2.kullanici_id WHERE ik2.is_id = CALDEVAN_istak.id) AS kisiler
                FROM CALDEVAN_istak
                LEFT OUTER JOIN CALDEVAN_is_durumlari ids ON ids.id = CALDEVAN_istak.durum
                LEFT OUTER JOIN CALDEVAN_is_tipleri tp ON tp.id = CALDEVAN_istak.is_tipi
                LEFT OUTER JOIN CALDEVAN_is_turleri tr ON tr.id = CALDEVAN_istak.is_turu
                LEFT OUTER JOIN CALDEVAN_cagri_turleri ct ON ct.id = CALDEVAN_istak.cagri
                LEFT OUTER JOIN CARI_HESAPLAR c ON c.cari_kod = CALDEVAN_istak.musteri
                LEFT OUTER JOIN CALDEVAN_kullanicilar sorumlu ON sorumlu.id = CALDEVAN_istak.sorumlusu
                LEFT OUTER JOIN CALDEVAN_proje_baglantilari pb ON pb.special_id = CALDEVAN_istak.id AND pb.sayfa = 'teknik-servis'
                WHERE " + whereSql + " ORDER BY CALDEVAN_istak.tarih DESC";

        var rows = new List<Dictionary<string, object>>();
        using (var cmd = new SqlCommand(sql, conn))
        {
            cmd.Parameters.AddRange(pars.ToArray());
            using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await rd.ReadAsync().ConfigureAwait(false))
            {
                var r = new Dictionary<string, object>();
                for (int i = 0; i < rd.FieldCount; i++) r[rd.GetName(i)] = rd.GetValue(i) == DBNull.Value ? null : rd.GetValue(i);
                rows.Add(r);
            }
        }
        // With no rows, the method returns before the form series lookup and the batch lookups
        // run.
        if (rows.Count == 0) return new List<object>();

        // servisNo is this prefix followed by the id padded to 8 digits. For example, id 42 gives
        // the prefix plus "00000042".
        var servisFormSerisi = await GetServisFormSerisiAsync(conn).ConfigureAwait(false);
        var data = new List<Dictionary<string, object>>();
        foreach (var row in rows)
        {
            int id = Convert.ToInt32(row["id"]);
            string evrakSeri = row["evrak_seri"]?.ToString();
            string evrakSira = row["evrak_sira"]?.ToString();
            // Examples: "A" and "12" give "A/12". A null series gives "12" once the "/" is
            // trimmed. Both null give "".
            string siparisNo = (evrakSeri + "/" + evrakSira).Trim('/');
            // Any value that is not a DateTime, including null, becomes null here, so terminDurum
            // stays null.
            DateTime? termin = row["termin_tarihi"] as DateTime?;
            string durumAdi = row["durum_adi"]?.ToString();
            object terminDurumVal = null;
            if (termin.HasValue)
            {
                // The date is compared with local time. A waiting job past its deadline gets
                // "Geçti", one before it gets "Beklemede", and a completed job gets "Geçmedi"
                // whatever the date. Other statuses, or a deadline exactly equal to now, give
                // null.
                if (termin.Value < DateTime.Now && durumAdi == "Beklemede")
                    terminDurumVal = "Geçti";
                else if (termin.Value > DateTime.Now && durumAdi == "Beklemede")
                    terminDurumVal = "Beklemede";
                else if (durumAdi == "Tamamlandı")
                    terminDurumVal = "Geçmedi";
            }

            // A missing start date uses the current time, and a missing end date uses the start
            // date, so FormatDateDiffTs then gets two equal dates.
            DateTime baslangic = row["tarih"] as DateTime? ?? DateTime.Now;
            DateTime bitis = row["son_tarih"] as DateTime? ?? baslangic;
            string saatFarki = FormatDateDiffTs(baslangic, bitis);

            string renk = row["renk"]?.ToString();
            int.TryParse(row["durum"]?.ToString(), out int durum);
            // This runs after terminDurum, so the deadline check used the raw status name. A job
            // with status 0 or no name is shown as completed, with the default colour used only
            // when none was stored.
            if (string.IsNullOrEmpty(durumAdi) || durum == 0)
            {
                durumAdi = "Tamamlandı";
                if (string.IsNullOrEmpty(renk))
                    renk = "#00875a";
            }

            // This is the stored fee. The invoice step below may replace it with the invoice
            // amount.
            double tutar = row["ucret"] == null ? 0 : Convert.ToDouble(row["ucret"]);
            // The project name is read with one query per row.
            string proje = await MikroV16Service.ProjeBagliAdiGetirAsync(conn, id, "teknik-servis").ConfigureAwait(false);
            
            // ana_cari_* and musteri_sozlesmeleri start as defaults, and the batch steps below
            // overwrite them when they find a match.
            var map = new Dictionary<string, object>
            {
                ["id"] = id,
                ["servisNo"] = servisFormSerisi + id.ToString().PadLeft(8, '0'),
                ["kayit_tarih"] = row["kayit_tarih"],
                ["islem_tarih"] = row["islem_tarih"],
                ["tarih"] = row["tarih"],
                ["talep_tarihi"] = row["talep_tarihi"],
                ["son_tarih"] = row["son_tarih"],
                ["termin_tarihi"] = row["termin_tarihi"],
                ["musteri"] = row["ad"]?.ToString(),
                ["musteri_kod"] = row["musteri_kod"]?.ToString(),
                ["ana_cari_kodu"] = "",
                ["ana_cari_unvani"] = "",
                ["saatFarki"] = saatFarki,
                ["musteri_sozlesmeleri"] = "Sözleşme Yok",
                ["sorumlusu"] = row["sorumlu_adi"]?.ToString(),
                ["atananlar"] = row["kisiler"]?.ToString(),
                ["yapilacak_is"] = StripTagsTs(WebUtility.HtmlDecode(row["yapilacak_is"]?.ToString())),
                ["guncel_durum"] = StripTagsTs(WebUtility.HtmlDecode(row["guncel_durum"]?.ToString())),
                ["sonuc"] = StripTagsTs(WebUtility.HtmlDecode(row["sonuc"]?.ToString())),
                ["durum"] = durumAdi,
                ["durum_renk"] = renk ?? "",
                ["talep_eden_kisi"] = row["arayan"]?.ToString(),
                ["islemi_yapan_kisi"] = row["irtibat"]?.ToString(),
                ["servis_tipi"] = row["is_tipi_adi"]?.ToString(),
                ["servis_turu"] = row["is_turu_adi"]?.ToString(),
                ["proje"] = proje,
                ["form"] = "Henüz yanıtlanmadı",
                ["cagri"] = row["is_cagri_turu"]?.ToString(),
                ["ucret"] = tutar,
                ["siparis_no"] = siparisNo,
                ["evrak_seri"] = evrakSeri,
                ["evrak_sira"] = evrakSira,
                ["sormMerkezi"] = row["sormMerk"]?.ToString(),
                ["terminDurum"] = terminDurumVal
            };

            data.Add(map);
        }

        // Fatura numaralarını ve tutarlarını evrak seri/sıra eşleşmesiyle topluca ata
        var faturaEslesenler = data.Where(d => !string.IsNullOrEmpty(d["evrak_seri"]?.ToString()) && !string.IsNullOrEmpty(d["evrak_sira"]?.ToString())).ToList();
        if (faturaEslesenler.Count > 0)
        {
            // Series and sequence numbers are collected as two separate distinct lists. Each row
            // is then matched by its exact "seri/sira" key.
            var seris = faturaEslesenler.Select(d => d["evrak_seri"].ToString()).Distinct().ToList();
            var siras = faturaEslesenler.Select(d => d["evrak_sira"].ToString()).Distinct().ToList();
            var mikroFaturaMap = await GetFaturaNoTutarMapAsync(conn, seris, siras).ConfigureAwait(false);

            foreach (var rowMap in data)
            {
                // This key is built without the Trim used for siparis_no. Rows missing one part
                // get keys such as "A/" that are not expected to match.
                string keyStr = rowMap["evrak_seri"]?.ToString() + "/" + rowMap["evrak_sira"]?.ToString();
                if (mikroFaturaMap.TryGetValue(keyStr, out var f_t))
                {
                    // The invoice amount replaces the stored ucret. fatura_no is added only when
                    // at least one row had both parts, so otherwise no row has this key at all.
                    rowMap["fatura_no"] = f_t.Item1;
                    rowMap["ucret"] = f_t.Item2;
                }
                else
                {
                    rowMap["fatura_no"] = "";
                }
            }
        }

        // Sorm Merkezi Adları
        var sormIds = data.Where(d => !string.IsNullOrEmpty(d["sormMerkezi"]?.ToString())).Select(d => d["sormMerkezi"].ToString()).Distinct().ToList();
        if (sormIds.Count > 0)
        {
            var sormAdlari = await GetSormMerkAdlarAsync(conn, sormIds).ConfigureAwait(false);
            foreach (var rowMap in data)
            {
                string nm = rowMap["sormMerkezi"]?.ToString() ?? "";
                // The name goes under the lowercase key sormmerk, next to the raw code in
                // sormMerkezi. Codes with no match get null.
                rowMap["sormmerk"] = (!string.IsNullOrEmpty(nm) && sormAdlari.TryGetValue(nm, out string adi)) ? adi : null;
            }
        }

        // Müşteri sözleşme metinlerini toplu çekerek ata
        var musteriKodlar = data.Select(d => d["musteri_kod"]?.ToString() ?? "").Where(k => !string.IsNullOrEmpty(k)).Distinct().ToList();
        if (musteriKodlar.Count > 0)
        {
            var sozlesmeMap = await GetMusteriSozlesmeMetinMapAsync(conn, musteriKodlar).ConfigureAwait(false);
            foreach (var rowMap in data)
            {
                string mk = rowMap["musteri_kod"]?.ToString() ?? "";
                // Only non-empty contract text replaces the default "Sözleşme Yok".
                if (!string.IsNullOrEmpty(mk) && sozlesmeMap.TryGetValue(mk, out string sEtk) && !string.IsNullOrEmpty(sEtk))
                {
                    rowMap["musteri_sozlesmeleri"] = sEtk;
                }
            }
        }
        
        if (includeAnaCari)
        {
            // This rebuilds the same distinct customer code list as musteriKodlar above.
            var musteriKodlar2 = data.Select(d => d["musteri_kod"]?.ToString() ?? "").Where(k => !string.IsNullOrEmpty(k)).Distinct().ToList();
            if (musteriKodlar2.Count > 0)
            {
                var anaCariMap = await GetAnaCariMapAsync(conn, musteriKodlar2).ConfigureAwait(false);
                foreach (var rowMap in data)
                {
                    string mk = rowMap["musteri_kod"]?.ToString() ?? "";
                    // Customers with no entry in the map keep the empty-string defaults.
                    if (!string.IsNullOrEmpty(mk) && anaCariMap.TryGetValue(mk, out var t))
                    {
                        rowMap["ana_cari_kodu"] = t.Item1;
                        rowMap["ana_cari_unvani"] = t.Item2;
                    }
                }
            }
        }

        // Each dictionary is returned as an object, matching the method's List<object> return
        // type.
        return data.Cast<object>().ToList();
    }
}
