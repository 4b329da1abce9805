/*
 * Creates one supplier purchase order for a transfer record passed in as a dictionary, and returns
 * a status dictionary. The first order line comes from the transfer's own service or stock card.
 * More lines come from the "gridData" array in its pricing JSON. All database reads, such as tax
 * rate, series settings and exchange rate, run on one connection before a transaction opens.
 * Inside that transaction the code reserves the next order sequence, inserts every line with
 * GenericInsertAsync and writes a transfer trace record, so all three commit or roll back
 * together.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.Json;
using System.Threading.Tasks;

namespace alvatix
{
    public partial class TransferModuluService
    {
        /// <summary>
        /// A missing supplier returns a "skip" status. A missing service card throws. Every other
        /// failure inside the transaction rolls back and is rethrown to the caller.
        /// </summary>
        public async Task<Dictionary<string, object>> CreatePurchaseOrderForTransferAsync(Dictionary<string, object> transfer, int programId, int kullaniciId)
        {
            await using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync().ConfigureAwait(false);
            // This service is used only for the row insert inside the transaction, and it shares
            // this connection.
            var mikroService = new MikroV16Service(_connectionString);

            int transferId = DInt(transfer, "id");
            string supplierCode = DStr(transfer, "tedarikci_cari_kod").Trim();
            if (string.IsNullOrEmpty(supplierCode))
                return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "status", "skip" }, { "message", "Tedarikçi seçili değil." } };

            string cardCode = DStr(transfer, "verilen_hizmet_kod").Trim();
            if (string.IsNullOrEmpty(cardCode))
                throw new Exception("Verilen hizmet kartı seçilmediği için tedarik siparişi oluşturulamadı.");

            // The type check ignores case. Any value other than "hizmet" is treated as a stock
            // line.
            bool isHizmet = DStr(transfer, "verilen_hizmet_tip").ToLowerInvariant() == "hizmet";
            // If the day count is not positive, the quantity falls back to 1.
            double quantity = DNum(transfer, "hizmet_gun_sayisi") > 0 ? DNum(transfer, "hizmet_gun_sayisi") : 1;
            // Every invoice status except 1 counts as card-driven VAT. That mode skips the tax
            // lookup below and picks the invoiceless series.
            bool kdvAutoFromCard = DNum(transfer, "fatura_durumu_deger") != 1;

            double unitPrice = 0;
            int kdvNo = 0;
            double vergiFiyati = 0;
            string costWarning = "";

            // Service lines keep unit price, VAT pointer and tax amount at 0. Only stock lines
            // carry the purchase cost.
            if (!isHizmet)
            {
                unitPrice = DNum(transfer, "birim_satinalma");
                // A zero or negative cost does not stop the order. The warning is appended to the
                // success message instead.
                if (unitPrice <= 0)
                    costWarning = " Satınalma maliyeti 0 olduğu için tedarik siparişi 0 tutarla yazıldı.";

                if (!kdvAutoFromCard)
                {
                    string sql = @"SELECT sto_toptan_vergi, dbo.fn_VergiYuzde(sto_toptan_vergi) AS kdv_yuzde FROM STOKLAR WHERE sto_kod=@k";
                    await using var cmd = new SqlCommand(sql, conn);
                    cmd.Parameters.AddWithValue("@k", cardCode);
                    // The reader is disposed when this block ends, before the same connection runs
                    // the settings and rate queries below.
                    await using var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                    // If no stock card matches the code, the VAT pointer and tax stay at 0.
                    if (await rdr.ReadAsync().ConfigureAwait(false))
                    {
                        kdvNo = rdr["sto_toptan_vergi"] == DBNull.Value ? 0 : Convert.ToInt32(rdr["sto_toptan_vergi"]);
                        double rate = rdr["kdv_yuzde"] == DBNull.Value ? 0 : Convert.ToDouble(rdr["kdv_yuzde"]);
                        double sat = unitPrice * quantity;
                        // Example: unit price 50, quantity 3 and rate 18 give a line total of 150
                        // and a tax of 150 × 18 / 100 = 27. A total that is not positive gives 0.
                        vergiFiyati = sat > 0 ? sat * rate / 100 : 0;
                    }
                }
            }

            var firm = await GetTransferFirmaAyarlariAsync(conn).ConfigureAwait(false);
            // Card-driven mode uses the invoiceless series setting, with "X" as the fallback. The
            // other mode uses the firm's purchase series and falls back to the
            // "tedarik_siparis_seri" parameter with "TRF" as its default.
            string serial = kdvAutoFromCard
                ? (NzTrim(firm, "faturasizTedarikSiparisSerisi", "X") ?? "X")
                : (NzTrim(firm, "tedarikSiparisSerisi", null) ?? await GetTransferParametreSerisiAsync(conn, "tedarik_siparis_seri", "TRF").ConfigureAwait(false));

            double currencyCinsi = DNum(transfer, "hizmet_doviz");
            // An exchange rate of 0 is replaced with 1.
            double currencyKur = DNum(transfer, "hizmet_kur") != 0 ? DNum(transfer, "hizmet_kur") : 1;
            double altDovizKuru = await GetTransferDovizKuruAsync(conn, null).ConfigureAwait(false);

            // The card line is always first, so it gets row number 0. Its description carries the
            // transfer id.
            var lines = new List<Dictionary<string, object?>>
            {
                new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                {
                    { "cinsi", isHizmet ? "Hizmet" : "Stok" },
                    { "kodu", cardCode },
                    { "miktar", quantity },
                    { "birimFiyat", unitPrice },
                    { "iskonto1", 0.0 }, { "iskonto2", 0.0 }, { "iskonto3", 0.0 }, { "iskonto4", 0.0 }, { "iskonto5", 0.0 }, { "iskonto6", 0.0 },
                    { "vergi", new Dictionary<string, object?>{ { "kdvNo", kdvNo } } },
                    { "vergi_fiyati", vergiFiyati },
                    { "aciklama", $"Transfer #{transferId} tedarik siparişi" }
                }
            };

            // Any error while parsing the pricing JSON or normalizing the grid is swallowed. The
            // order is then written with only the card line.
            try
            {
                string udv = DStr(transfer, "ucretlendirme_verileri");
                if (!string.IsNullOrWhiteSpace(udv))
                {
                    using var doc = JsonDocument.Parse(udv);
                    if (doc.RootElement.TryGetProperty("gridData", out var arr) && arr.ValueKind == JsonValueKind.Array)
                    {
                        var extra = new List<Dictionary<string, object?>>();
                        foreach (var grid in arr.EnumerateArray())
                        {
                            var dict = JsonElementToDict(grid);
                            // Grid rows flagged "vhSatiri" are skipped, and so are rows without a
                            // code.
                            if (IsJsTruthyDict(dict, "vhSatiri")) continue;
                            if (string.IsNullOrWhiteSpace(DStr(dict, "kodu"))) continue;
                            extra.Add(dict);
                        }
                        var normalized = NormalizeTransferGrid(extra, kdvAutoFromCard);
                        lines.AddRange(normalized);
                    }
                }
            }
            catch { }

            // The transaction starts only after all the reads above, so it covers just the
            // sequence reservation, the insert and the trace record.
            using var tx = conn.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                // The next sequence is counted within this serial for purchase orders only
                // (sip_tip=1, sip_cins=0). All lines share the one number.
                int siparisSira = await GetTransferSiraAsync(conn, "SIPARISLER", "sip_evrakno_seri", "sip_evrakno_sira", serial,
                    "sip_tip=1 AND sip_cins=0", tx).ConfigureAwait(false);

                var rowsToInsert = new List<Dictionary<string, object?>>();
                // Row numbers start at 0 and follow the order of the list.
                int satir = 0;
                foreach (var x in lines)
                {
                    // The line kind ("Hizmet" or "Stok") decides both the movement type and the
                    // unit pointer.
                    var (hareket, stokCins) = TransferHareketTipi(DStr(x, "cinsi"));
                    double miktar = DNum(x, "miktar");
                    // The amount is unit price × quantity, so 50 × 3 gives 150. Discounts are
                    // copied to their own columns and are not subtracted here. The currency type
                    // is cast to int for both the account group and the currency columns.
                    var srow = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                    {
                        { "sip_tarih", DateTime.Now },
                        { "sip_teslim_tarih", DateTime.Now },
                        { "sip_evrakno_seri", serial },
                        { "sip_evrakno_sira", siparisSira },
                        { "sip_satirno", satir },
                        { "sip_belgeno", transferId.ToString() },
                        { "sip_belge_tarih", DateTime.Now },
                        { "sip_satici_kod", "" },
                        { "sip_musteri_kod", supplierCode },
                        { "sip_stok_kod", DStr(x, "kodu") },
                        { "sip_b_fiyat", DNum(x, "birimFiyat") },
                        { "sip_miktar", miktar },
                        { "sip_birim_pntr", stokCins },
                        { "sip_tutar", DNum(x, "birimFiyat") * miktar },
                        { "sip_iskonto_1", DNum(x, "iskonto1") },
                        { "sip_iskonto_2", DNum(x, "iskonto2") },
                        { "sip_iskonto_3", DNum(x, "iskonto3") },
                        { "sip_iskonto_4", DNum(x, "iskonto4") },
                        { "sip_iskonto_5", DNum(x, "iskonto5") },
                        { "sip_vergi_pntr", TransferVergiKdvNo(x) },
                        { "sip_vergi", DNum(x, "vergi_fiyati") },
                        { "sip_opno", 0 },
                        { "sip_aciklama", DStr(x, "aciklama") },
                        { "sip_depono", 1 },
                        { "sip_cari_grupno", (int)currencyCinsi },
                        { "sip_doviz_cinsi", (int)currencyCinsi },
                        { "sip_doviz_kuru", currencyKur },
                        { "sip_alt_doviz_kuru", altDovizKuru },
                        { "sip_harekettipi", hareket },
                        { "sip_cins", 0 },
                        { "sip_tip", 1 },
                        { "sip_miktar2", miktar },
                        { "sip_cagrilabilir_fl", 1 },
                        { "sip_OnaylayanKulNo", programId },
                    };
                    rowsToInsert.Add(srow);
                    satir++;
                }

                // All rows go in one call inside the transaction, and "sip_Guid" is passed as an
                // extra column list.
                var insRes = await mikroService.GenericInsertAsync(conn, tx, "SIPARISLER", "SIPARISLER",
                        rowsToInsert, new List<string> { "sip_Guid" }, programId)
                    .ConfigureAwait(false);
                // A failed insert throws here, which sends control to the rollback below.
                ThrowIfInsertFailed(insRes, "Tedarik siparişi yazılamadı");

                // The trace record links the transfer to the new serial and sequence. It is
                // committed only together with the order rows.
                await InsertTransferIzAsync(conn, transferId, "TEDARIK_SIPARIS", serial, siparisSira.ToString(), kullaniciId, tx)
                        .ConfigureAwait(false);

                tx.Commit();
                return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    { "status", "success" },
                    { "message", $"Tedarik siparişi oluşturuldu ({serial}/{siparisSira}).{costWarning}" },
                    { "siparis", new Dictionary<string, object?>{ { "seri", serial }, { "sira", siparisSira } } }
                };
            }
            catch
            {
                // Errors from the rollback are ignored so that the original exception is the one
                // rethrown.
                try { tx.Rollback(); } catch { }
                throw;
            }
        }
    }
}
