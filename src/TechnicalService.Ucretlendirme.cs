/*
 * Builds priced order-line grids and a currency, warehouse and cost-centre header, and handles
 * technical-service records: deleting them, adding comments, searching and looking up customer
 * accounts, and setting start, end and status. The two builders run on a connection the caller
 * supplies, either reading the lines of one order from SIPARISLER or taking them from a JSON
 * array. Both turn each line into an anonymous grid object with cascading discount percentages and
 * a per-line VAT lookup through GetKdvInfoAsync. The public methods each open their own connection
 * from _connectionString and return anonymous status objects rather than throwing for the usual
 * failures.
 */
using Microsoft.Data.SqlClient;
using System.Text.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace alvatix
{
    public partial class TechnicalService
    {
        /// <summary>
        /// Reads every line of the order given by seri and sira with sip_tip=0 and returns one grid
        /// row per line plus a header object; when no line matches, the grid is empty and the
        /// header keeps currency 0, rate 1, warehouse 0 and cost centre 0.
        /// </summary>
        private async Task<(List<object> grid, object ucretlendirme)> BuildUcretlendirmeFromSiparislerAsync(SqlConnection conn, string seri, string sira)
        {
            var grid = new List<object>();
            int doviz = 0;
            double dovizKuru = 1;
            int depo = 0, sorumlulukMerkezi = 0;

            // The same sip_stok_kod is joined against all four catalogs, and the loop later picks
            // which catalog's name and unit to show from sip_harekettipi; the barcode subquery
            // yields at most one barcode per stock code.
            string query = @"SELECT sip_iskonto_4,sip_iskonto_5,sip_depono,sip_cari_sormerk,sip_cari_grupno,sip_teklif_uid,
                    vt.sip_Guid,vt.sip_evrakno_seri,vt.sip_evrakno_sira,vt.sip_doviz_cinsi,vt.sip_doviz_kuru,vt.sip_harekettipi,
                    vt.sip_stok_kod,vt.sip_miktar,vt.sip_b_fiyat,vt.sip_tutar,vt.sip_vergi_pntr,vt.sip_vergi,
                    vt.sip_iskonto_1,vt.sip_iskonto_2,vt.sip_iskonto_3,vt.sip_aciklama,sip_teslim_tarih,
                    stoklar.sto_isim,hizmetler.hiz_isim,stoklar.sto_birim1_ad,
                    (select top 1 bar_kodu from BARKOD_TANIMLARI where bar_stokkodu=stoklar.sto_kod) as sto_barkod,
                    hizmetler.hiz_birim_ad,masraflar.his_isim,masraflar.his_birim_ad,demirbaslar.dem_isim,demirbaslar.dem_birim
                FROM SIPARISLER as vt
                LEFT JOIN STOKLAR as stoklar ON vt.sip_stok_kod = stoklar.sto_kod
                LEFT JOIN HIZMET_HESAPLARI as hizmetler ON vt.sip_stok_kod = hizmetler.hiz_kod
                LEFT JOIN MASRAF_HESAPLARI as masraflar ON vt.sip_stok_kod = masraflar.his_kod
                LEFT JOIN DEMIRBASLAR as demirbaslar ON vt.sip_stok_kod = demirbaslar.dem_kod
                WHERE vt.sip_evrakno_seri = @seri and vt.sip_evrakno_sira = @sira and sip_tip=0";

            using var cmd = new SqlCommand(query, conn);
            cmd.Parameters.AddWithValue("@seri", seri);
            cmd.Parameters.AddWithValue("@sira", sira);
            using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);

            while (await rd.ReadAsync().ConfigureAwait(false))
            {
                // Movement types 0 to 3 select the stock, service, expense or fixed-asset columns;
                // any other value leaves kind, unit and name as empty strings.
                int harTip = (int)GetDbl(rd, "sip_harekettipi");
                string cinsi = "", birim = "", isim = "";
                if (harTip == 0) { cinsi = "Stok"; birim = GetStr(rd, "sto_birim1_ad"); isim = GetStr(rd, "sto_isim"); }
                else if (harTip == 1) { cinsi = "Hizmet"; birim = GetStr(rd, "hiz_birim_ad"); isim = GetStr(rd, "hiz_isim"); }
                else if (harTip == 2) { cinsi = "Masraf"; birim = GetStr(rd, "his_birim_ad"); isim = GetStr(rd, "his_isim"); }
                else if (harTip == 3) { cinsi = "Demirbaş"; birim = GetStr(rd, "dem_birim"); isim = GetStr(rd, "dem_isim"); }

                double miktar = GetDbl(rd, "sip_miktar");
                double bFiyat = GetDbl(rd, "sip_b_fiyat");
                // The gross amount is zero whenever quantity or price is zero, and a zero gross
                // skips every percentage step below.
                double tutar = (miktar != 0 && bFiyat != 0) ? miktar * bFiyat : 0;

                double isk1 = GetDbl(rd, "sip_iskonto_1");
                double isk2 = GetDbl(rd, "sip_iskonto_2");
                double isk3 = GetDbl(rd, "sip_iskonto_3");
                double isk4 = GetDbl(rd, "sip_iskonto_4");
                double isk5 = GetDbl(rd, "sip_iskonto_5");

                // Each percentage is taken against what is left after the earlier discounts, not
                // against the gross; for example gross 200 with isk1 20 gives 10.00 and leaves
                // 180, then isk2 18 gives 10.00 and leaves 162; once the remainder reaches zero or
                // below, later percentages stay 0.
                double yuzde1 = 0, yuzde2 = 0, yuzde3 = 0, yuzde4 = 0, yuzde5 = 0;
                if (isk1 != 0 && tutar > 0) { yuzde1 = isk1 * 100.0 / tutar; tutar -= isk1; }
                if (isk2 != 0 && tutar > 0) { yuzde2 = isk2 * 100.0 / tutar; tutar -= isk2; }
                if (isk3 != 0 && tutar > 0) { yuzde3 = isk3 * 100.0 / tutar; tutar -= isk3; }
                if (isk4 != 0 && tutar > 0) { yuzde4 = isk4 * 100.0 / tutar; tutar -= isk4; }
                if (isk5 != 0 && tutar > 0) { yuzde5 = isk5 * 100.0 / tutar; tutar -= isk5; }

                // The VAT details are fetched once per line from the line's tax pointer, on the
                // same connection the reader is using.
                var kdv = await GetKdvInfoAsync(conn, (int)GetDbl(rd, "sip_vergi_pntr")).ConfigureAwait(false);
                // Delivered quantity starts equal to the ordered quantity, and the percentages are
                // sent as strings with two decimals in the current culture.
                grid.Add(new
                {
                    gridId = GetStr(rd, "sip_Guid"),
                    cinsi,
                    barkod = GetStr(rd, "sto_barkod"),
                    kod = GetStr(rd, "sip_stok_kod"),
                    isim,
                    birim,
                    miktar,
                    teslim = miktar,
                    teslimTarih = GetStr(rd, "sip_teslim_tarih"),
                    bfiyat = bFiyat,
                    kdv = kdv,
                    dvergi = GetDbl(rd, "sip_vergi"),
                    isk1,
                    yuzde1 = yuzde1.ToString("0.00"),
                    isk2,
                    yuzde2 = yuzde2.ToString("0.00"),
                    isk3,
                    yuzde3 = yuzde3.ToString("0.00"),
                    isk4,
                    yuzde4 = yuzde4.ToString("0.00"),
                    isk5,
                    yuzde5 = yuzde5.ToString("0.00"),
                    dtutari = GetDbl(rd, "sip_tutar"),
                    aciklama = GetStr(rd, "sip_aciklama"),
                    teklif = GetStr(rd, "sip_teklif_uid"),
                    gridInc = 0
                });

                // These header values are overwritten on every line, so the last line read decides
                // them; the rate is forced to 1 when the currency code is 0.
                doviz = (int)GetDbl(rd, "sip_doviz_cinsi");
                depo = (int)GetDbl(rd, "sip_depono");
                sorumlulukMerkezi = (int)GetDbl(rd, "sip_cari_sormerk");
                dovizKuru = doviz == 0 ? 1 : GetDbl(rd, "sip_doviz_kuru");
            }

            var ucretlendirme = new
            {
                doviz = new { dovizKodu = doviz, dovizKuru = dovizKuru },
                depo = new { depoKodu = depo },
                sorumlulukMerkezi = new { sorumlulukKodu = sorumlulukMerkezi }
            };

            return (grid, ucretlendirme);
        }

        /// <summary>
        /// Builds the same grid from a JSON array of order lines, looking names and units up in the
        /// catalogs; the third value is true only when a non-empty array was parsed.
        /// </summary>
        private async Task<(List<object> grid, object ucretlendirme, bool detayliTeklif)> BuildUcretlendirmeFromJsonAsync(SqlConnection conn, string ucretlendirmeJson)
        {
            var grid = new List<object>();
            // Blank input, a root that is not an array, an empty array and unparsable JSON all
            // give an empty grid, an empty header object and false.
            if (string.IsNullOrWhiteSpace(ucretlendirmeJson))
            {
                return (grid, new { }, false);
            }

            List<JsonElement> items;
            try
            {
                using var doc = JsonDocument.Parse(ucretlendirmeJson);
                if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0)
                {
                    return (grid, new { }, false);
                }
                // Elements are cloned because the JsonDocument is disposed when the using block
                // ends, and the clones must stay readable after that.
                items = doc.RootElement.EnumerateArray().Select(e => e.Clone()).ToList();
            }
            catch
            {
                return (grid, new { }, false);
            }

            // Only distinct, non-empty codes are sent to the database; Distinct compares them with
            // case, while the matching below ignores case.
            var kodlar = items
                .Select(it => GetStr(it, "sip_stok_kod", ""))
                .Where(k => !string.IsNullOrEmpty(k))
                .Distinct()
                .ToList();

            var stoklar = new List<Dictionary<string, object>>();
            if (kodlar.Count > 0)
            {
                // Builds one placeholder per code, for example three codes give "@k0,@k1,@k2"; the
                // same list appears in all four IN clauses, so each parameter is bound once and
                // reused by name.
                var parametrelerDizesi = string.Join(",", kodlar.Select((k, idx) => "@k" + idx));
                // UNION gathers each code found in any catalog into one row, and COALESCE returns
                // it as kod whichever table held it, so every row can be matched back to an item
                // by code.
                string query = $@"
                    SELECT COALESCE(stoklar.sto_kod, hizmetler.hiz_kod, masraflar.his_kod, demirbaslar.dem_kod) as kod,
                        stoklar.sto_birim1_ad, stoklar.sto_isim, hizmetler.hiz_birim_ad, hizmetler.hiz_isim,
                        masraflar.his_birim_ad, masraflar.his_isim, demirbaslar.dem_birim, demirbaslar.dem_isim
                    FROM (
                        SELECT kod FROM (
                            SELECT sto_kod as kod FROM STOKLAR WHERE sto_kod IN ({parametrelerDizesi})
                            UNION SELECT hiz_kod as kod FROM HIZMET_HESAPLARI WHERE hiz_kod IN ({parametrelerDizesi})
                            UNION SELECT his_kod as kod FROM MASRAF_HESAPLARI WHERE his_kod IN ({parametrelerDizesi})
                            UNION SELECT dem_kod as kod FROM DEMIRBASLAR WHERE dem_kod IN ({parametrelerDizesi})
                        ) AS combined_codes
                    ) AS base_codes
                    LEFT JOIN STOKLAR as stoklar ON base_codes.kod = stoklar.sto_kod
                    LEFT JOIN HIZMET_HESAPLARI as hizmetler ON base_codes.kod = hizmetler.hiz_kod
                    LEFT JOIN MASRAF_HESAPLARI as masraflar ON base_codes.kod = masraflar.his_kod
                    LEFT JOIN DEMIRBASLAR as demirbaslar ON base_codes.kod = demirbaslar.dem_kod";

                using (var cmd = new SqlCommand(query, conn))
                {
                    for (int p = 0; p < kodlar.Count; p++)
                    {
                        cmd.Parameters.AddWithValue("@k" + p, kodlar[p]);
                    }
                    using (var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await rd.ReadAsync().ConfigureAwait(false))
                        {
                            var dict = new Dictionary<string, object>();
                            for (int i = 0; i < rd.FieldCount; i++)
                            {
                                // DBNull is stored as null so later lookups see a plain missing
                                // value.
                                dict[rd.GetName(i)] = rd.GetValue(i) == DBNull.Value ? null : rd.GetValue(i);
                            }
                            stoklar.Add(dict);
                        }
                    }
                }
            }

            int doviz = 0, depo = 0, sorumlulukMerkezi = 0;
            double dovizKuru = 1;

            for (int x = 0; x < items.Count; x++)
            {
                var it = items[x];
                string itemKod = GetStr(it, "sip_stok_kod", "");
                // Matching ignores case and scans the list once per item; stokRow is null when no
                // catalog row has the item's code.
                var stokRow = stoklar.FirstOrDefault(s => s.TryGetValue("kod", out var k) && k != null && string.Equals(k.ToString(), itemKod, StringComparison.OrdinalIgnoreCase));

                int harTip = GetInt(it, "sip_harekettipi", 0);
                // Unlike the database builder, an unknown movement type is labelled "Unknown" here
                // rather than left empty.
                string cinsi = "Unknown", birim = "", isim = "";
                if (harTip == 0) { cinsi = "Stok"; birim = GetStokStr(stokRow, "sto_birim1_ad"); isim = GetStokStr(stokRow, "sto_isim"); }
                else if (harTip == 1) { cinsi = "Hizmet"; birim = GetStokStr(stokRow, "hiz_birim_ad"); isim = GetStokStr(stokRow, "hiz_isim"); }
                else if (harTip == 2) { cinsi = "Masraf"; birim = GetStokStr(stokRow, "his_birim_ad"); isim = GetStokStr(stokRow, "his_isim"); }
                else if (harTip == 3) { cinsi = "Demirbaş"; birim = GetStokStr(stokRow, "dem_birim"); isim = GetStokStr(stokRow, "dem_isim"); }

                double miktar = GetDbl(it, "sip_miktar", 0.0);
                double bFiyat = GetDbl(it, "sip_b_fiyat", 0.0);
                double tutar = (miktar != 0 && bFiyat != 0) ? miktar * bFiyat : 0;

                double isk1 = GetDbl(it, "sip_iskonto_1", 0.0);
                double isk2 = GetDbl(it, "sip_iskonto_2", 0.0);
                double isk3 = GetDbl(it, "sip_iskonto_3", 0.0);
                double isk4 = GetDbl(it, "sip_iskonto_4", 0.0);
                double isk5 = GetDbl(it, "sip_iskonto_5", 0.0);

                double yuzde1 = 0, yuzde2 = 0, yuzde3 = 0, yuzde4 = 0, yuzde5 = 0;
                if (isk1 != 0 && tutar > 0) { yuzde1 = isk1 * 100.0 / tutar; tutar -= isk1; }
                if (isk2 != 0 && tutar > 0) { yuzde2 = isk2 * 100.0 / tutar; tutar -= isk2; }
                if (isk3 != 0 && tutar > 0) { yuzde3 = isk3 * 100.0 / tutar; tutar -= isk3; }
                if (isk4 != 0 && tutar > 0) { yuzde4 = isk4 * 100.0 / tutar; tutar -= isk4; }
                if (isk5 != 0 && tutar > 0) { yuzde5 = isk5 * 100.0 / tutar; tutar -= isk5; }

                var kdv = await GetKdvInfoAsync(conn, GetInt(it, "sip_vergi_pntr", 0)).ConfigureAwait(false);
                // Rows from JSON carry no gridId, and the barcode comes from the item itself
                // rather than from BARKOD_TANIMLARI.
                grid.Add(new
                {
                    cinsi,
                    barkod = GetStr(it, "sto_barkod", ""),
                    kod = GetStr(it, "sip_stok_kod", ""),
                    isim,
                    birim,
                    miktar,
                    teslim = miktar,
                    teslimTarih = GetStr(it, "sip_teslim_tarih", ""),
                    bfiyat = bFiyat,
                    kdv = kdv,
                    dvergi = GetDbl(it, "sip_vergi", 0.0),
                    isk1,
                    yuzde1 = yuzde1.ToString("0.00"),
                    isk2,
                    yuzde2 = yuzde2.ToString("0.00"),
                    isk3,
                    yuzde3 = yuzde3.ToString("0.00"),
                    isk4,
                    yuzde4 = yuzde4.ToString("0.00"),
                    isk5,
                    yuzde5 = yuzde5.ToString("0.00"),
                    dtutari = GetDbl(it, "sip_tutar", 0.0),
                    aciklama = GetStr(it, "sip_aciklama", ""),
                    teklif = GetStr(it, "sip_teklif_uid", ""),
                    gridInc = 0
                });

                // Here the currency code is read from sip_cari_grupno, and as in the database
                // builder the last item's values fill the header.
                doviz = GetInt(it, "sip_cari_grupno", 0);
                depo = GetInt(it, "sip_depono", 0);
                sorumlulukMerkezi = GetInt(it, "sip_cari_sormerk", 0);
                dovizKuru = doviz == 0 ? 1 : GetDbl(it, "sip_doviz_kuru", 1.0);
            }

            var ucretlendirme = new
            {
                doviz = new { dovizKodu = doviz, dovizKuru = dovizKuru },
                depo = new { depoKodu = depo },
                sorumlulukMerkezi = new { sorumlulukKodu = sorumlulukMerkezi }
            };

            return (grid, ucretlendirme, true);
        }

        /// <summary>
        /// Needs a "servis" object with a positive id; the service row and its user links are
        /// deleted in one transaction, and every failure gives the same error reply.
        /// </summary>
        public async Task<object> DeleteServisAsync(JsonElement payload)
        {
            if (!payload.TryGetProperty("servis", out var srv) || srv.ValueKind != JsonValueKind.Object)
            {
                return new { status = "error", message = "Servis Silinemedi" };
            }
            int id = GetInt(srv, "id", 0);
            if (id <= 0) return new { status = "error", message = "Servis Silinemedi" };

            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync().ConfigureAwait(false);
            using var trans = conn.BeginTransaction();
            try
            {
                string query1 = "DELETE FROM CALDEVAN_istak WHERE id=@id";
                using (var cmd = new SqlCommand(query1, conn, trans))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    int affected = await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                    // The user links are removed only after the service row itself was deleted;
                    // when no row had this id, the transaction is rolled back and nothing changes.
                    if (affected > 0)
                    {
                        string query2 = "DELETE FROM CALDEVAN_istak_kullanici WHERE is_id=@id";
                        using (var cmd2 = new SqlCommand(query2, conn, trans))
                        {
                            cmd2.Parameters.AddWithValue("@id", id);
                            await cmd2.ExecuteNonQueryAsync().ConfigureAwait(false);
                        }
                        trans.Commit();
                        return new { status = "success", message = "Servis Silindi" };
                    }
                    else
                    {
                        trans.Rollback();
                        return new { status = "error", message = "Servis Silinemedi" };
                    }
                }
            }
            catch
            {
                trans.Rollback();
                return new { status = "error", message = "Servis Silinemedi" };
            }
        }

        /// <summary>
        /// Adds a comment to a card; "user" may be an object with an id or a bare value, and a
        /// missing or unparsable id leaves userId at 0.
        /// </summary>
        public async Task<object> SubmitServisYorumAsync(JsonElement payload)
        {
            if (!payload.TryGetProperty("yorum", out var yorum) || yorum.ValueKind != JsonValueKind.Object)
            {
                return new { status = "error", message = "Yorum eklenirken bir hata oluştu.", id = 0 };
            }
            int cardId = GetInt(yorum, "cardId", 0);
            int userId = 0;
            if (yorum.TryGetProperty("user", out var userEl))
            {
                if (userEl.ValueKind == JsonValueKind.Object && userEl.TryGetProperty("id", out var uidEl))
                {
                    int.TryParse(JsonValToStrTs(uidEl), out userId);
                }
                else
                {
                    int.TryParse(JsonValToStrTs(userEl), out userId);
                }
            }
            string content = GetStr(yorum, "content", "");

            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync().ConfigureAwait(false);
            // The comment tables are ensured before the insert so the statement does not hit a
            // missing table.
            await EnsureTechnicalServiceTablesExistAsync().ConfigureAwait(false);

            // The new id is captured through OUTPUT into a table variable and returned by the
            // final SELECT, which ExecuteScalar reads as the first column of the first row.
            string query = @"DECLARE @ins TABLE (id INT); INSERT INTO CALDEVAN_isler_yorum (is_id, kullanici_id, tarih, yorumlar) OUTPUT INSERTED.id INTO @ins (id) VALUES (@is_id, @kid, GETDATE(), @yorumlar); SELECT id FROM @ins;";
            using (var cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@is_id", cardId);
                cmd.Parameters.AddWithValue("@kid", userId);
                cmd.Parameters.AddWithValue("@yorumlar", content);
                var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                if (result != null && result != DBNull.Value)
                {
                    return new { status = "success", message = "Yorum başarıyla eklendi.", id = Convert.ToInt32(result) };
                }
                else
                {
                    return new { status = "error", message = "Yorum eklenirken bir hata oluştu.", id = 0 };
                }
            }
        }
        /// <summary>
        /// Searches CARI_HESAPLAR by cari_kod, cari_unvan1 or cari_unvan2.
        /// </summary>
        public async Task<object> SearchServiceCustomersAsync(string ara)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync().ConfigureAwait(false);
            // An empty search string matches every account; otherwise the text is matched anywhere
            // in the code or either title, and at most 50 rows come back ordered by the first
            // title.
            string query = @"SELECT TOP 50 cari_kod, cari_unvan1, cari_unvan2 FROM CARI_HESAPLAR
                           WHERE (@ara = '' OR cari_kod LIKE @like OR cari_unvan1 LIKE @like OR cari_unvan2 LIKE @like)
                           ORDER BY cari_unvan1";
            using (var cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@ara", ara ?? "");
                cmd.Parameters.AddWithValue("@like", "%" + ara + "%");
                var list = new List<object>();
                using (var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await rd.ReadAsync().ConfigureAwait(false))
                    {
                        string kod = rd["cari_kod"] != DBNull.Value ? rd["cari_kod"].ToString() ?? "" : "";
                        string t1 = rd["cari_unvan1"] != DBNull.Value ? rd["cari_unvan1"].ToString() ?? "" : "";
                        string t2 = rd["cari_unvan2"] != DBNull.Value ? rd["cari_unvan2"].ToString() ?? "" : "";
                        // The account code fills both avukatadi and cariKodu, so the reply keeps
                        // the shape its readers expect.
                        list.Add(new { avukatadi = kod, cariKodu = kod, unvan1 = t1, unvan2 = t2 });
                    }
                }
                return new { avukatlar = list, status = "success" };
            }
        }

        /// <summary>
        /// Looks up one account by code; when none matches, the given code is returned as both id
        /// and label.
        /// </summary>
        public async Task<object> GetServiceCustomerByCariKoduAsync(string cariKodu)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync().ConfigureAwait(false);
            string query = "SELECT TOP 1 cari_kod, cari_unvan1, cari_unvan2 FROM CARI_HESAPLAR WHERE cari_kod=@kod";
            using (var cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@kod", cariKodu ?? "");
                using (var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (await rd.ReadAsync().ConfigureAwait(false))
                    {
                        string kodu = rd["cari_kod"] != DBNull.Value ? rd["cari_kod"].ToString() ?? "" : "";
                        string l1 = rd["cari_unvan1"] != DBNull.Value ? rd["cari_unvan1"].ToString() ?? "" : "";
                        string l2 = rd["cari_unvan2"] != DBNull.Value ? rd["cari_unvan2"].ToString() ?? "" : "";
                        // TrimEnd drops the trailing space when the second title is empty, for
                        // example "C01 - ACME " becomes "C01 - ACME".
                        return new { avukatId = kodu, avukatadi = $"{kodu} - {l1} {l2}".TrimEnd() };
                    }
                    else
                    {
                        return new { avukatId = cariKodu, avukatadi = cariKodu };
                    }
                }
            }
        }

        /// <summary>
        /// Inserts a comment without ensuring the tables first, then writes a log entry; the reply
        /// is success whenever neither step throws.
        /// </summary>
        public async Task<object> SaveCommentAsync(int serviceId, int userId, string comment)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            string query = "INSERT INTO CALDEVAN_isler_yorum (is_id, kullanici_id, yorumlar, tarih) VALUES (@sid, @uid, @msg, GETDATE())";
            using (var cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@sid", serviceId);
                cmd.Parameters.AddWithValue("@uid", userId);
                cmd.Parameters.AddWithValue("@msg", comment);
                await cmd.ExecuteNonQueryAsync();
                await LogWriteAsync("teknik-servis", serviceId, userId, "Teknik servise yorum yapıldı.");
                return new { status = "success", message = "Yorum eklendi." };
            }
        }

        /// <summary>
        /// Sets the start time to the server's current time; zero affected rows means no record has
        /// this id.
        /// </summary>
        public async Task<object> StartServiceAsync(int id)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync().ConfigureAwait(false);
            string query = "UPDATE CALDEVAN_istak SET tarih = GETDATE() WHERE id = @id";
            using (var cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                int affected = await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                if (affected > 0) return new { status = "success", message = "Servis Kaydı Başlatıldı", id = id };
                return new { status = "error", message = "Servis Kaydı Güncellenemedi" };
            }
        }

        /// <summary>
        /// Sets the end time and status 1 together, so a finished record always has both.
        /// </summary>
        public async Task<object> EndServiceAsync(int id)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync().ConfigureAwait(false);
            string query = "UPDATE CALDEVAN_istak SET son_tarih = GETDATE(), durum = 1 WHERE id = @id";
            using (var cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                int affected = await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                if (affected > 0) return new { status = "success", message = "Servis Kaydı Bitirildi", id = id };
                return new { status = "error", message = "Servis Kaydı Güncellenemedi" };
            }
        }

        /// <summary>
        /// Writes the given status and processing time; the reply is success once the statement
        /// runs, whether or not a row matched the id.
        /// </summary>
        public async Task<object> UpdateServiceStatusAsync(int id, int statusId)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            string query = "UPDATE CALDEVAN_istak SET durum = @durum, islem_tarih = GETDATE() WHERE id = @id";
            using (var cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@durum", statusId);
                await cmd.ExecuteNonQueryAsync();
                return new { status = "success" };
            }
        }
    }
}
