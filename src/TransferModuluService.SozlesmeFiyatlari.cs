/*
 * Returns monthly prices for a list of requested codes, first from the customer's active contracts
 * and then from stock default prices. Requested codes come from the payload's "kodlar" array.
 * Contract rows are read and registered into a case-insensitive map through AzAylik. Any requested
 * code still lacking a positive amount is filled from StokVarsayilanFiyatAsync. Errors in the
 * contract lookup are swallowed, so the result can rest on stock defaults alone.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Serilog;

namespace alvatix
{
    public partial class TransferModuluService
    {
public async Task<object> GetSozlesmeFiyatlariAsync(JsonElement payload)
{
    // A blank customer code skips the contract lookup entirely, leaving only stock defaults.
    string cariKodu = GetStr(payload, "cariKodu");

    List<string> istenen = new List<string>();
    // Blank entries are dropped after trimming; duplicates are kept.
    if (payload.TryGetProperty("kodlar", out var kodlarEl) && kodlarEl.ValueKind == JsonValueKind.Array)
    {
        foreach (var el in kodlarEl.EnumerateArray())
        {
            string ticks = JsonValToStrTs(el).Trim();
            if (!string.IsNullOrEmpty(ticks)) istenen.Add(ticks);
        }
    }

    // Keys compare case-insensitively, so "ABC" and "abc" share one entry.
    var sonuc = new Dictionary<string, (double tutar, int? dov)>(StringComparer.OrdinalIgnoreCase);

    if (!string.IsNullOrWhiteSpace(cariKodu))
    {
        // Any failure here is ignored. If it happens while reading, no row is registered, and the
        // fallback loop below still runs.
        try
        {
            // Sözleşme/Liste tabloları tek noktadan (MikroV16Service) garanti edilir.
            await new MikroV16Service(_connectionString).EnsureSozlesmeTablolariAsync().ConfigureAwait(false);

            using (SqlConnection conn = new SqlConnection(_connectionString))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                // The date cast drops the time, so a contract ending today still counts. The LEFT
                // JOIN lets rows without a definition through with NULL codes.
                string sql = @"
                        SELECT st.stok AS stok, st.hizmetKodu AS hizmetKodu, s.aylik AS aylikServisTutari, s.dov_cins AS doviz
                        FROM CALDEVAN_musteri_v2_sozlesme s
                        LEFT JOIN CALDEVAN_sozlesme_tanimlari st ON s.sozlesme_id = st.id
                        WHERE s.musteri_id = @kod AND s.bitis_tarihi >= CAST(GETDATE() AS DATE)";

                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@kod", cariKodu);
                    var satirlar = new List<(string stok, string hizmet, double tutar, int? dov)>();
                    using (SqlDataReader dr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await dr.ReadAsync().ConfigureAwait(false))
                        {
                            string stok = dr["stok"] != DBNull.Value ? dr["stok"].ToString() ?? "" : "";
                            string hizmet = dr["hizmetKodu"] != DBNull.Value ? dr["hizmetKodu"].ToString() ?? "" : "";
                            // A NULL monthly amount becomes 0, which the fallback treats as
                            // missing.
                            double tutar = dr["aylikServisTutari"] == DBNull.Value ? 0 : Convert.ToDouble(dr["aylikServisTutari"]);
                            int? dov = dr["doviz"] != DBNull.Value ? Convert.ToInt32(dr["doviz"]) : (int?)null;
                            satirlar.Add((stok, hizmet, tutar, dov));
                        }
                    }
                    // Each contract row is registered under both its stock code and its service
                    // code, so a request by either code finds it; empty codes (NULL columns) are
                    // skipped.
                    foreach (var s in satirlar)
                    {
                        AzAylik(s.stok, s.tutar, s.dov, istenen, sonuc);
                        AzAylik(s.hizmet, s.tutar, s.dov, istenen, sonuc);
                    }
                }
            }
        }
        catch { }
    }

    foreach (string ticks in istenen)
    {
        // Example: if a contract gave 0 and the stock price is also 0, the code keeps its 0 entry.
        if (sonuc.TryGetValue(ticks, out var mevcut) && mevcut.tutar > 0) continue;
        var stok = await StokVarsayilanFiyatAsync(ticks).ConfigureAwait(false);
        if (stok.fiyat > 0) sonuc[ticks] = (stok.fiyat, stok.doviz);
    }

    var sonucObj = new Dictionary<string, object>();
    // The result has tutar and dov per code; dov may be null.
    foreach (var kv in sonuc) sonucObj[kv.Key] = new { tutar = kv.Value.tutar, dov = kv.Value.dov };
    return sonucObj;
}
    }
}
