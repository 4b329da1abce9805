/*
 * Builds transfer reports from a JSON payload. It reads a report name and an optional date range,
 * loads transfer records joined with their status and parameter lookups, then either lists the
 * rows or totals them per group, depending on the report name. Each row becomes a dictionary keyed
 * by column name. Customer titles and assigned names are fetched once for all rows before the
 * report branch runs. The grouping reports keep their totals in a dictionary and record keys in
 * first-seen order, so groups come out in the query's newest-first order.
 */
using Microsoft.Data.SqlClient;
using System.Text.Json;

namespace alvatix;

public partial class TransferModuluService
{
    /// <summary>
    /// Returns either a list of report rows or an anonymous error object with status and message,
    /// so callers must handle both shapes.
    /// </summary>
    public async Task<object> GetTransferRaporAsync(JsonElement payload)
    {
        var rapor = GetStr(payload, "rapor", "");
        if (string.IsNullOrWhiteSpace(rapor)) return new { status = "error", message = "rapor adı zorunlu." };
        // The "banka" report returns an empty list before the tables are ensured or any connection
        // is opened.
        if (rapor == "banka") return new List<object>();
        // Makes sure the transfer tables exist before the query below reads them.
        await EnsureTransferModuluTablesExistAsync().ConfigureAwait(false);
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);
        // When "filters" is absent or not an object, this is a default JsonElement whose ValueKind
        // is Undefined, so the dateRanges checks below fail and an undefined element is passed on.
        var filters = payload.TryGetProperty("filters", out var f) && f.ValueKind == JsonValueKind.Object ? f : default(JsonElement);
        DateTime? customFrom = DashRaporTarihTs(filters.ValueKind == JsonValueKind.Object && filters.TryGetProperty("dateRanges", out var drF) ? drF : default(JsonElement), 0);
        // The start bound is truncated to midnight, so the whole first day is included.
        if (customFrom.HasValue) customFrom = customFrom.Value.Date;
        DateTime? customTo = DashRaporTarihTs(filters.ValueKind == JsonValueKind.Object && filters.TryGetProperty("dateRanges", out var drT) ? drT : default(JsonElement), 1);
        // The end bound moves to the last millisecond of its day. An end at 15:30 on some day
        // becomes 23:59:59.999 of that same day.
        if (customTo.HasValue) customTo = customTo.Value.Date.AddDays(1).AddMilliseconds(-1);
        // The date filter is added only when both bounds are present. With just one bound, every
        // record is returned.
        var tarihEk = customFrom.HasValue && customTo.HasValue ? "WHERE tk.kayit_tarih >= @ilk AND tk.kayit_tarih <= @son" : "";
        // The LEFT JOINs keep records that have no matching status or parameter. TRY_CONVERT and
        // NULLIF turn an empty or non-numeric service code into NULL, which leaves
        // verilen_hizmet_adi null instead of failing the query.
        var dSql = @"SELECT tk.*, td.durum_adi, td.renk AS durum_renk,
                    pfd.adi AS fatura_durumu_adi, pfd.deger AS fatura_durumu_deger,
                    pvh.adi AS verilen_hizmet_adi
                FROM CALDEVAN_transfer_kayitlari tk
                LEFT JOIN CALDEVAN_transfer_durumlari td ON td.id = tk.durum
                LEFT JOIN CALDEVAN_transfer_parametreler pfd ON pfd.id = tk.fatura_durumu
                LEFT JOIN CALDEVAN_transfer_parametreler pvh ON pvh.id = TRY_CONVERT(int, NULLIF(tk.verilen_hizmet_kod, ''))
                " + tarihEk + @"
                ORDER BY tk.kayit_tarih DESC";
        var rows = new List<Dictionary<string, object?>>();
        await using (var cmd = new SqlCommand(dSql, conn))
        {
            if (customFrom.HasValue) cmd.Parameters.AddWithValue("@ilk", customFrom.Value);
            if (customTo.HasValue) cmd.Parameters.AddWithValue("@son", customTo.Value);
            await using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                // DBNull is stored as null, so the D* helpers and the null checks below see a real
                // null.
                var d = new Dictionary<string, object?>();
                for (int i = 0; i < reader.FieldCount; i++)
                    d[reader.GetName(i)] = reader.GetValue(i) == DBNull.Value ? null : reader.GetValue(i);
                rows.Add(d);
            }
        }
        // Ids and customer codes are collected so each lookup below runs once for the whole result
        // set rather than once per row.
        var ids = rows.Select(r => DInt(r, "id")).ToList();
        var musteriKodlari = rows.Select(r => DStr(r, "musteri")).ToList();
        var cariUnvanlari = await GetCariUnvanlariAsync(conn, musteriKodlari).ConfigureAwait(false);
        var atananAdlari = await GetAtananAdlariByIsAsync(conn, ids).ConfigureAwait(false);
        switch (rapor)
        {
            case "is-emirleri":
                var list = new List<object>();
                foreach (var r in rows)
                {
                    var dn = DStr(r, "durum_adi");
                    var dr = DStr(r, "durum_renk");
                    var durumId = DInt(r, "durum");
                    // A record with no status name or a status id of 0 is shown as "Tamamlandı".
                    // The green colour is used only when the record has no colour of its own.
                    if (string.IsNullOrEmpty(dn) || durumId == 0) { dn = "Tamamlandı"; if (string.IsNullOrEmpty(dr)) dr = "#00875a"; }
                    // Assigned names are joined with ", ". A record with no assignments gets an
                    // empty string.
                    var isId = DInt(r, "id"); list.Add(new { id = isId, kayitTarih = r.TryGetValue("kayit_tarih", out var kt) ? kt : null, musteri = cariUnvanlari.TryGetValue(DStr(r, "musteri"), out var mUnvan) ? mUnvan : "", verilenHizmetAdi = r.TryGetValue("verilen_hizmet_adi", out var vzet) ? vzet : null, aracPlaka = DStr(r, "arac_plaka"), durumAdi = dn, durumRenk = dr ?? "", faturaDurumuAdi = r.TryGetValue("fatura_durumu_adi", out var fdet) ? fdet : null, hizmetGunSayisi = DInt(r, "hizmet_gun_sayisi"), atananlar = atananAdlari.TryGetValue(isId, out var at) ? string.Join(", ", at) : "", soforTahsilat = DNum(r, "sofor_tahsilat_tutari"), genelToplam = TransferGenelToplamTs(r) });
                }
                return list;
            case "araclar":
                // Each group is one dictionary of running totals, and oA records the order in
                // which plates first appear.
                var gA = new { grup = new Dictionary<string, Dictionary<string, object?>>() }; var oA = new List<string>();
                foreach (var r in rows)
                {
                    // Records without a plate are totalled together under "(Plakasız)".
                    var plaka = DStr(r, "arac_plaka"); if (string.IsNullOrEmpty(plaka)) plaka = "(Plakasız)";
                    if (!gA.grup.TryGetValue(plaka, out var x)) { x = new Dictionary<string, object?>{ ["arac_plaka"] = plaka, ["adet"]=0,["toplam_gun"]=0,["toplam_km"]=0,["toplam_tutar"]=0.0,["son_tarih"]=null }; gA.grup[plaka] = x; oA.Add(plaka); }
                    x["adet"] = (int)x["adet"]! + 1; x["toplam_gun"] = (int)x["toplam_gun"]! + DInt(r, "hizmet_gun_sayisi");
                    // Distance is end km minus start km. A record from 1000 to 1200 adds 200 to
                    // the plate's total.
                    x["toplam_km"] = (int)x["toplam_km"]! + (DInt(r, "km_bitis") - DInt(r, "km_baslangic"));
                    x["toplam_tutar"] = (double)x["toplam_tutar"]! + TransferGenelToplamTs(r);
                    // son_tarih keeps the latest kayit_tarih seen for the plate. Values that are
                    // not DateTime are ignored.
                    if (r.TryGetValue("kayit_tarih", out var kt) && kt is DateTime dtk) { var mxV = x["son_tarih"] as DateTime?; if (!mxV.HasValue || dtk > mxV.Value) x["son_tarih"] = dtk; }
                }
                return oA.Select(k => (object)gA.grup[k]).ToList();
            case "sofor":
                var gS = new { grup = new Dictionary<string, Dictionary<string, object?>>() }; var oS = new List<string>();
                foreach (var r in rows)
                {
                    // Records with no assigned names are skipped. A record with two names is
                    // counted once for each name, so 100 in collections adds 100 to both drivers.
                    var isId = DInt(r, "id"); if (!atananAdlari.TryGetValue(isId, out var names)) continue;
                    foreach (var n in names)
                    {
                        if (!gS.grup.TryGetValue(n, out var x)) { x = new Dictionary<string, object?>{ ["sofor"]=n,["adet"]=0,["toplam_tahsilat"]=0.0,["toplam_gun"]=0 }; gS.grup[n] = x; oS.Add(n); }
                        x["adet"] = (int)x["adet"]! + 1; x["toplam_tahsilat"] = (double)x["toplam_tahsilat"]! + DNum(r, "sofor_tahsilat_tutari"); x["toplam_gun"] = (int)x["toplam_gun"]! + DInt(r, "hizmet_gun_sayisi");
                    }
                }
                return oS.Select(k => (object)gS.grup[k]).ToList();
            case "kasa":
                var gK = new { grup = new Dictionary<string, Dictionary<string, object?>>() }; var oK = new List<string>();
                foreach (var r in rows)
                {
                    // Records without a kasa_kod are left out of this report.
                    var k = DStr(r, "kasa_kod"); if (string.IsNullOrEmpty(k)) continue;
                    if (!gK.grup.TryGetValue(k, out var x)) { x = new Dictionary<string, object?>{ ["kasa_kod"]=k,["adet"]=0,["toplam_tahsilat"]=0.0 }; gK.grup[k] = x; oK.Add(k); }
                    x["adet"] = (int)x["adet"]! + 1; x["toplam_tahsilat"] = (double)x["toplam_tahsilat"]! + DNum(r, "sofor_tahsilat_tutari");
                }
                return oK.Select(k => (object)gK.grup[k]).ToList();
            case "cari":
                var gC = new { grup = new Dictionary<string, Dictionary<string, object?>>() }; var oC = new List<string>();
                foreach (var r in rows)
                {
                    // An empty customer code is grouped under "0". The title lookup still uses the
                    // raw code, and any code without a known title is labelled "(Müşterisiz)".
                    var mKodu = DStr(r, "musteri"); var gKey = string.IsNullOrEmpty(mKodu) ? "0" : mKodu;
                    if (!gC.grup.TryGetValue(gKey, out var x)) { x = new Dictionary<string, object?>{ ["musteri"]=(cariUnvanlari.TryGetValue(mKodu, out var mu)?mu:"(Müşterisiz)"),["musteri_kod"]=mKodu,["adet"]=0,["toplam_tutar"]=0.0 }; gC.grup[gKey] = x; oC.Add(gKey); }
                    x["adet"] = (int)x["adet"]! + 1; x["toplam_tutar"] = (double)x["toplam_tutar"]! + TransferGenelToplamTs(r);
                }
                return oC.Select(k => (object)gC.grup[k]).ToList();
            case "fatura":
                var fat = new List<object>();
                foreach (var r in rows)
                {
                    // Only rows that TransferFaturaliTs accepts appear in the invoice report.
                    if (!TransferFaturaliTs(r)) continue;
                    var dn = DStr(r, "durum_adi"); var dr = DStr(r, "durum_renk"); var durumId = DInt(r, "durum");
                    // Uses the same fallback for a missing status as the work-order report.
                    if (string.IsNullOrEmpty(dn) || durumId == 0) { dn = "Tamamlandı"; if (string.IsNullOrEmpty(dr)) dr = "#00875a"; }
                    fat.Add(new { id = DInt(r, "id"), kayitTarih = r.TryGetValue("kayit_tarih", out var kt) ? kt : null, musteri = cariUnvanlari.TryGetValue(DStr(r, "musteri"), out var mUnvan) ? mUnvan : "", verilenHizmetAdi = r.TryGetValue("verilen_hizmet_adi", out var vzet) ? vzet : null, faturaDurumuAdi = r.TryGetValue("fatura_durumu_adi", out var fdet) ? fdet : null, durumAdi = dn, durumRenk = dr, faturaSeri = DStr(r, "evrak_seri"), faturaSira = DStr(r, "evrak_sira"), genelToplam = TransferGenelToplamTs(r) });
                }
                return fat;
            default:
                // An unknown name is reported only after the tables are ensured and the query has
                // run.
                return new { status = "error", message = "Bilinmeyen rapor: " + rapor };
        }
    }
}
