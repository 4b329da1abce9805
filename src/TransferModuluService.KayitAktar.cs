/*
 * Turns one transfer record into Mikro documents over a single SqlConnection. The pricing rows are
 * built first, outside any transaction: they come from the stored grid JSON, or from one row made
 * from the service card with its VAT looked up in HIZMETLER or STOKLAR. The company settings then
 * choose the document series and decide whether an order is opened at all. Every write runs inside
 * one ReadCommitted transaction, so any exception rolls all of them back together. That covers the
 * order insert and its GUID readback, the invoice, closing the order, the trace rows and the
 * update of the transfer record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace alvatix
{
    public partial class TransferModuluService
    {
        /// <summary>
        /// Transfer kaydının ücretlendirme satırlarını okur (gridData'daki vhSatiri satırları birleştirilir; satır yoksa
        /// verilen hizmet kartı kullanılır) ve kaydı Mikro'ya müşteri siparişi (SIPARISLER, sip_cins=0) ve istenirse fatura
        /// (cha_evrak_tip=63) olarak yazar; fatura kesildiğinde sipariş kapatılır, iz kaydı atılır.
        /// </summary>
        public async Task<Dictionary<string, object?>> AktarTransferKaydiAsync(Dictionary<string, object?> transfer, bool faturaOlustur, int kullaniciId, int programId)
        {
            const int musaitDepo = 1;

            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            var mikroV16 = new MikroV16Service(_connectionString);

            // ---- kaydı oku ----
            int tId = DInt(transfer, "id");
            var grid = new List<Dictionary<string, object?>>();
            {
                string ucretRaw = DStr(transfer, "ucretlendirme_verileri");
                if (!string.IsNullOrWhiteSpace(ucretRaw))
                {
                    try
                    {
                        using var doc0 = JsonDocument.Parse(ucretRaw);
                        var root0 = doc0.RootElement;
                        if (root0.TryGetProperty("gridData", out var gridProp0) && gridProp0.ValueKind == JsonValueKind.Array)
                            foreach (var el in gridProp0.EnumerateArray())
                                grid.Add(JsonElementToDict(el));
                    }
                    catch { grid = new List<Dictionary<string, object?>>(); }
                }
            }
            var vhRows = grid.Where(r => IsJsTruthyDict(r, "vhSatiri")).ToList();
            // Merging happens only with two or more vhSatiri rows; a single one stays as it is.
            // For example, vh rows with miktar 3 and 2 and vergi_fiyati 54 and 36 become one row
            // with miktar 5, vergi_fiyati 90 and aciklama "Transfer #42 hizmet (5 gün)". Price,
            // code and the other fields come from the first vh row. The merged row goes first,
            // ahead of the normal rows.
            if (vhRows.Count > 1)
            {
                var normalRows = grid.Where(r => !IsJsTruthyDict(r, "vhSatiri")).ToList();
                double totalMik = vhRows.Sum(r => DNum(r, "miktar"));
                double totalKdv = vhRows.Sum(r => DNum(r, "vergi_fiyati"));
                var merged = new Dictionary<string, object?>(vhRows[0], StringComparer.OrdinalIgnoreCase);
                merged["miktar"] = totalMik; merged["vergi_fiyati"] = totalKdv;
                merged["aciklama"] = $"Transfer #{tId} hizmet ({totalMik} gün)";
                grid = new List<Dictionary<string, object?>> { merged }; grid.AddRange(normalRows);
            }
            if (grid.Count == 0)
            {
                string? hizmetKod = DStr(transfer, "verilen_hizmet_kod").Trim();
                if (string.IsNullOrEmpty(hizmetKod))
                    throw new Exception("Ücretlendirme satırı da verilen hizmet kartı da yok; evrak oluşturulamadı.");
                bool hizmetMi = DStr(transfer, "verilen_hizmet_tip").ToLowerInvariant() == "hizmet";
                double ucret   = DNum(transfer, "ucret");
                // A day count of zero or less falls back to a quantity of 1. Likewise, a zero
                // birim_ucret falls back to the total ucret as the unit price.
                double miktar  = DNum(transfer, "hizmet_gun_sayisi") > 0 ? DNum(transfer, "hizmet_gun_sayisi") : 1;
                double bFiyat  = DNum(transfer, "birim_ucret") != 0 ? DNum(transfer, "birim_ucret") : ucret;
                int kdvPntr = 0; double kdvYuzde = 0;
                string kdvSql = hizmetMi ? "SELECT hiz_KDV AS pntr, dbo.fn_VergiYuzde(hiz_KDV) AS yuzde FROM HIZMETLER WHERE hiz_kod=@k" : "SELECT sto_toptan_vergi AS pntr, dbo.fn_VergiYuzde(sto_toptan_vergi) AS yuzde FROM STOKLAR WHERE sto_kod=@k";
                // If the code has no row in the chosen table, pointer and rate both stay 0. VAT is
                // then zero unless kdv_ucreti supplies an amount.
                using (var cKdv = new SqlCommand(kdvSql, connection)) { cKdv.Parameters.AddWithValue("@k", hizmetKod); using var drK = await cKdv.ExecuteReaderAsync().ConfigureAwait(false); if (await drK.ReadAsync().ConfigureAwait(false)) { kdvPntr = drK["pntr"] == DBNull.Value ? 0 : Convert.ToInt32(drK["pntr"]); kdvYuzde = drK["yuzde"] == DBNull.Value ? 0 : Convert.ToDouble(drK["yuzde"]); } }
                double providedKdv = DNum(transfer, "kdv_ucreti");
                // A nonzero kdv_ucreti always wins over the computed amount. Otherwise, for
                // example, unit price 100, quantity 3 and rate 20 give 100 * 3 * 20 / 100 = 60.
                double kdvAmount = providedKdv != 0 ? providedKdv : bFiyat * miktar * kdvYuzde / 100.0;
                grid.Add(new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                {
                    ["guid"] = "", ["sira_no"] = 0, ["cinsi"] = hizmetMi ? "Hizmet" : "Stok", ["kodu"] = hizmetKod,
                    ["miktar"] = miktar, ["birimFiyat"] = bFiyat,
                    ["iskonto1"] = 0.0, ["iskonto2"] = 0.0, ["iskonto3"] = 0.0, ["iskonto4"] = 0.0, ["iskonto5"] = 0.0, ["iskonto6"] = 0.0,
                    ["vergi"] = new Dictionary<string, object?> { ["kdvNo"] = kdvPntr, ["kdvYuzde"] = kdvYuzde },
                    ["vergi_fiyati"] = kdvAmount,
                    ["aciklama"] = $"Transfer #{tId}",
                });
            }

            string musteri = DStr(transfer, "musteri").Trim();
            if (string.IsNullOrEmpty(musteri)) throw new Exception("Müşteri cari kodu bulunamadı.");

            // Any fatura_durumu_deger other than 1 marks the job as without invoice. That choice
            // drives the series lookup and whether an order is opened.
            bool faturasizMi = DNum(transfer, "fatura_durumu_deger") != 1;
            var gridN = NormalizeTransferGrid(grid, faturasizMi);

            var devirOrtak = await GetTransferFirmaAyarlariAsync(connection).ConfigureAwait(false);
            string sipSeri;
            // Without invoice, the series falls back to "X". Otherwise it comes from the company
            // setting, then the transfer parameter, then "TRF".
            if (faturasizMi)
                sipSeri = NzTrim(devirOrtak, "faturasizMusteriSiparisSerisi", "X") ?? "X";
            else
                sipSeri = NzTrim(devirOrtak, "musteriSiparisSerisi", null) ?? await GetTransferParametreSerisiAsync(connection, "musteri_siparis_seri", "TRF").ConfigureAwait(false);
            string ftrSeri;
            if (faturasizMi)
                ftrSeri = NzTrim(devirOrtak, "faturasizMusteriFaturaSerisi", "X") ?? "X";
            else
                ftrSeri = NzTrim(devirOrtak, "musteriFaturaSerisi", null) ?? await GetTransferParametreSerisiAsync(connection, "musteri_fatura_seri", "TRF").ConfigureAwait(false);
            bool siparistenFaturayaAktarmaVar = devirOrtak.TryGetValue("faturasizSiparisKapat", out var faturasizSiparisKapatVeris) && IsJsTruthyStr(faturasizSiparisKapatVeris);
            // The order is skipped only when the job is without invoice and faturasizSiparisKapat
            // is truthy. In every other case an order is written.
            bool musteriSiparisiAc = !(faturasizMi && siparistenFaturayaAktarmaVar);

            // With neither an order nor an invoice to write, the method returns success before
            // opening the transaction, with both document entries null.
            if (!musteriSiparisiAc && !faturaOlustur)
                return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) { ["status"] = "success", ["message"] = "Fatura istenmedi; faturasız işte sipariş oluşturma parametresi kapalı olduğu için evrak yazılmadı.", ["siparis"] = null, ["fatura"] = null };

            double ftrDoviz = DNum(transfer, "hizmet_doviz");
            // A zero exchange rate is replaced by 1. The currency value is truncated to int below
            // for both the group number and the currency type.
            double ftrKur   = DNum(transfer, "hizmet_kur") != 0 ? DNum(transfer, "hizmet_kur") : 1;
            using var tx = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
            try
            {
                double altKur = await GetTransferDovizKuruAsync(connection, tx).ConfigureAwait(false);
                string? efeSeri = null;
                int sipNo = 0;
                var sipSira = new Dictionary<int, string>();
                if (musteriSiparisiAc)
                {
                    // The order number is taken inside the transaction, filtered on sip_cins=0 for
                    // this series.
                    sipNo = await GetTransferSiraAsync(connection, "SIPARISLER", "sip_evrakno_seri", "sip_evrakno_sira", sipSeri, "sip_cins=0", tx).ConfigureAwait(false);
                    var sipRows = new List<Dictionary<string, object?>>();
                    int siraNo = 0;
                    // Line numbers start at 0 and follow gridN order; the GUID mapping below
                    // relies on this. sip_tutar is unit price times quantity, with no discounts
                    // applied.
                    foreach (var item in gridN) { var (hareketTipi, birimPntr) = TransferHareketTipi(DStr(item, "cinsi")); var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) { ["sip_tarih"] = DateTime.Now, ["sip_teslim_tarih"] = DateTime.Now, ["sip_evrakno_seri"] = sipSeri, ["sip_evrakno_sira"] = sipNo, ["sip_satirno"] = siraNo, ["sip_belgeno"] = tId.ToString(), ["sip_belge_tarih"] = DateTime.Now, ["sip_satici_kod"] = "", ["sip_musteri_kod"] = musteri, ["sip_stok_kod"] = DStr(item, "kodu"), ["sip_b_fiyat"] = DNum(item, "birimFiyat"), ["sip_miktar"] = DNum(item, "miktar"), ["sip_birim_pntr"] = birimPntr, ["sip_tutar"] = DNum(item, "birimFiyat") * DNum(item, "miktar"), ["sip_iskonto_1"] = DNum(item, "iskonto1"), ["sip_iskonto_2"] = DNum(item, "iskonto2"), ["sip_iskonto_3"] = DNum(item, "iskonto3"), ["sip_iskonto_4"] = DNum(item, "iskonto4"), ["sip_iskonto_5"] = DNum(item, "iskonto5"), ["sip_vergi_pntr"] = TransferVergiKdvNo(item), ["sip_vergi"] = DNum(item, "vergi_fiyati"), ["sip_opno"] = 0, ["sip_aciklama"] = DStr(item, "aciklama"), ["sip_depono"] = musaitDepo, ["sip_cari_grupno"] = (int)ftrDoviz, ["sip_doviz_cinsi"] = (int)ftrDoviz, ["sip_doviz_kuru"] = ftrKur, ["sip_alt_doviz_kuru"] = altKur, ["sip_harekettipi"] = hareketTipi, ["sip_cins"] = 0, ["sip_tip"] = 0, ["sip_cagrilabilir_fl"] = 1, ["sip_OnaylayanKulNo"] = programId };
                        sipRows.Add(row); siraNo++; }
                    // Only sip_Guid is passed in the list argument. The GUIDs are then read back
                    // by series, number and line number.
                    TransferModuluService.ThrowIfInsertFailed(await mikroV16.GenericInsertAsync(connection, tx, "SIPARISLER", "SIPARISLER", sipRows, new List<string> { "sip_Guid" }, programId).ConfigureAwait(false), "Sipariş yazılamadı");
                    using (var c = new SqlCommand("SELECT sip_Guid, sip_satirno FROM SIPARISLER WHERE sip_evrakno_seri=@s AND sip_evrakno_sira=@i AND sip_cins=0 ORDER BY sip_satirno", connection, tx)) { c.Parameters.AddWithValue("@s", sipSeri); c.Parameters.AddWithValue("@i", sipNo); using var dr = await c.ExecuteReaderAsync().ConfigureAwait(false); while (await dr.ReadAsync().ConfigureAwait(false)) { int rn = Convert.ToInt32(dr["sip_satirno"]); string guid = dr["sip_Guid"].ToString() ?? ""; sipSira[rn] = guid; } }
                    // Each grid row gets the GUID of the order line with the same line number.
                    // Rows with no matching line keep no sip_Guid.
                    for (int i = 0; i < gridN.Count; i++) if (sipSira.TryGetValue(i, out var g)) gridN[i]["sip_Guid"] = g;
                    // The first order line's GUID is handed to the invoice writer as efeSeri. It
                    // stays null when no order was opened.
                    if (sipSira.TryGetValue(0, out var s0)) efeSeri = s0;
                }

                int fNo = 0;
                if (faturaOlustur) {
                    // The invoice number is taken from CARI_HESAP_HAREKETLERI, filtered on
                    // cha_evrak_tip=63 for the invoice series.
                    fNo = await GetTransferSiraAsync(connection, "CARI_HESAP_HAREKETLERI", "cha_evrakno_seri", "cha_evrakno_sira", ftrSeri, "cha_evrak_tip=63", tx).ConfigureAwait(false);
                    await WriteTransferFaturaAsync(connection, tx, mikroV16, gridN, ftrSeri, fNo, tId, musteri, ftrDoviz, ftrKur, altKur, efeSeri, programId).ConfigureAwait(false);
                    if (musteriSiparisiAc)
                    {
                        // The order is closed only here, by setting the delivered quantity equal
                        // to the ordered quantity, and only when an invoice was also written.
                        // Without an invoice the order stays open.
                        using var cClose = new SqlCommand("UPDATE SIPARISLER SET sip_teslim_miktar = sip_miktar WHERE sip_evrakno_seri=@s AND sip_evrakno_sira=@i AND sip_cins=0", connection, tx);
                        cClose.Parameters.AddWithValue("@s", sipSeri); cClose.Parameters.AddWithValue("@i", sipNo); await cClose.ExecuteNonQueryAsync().ConfigureAwait(false);
                    }
                }

                // Trace rows are written only for documents actually created, inside the same
                // transaction.
                if (musteriSiparisiAc) await InsertTransferIzAsync(connection, tId, "SIPARIS", sipSeri, sipNo.ToString(), kullaniciId, tx).ConfigureAwait(false);
                if (faturaOlustur)
                {
                    await InsertTransferIzAsync(connection, tId, "FATURA", ftrSeri, fNo.ToString(), kullaniciId, tx).ConfigureAwait(false);
                    // The invoice series and number, the number as a string, are stored on the
                    // transfer record so the record points at its invoice.
                    using (var c = new SqlCommand("UPDATE CALDEVAN_transfer_kayitlari SET evrak_seri=@s, evrak_sira=@i WHERE id=@id", connection, tx)) { c.Parameters.AddWithValue("@s", ftrSeri); c.Parameters.AddWithValue("@i", fNo.ToString()); c.Parameters.AddWithValue("@id", tId); await c.ExecuteNonQueryAsync().ConfigureAwait(false); }
                }

                tx.Commit();
                // Because of the early return above, at least one of the order and the invoice
                // exists here. The last branch is therefore the invoice-only case.
                string? msg = (musteriSiparisiAc && faturaOlustur) ? $"Müşteri evrakları oluşturuldu (Sipariş {sipSeri}/{sipNo} → Fatura {ftrSeri}/{fNo} bağlandı, sipariş kapatıldı)."
                    : musteriSiparisiAc ? $"Müşteri siparişi oluşturuldu ({sipSeri}/{sipNo}); fatura istenmediği için kesilmedi, sipariş açık bırakıldı."
                    : $"Fatura oluşturuldu ({ftrSeri}/{fNo}). Faturasız iş olduğu için sipariş oluşturulmadı.";
                return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) { { "status", "success" }, { "message", msg }, { "siparis", musteriSiparisiAc ? new Dictionary<string, object?> { { "seri", sipSeri }, { "sira", sipNo } } : null }, { "fatura", faturaOlustur ? new Dictionary<string, object?> { { "seri", ftrSeri }, { "sira", fNo } } : null } };
            }
            catch { try { tx.Rollback(); } catch { } throw; }
        }
    }
}
