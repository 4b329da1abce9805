/*
 * Records the start and finish of transfer jobs in CALDEVAN_transfer_kayitlari and writes the ERP
 * documents that follow a finish. ServisBaslaBitirAsync stamps start or finish times and status.
 * IsBitirAsync first clears stale ERP traces, then marks the job finished and reloads the row
 * through GetTransferKaydiAsync. It passes that row to AktarTransferKaydiAsync, then to the
 * optional purchase-order and cash-transfer steps. WriteTransferFaturaAsync builds
 * CARI_HESAP_HAREKETLERI rows and stock-movement rows inside a caller-supplied transaction, and
 * links the stock rows to the aggregated stock invoice row. Each public method opens its own
 * connection only after ensuring the module tables exist.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace alvatix
{
    public partial class TransferModuluService
    {
        /// <summary>
        /// Reads "veri" (record id) and "islem". "basla" stamps tarih and baslama_tarihi and may
        /// move durum from the Beklemede id to the Devam Ediyor id. "bitir" stamps son_tarih and
        /// sets durum to 1. The result is an anonymous object with status and message.
        /// </summary>
        public async Task<object> ServisBaslaBitirAsync(JsonElement payload)
        {
            // A missing or non-numeric veri yields the default 0, which the next check rejects
            // with the same message as a bad islem.
            int veriId = GetInt(payload, "veri", 0);
            string islem = GetStr(payload, "islem", "");
            if (veriId <= 0) return new { status = "error", message = "Geçersiz işlem." };
            // The comparison is exact and case-sensitive, so "Basla" or "BITIR" are rejected.
            if (islem != "basla" && islem != "bitir") return new { status = "error", message = "Geçersiz işlem." };

            await EnsureTransferModuluTablesExistAsync().ConfigureAwait(false);
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync().ConfigureAwait(false);

            // Column fragments are fixed literals and every value goes through a parameter, so the
            // concatenated UPDATE below contains no payload text.
            var setClauses = new List<string>();
            var pars = new List<SqlParameter>();
            if (islem == "basla")
            {
                // Each DateTime.Now call is evaluated separately in server local time, so tarih
                // and baslama_tarihi can differ by a few ticks.
                setClauses.Add("tarih=@tarih"); pars.Add(new SqlParameter("@tarih", DateTime.Now));
                setClauses.Add("baslama_tarihi=@bas"); pars.Add(new SqlParameter("@bas", DateTime.Now));
                // Resolve "Devam Ediyor"/"Beklemede" durum ids and auto-switch.
                string? beklemedeId = null, devamId = null;
                // Scans every status row because the ids are looked up by name rather than fixed.
                // If two rows share a name, the last one read wins.
                using (var cmdD = new SqlCommand("SELECT id, durum_adi FROM CALDEVAN_transfer_durumlari", conn))
                using (var rdD = await cmdD.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await rdD.ReadAsync().ConfigureAwait(false))
                    {
                        // A null or DBNull durum_adi becomes an empty string, and names are
                        // trimmed and lowercased, so " Beklemede " still matches.
                        string n = (rdD["durum_adi"] as string ?? "").Trim().ToLowerInvariant();
                        if (n == "beklemede") beklemedeId = rdD["id"].ToString();
                        else if (n == "devam ediyor") devamId = rdD["id"].ToString();
                    }
                // The status switch happens only when both named statuses exist. Otherwise
                // starting just stamps the two dates.
                if (beklemedeId != null && devamId != null)
                {
                    string? cur = null;
                    // Reads the current durum; a missing record or NULL durum leaves cur null, so
                    // no switch is added.
                    using (var cmdD = new SqlCommand("SELECT durum FROM CALDEVAN_transfer_kayitlari WHERE id=@id", conn))
                    { cmdD.Parameters.AddWithValue("@id", veriId); var v = await cmdD.ExecuteScalarAsync().ConfigureAwait(false); cur = v == null || v == DBNull.Value ? null : v.ToString(); }
                    // Ids are compared as text: durum 3 with a Beklemede id of 3 gives "3" == "3",
                    // and durum becomes int.Parse(devamId). A record in any other status keeps it.
                    // int.Parse throws if the id text is not an integer.
                    if (cur == beklemedeId) { setClauses.Add("durum=@durum"); pars.Add(new SqlParameter("@durum", int.Parse(devamId))); }
                }
            }
            else
            {
                // Finishing sets durum to the literal 1 regardless of the status table.
                setClauses.Add("son_tarih=@son"); pars.Add(new SqlParameter("@son", DateTime.Now));
                setClauses.Add("durum=@durum1"); pars.Add(new SqlParameter("@durum1", 1));
            }
            // The WHERE parameter has a distinct name so it cannot collide with any SET parameter.
            string b = "UPDATE CALDEVAN_transfer_kayitlari SET " + string.Join(",", setClauses) + " WHERE id=@id_where";
            using var upd = new SqlCommand(b, conn);
            upd.Parameters.AddRange(pars.ToArray());
            upd.Parameters.AddWithValue("@id_where", veriId);
            int ra = await upd.ExecuteNonQueryAsync().ConfigureAwait(false);
            // Zero affected rows means no record has that id; nothing was changed.
            if (ra <= 0) return new { status = "error", message = "Servis Kaydı Güncellenemedi" };
            return new { status = "success", message = islem == "basla" ? "Servis Kaydı Başlatıldı" : "Servis Kaydı Bitirildi", transfer_id = veriId };
        }

        /// <summary>
        /// Returns the first matching row as a case-insensitive dictionary with DBNull turned into
        /// null, or null when no row exists. The left join adds fatura_durumu_deger, which is null
        /// when fatura_durumu is null or has no matching parameter row. It runs on the caller's
        /// open connection with no transaction.
        /// </summary>
        private async Task<Dictionary<string, object?>?> GetTransferKaydiAsync(SqlConnection conn, int id)
        {
            using var cmd = new SqlCommand(@"SELECT tk.*, pfd.deger AS fatura_durumu_deger
                FROM CALDEVAN_transfer_kayitlari tk
                LEFT OUTER JOIN CALDEVAN_transfer_parametreler pfd ON pfd.id = tk.fatura_durumu
                WHERE tk.id=@id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            if (!await rd.ReadAsync().ConfigureAwait(false)) return null;
            var dict = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < rd.FieldCount; i++)
                dict[rd.GetName(i)] = rd.GetValue(i) == DBNull.Value ? null : rd.GetValue(i);
            return dict;
        }

        /// <summary>
        /// Finishes a job and creates its ERP documents. Prior traces are checked and cleared
        /// first, then the record is updated and reloaded. The customer documents come next, then
        /// an optional supplier order and an optional driver collection voucher. A failure after
        /// the update returns "partial", and the record stays finished.
        /// </summary>
        public async Task<object> IsBitirAsync(JsonElement payload)
        {
            int id = GetInt(payload, "servis_id", 0);
            // Falls back to "id" only when servis_id is 0. servis_id -5 with id 7 keeps -5 and is
            // rejected below.
            if (id == 0) id = GetInt(payload, "id", 0);
            if (id <= 0) return new { status = "error", message = "id zorunlu." };

            string kasaKod = GetStr(payload, "kasa_kod", "");
            // Tells an absent or JSON-null kasa_kod apart from a supplied one. Only a supplied
            // value updates the column, and an empty one clears it.
            bool kasaKodVerildi = payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("kasa_kod", out var kkEl) && kkEl.ValueKind != JsonValueKind.Null && kkEl.ValueKind != JsonValueKind.Undefined;
            // Only JSON true or the strings "true"/"1" enable document creation. A JSON number 1
            // or "True" count as false.
            bool faturaOlustur = payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("evrakOlustur", out var foEl)
                && (foEl.ValueKind == JsonValueKind.True || (foEl.ValueKind == JsonValueKind.String && (foEl.GetString() == "true" || foEl.GetString() == "1")));
            int kullaniciId = GetInt(payload, "kullanici_id", 0);
            int progId = GetInt(payload, "programId", 0);
            // Any missing, zero or negative programId becomes 99.
            int programId = progId > 0 ? progId : 99;

            await EnsureTransferModuluTablesExistAsync().ConfigureAwait(false);
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync().ConfigureAwait(false);

            // Önceki işlemlerden kalan erp aktarım izleri
            var oncekiIzler = await GetErpIzleriAsync(conn, id).ConfigureAwait(false);

            // Önceki oluşturmadan kalma evraklar Mikro'da hâlâ duruyorsa → tekrar denemeye izin verme
            if (oncekiIzler.Count > 0)
            {
                // When any earlier document still exists in Mikro, the method stops here before
                // the record is touched, so its status and dates stay unchanged.
                var durangeviraklar = await MikrodaDuranEvraklarAsync(oncekiIzler).ConfigureAwait(false);
                if (durangeviraklar.Count > 0)
                    return new { status = "error", message = "Bu transferin evrakları daha önce oluşturulmuş ve Mikro'da duruyor: " + string.Join(", ", durangeviraklar) + ". Tekrar iş bitirip evrak oluşturabilmek için önce bu evrakları silin." };

                // Mikro'da olmayan eski iz kalıntıları — temizle, tekrar oluştur.
                using (var delIzler = new SqlCommand("DELETE FROM CALDEVAN_transfer_erp_aktarimlari WHERE kaynak_id=@id", conn))
                { delIzler.Parameters.AddWithValue("@id", id); await delIzler.ExecuteNonQueryAsync().ConfigureAwait(false); }
                // Clears the stored document series and sequence after deleting the traces, so the
                // record no longer points at documents that are gone. These two statements and the
                // later update are not wrapped in a transaction.
                using (var updNull = new SqlCommand("UPDATE CALDEVAN_transfer_kayitlari SET evrak_seri=NULL, evrak_sira=NULL WHERE id=@id", conn))
                { updNull.Parameters.AddWithValue("@id", id); await updNull.ExecuteNonQueryAsync().ConfigureAwait(false); }
            }

            // son_tarih, islem_tarih and durum=1 are always written. kasa_kod is appended only
            // when supplied.
            var setClauses = new List<string> { "son_tarih=@son", "islem_tarih=@islem", "durum=@durum1" };
            var pars = new List<SqlParameter> { new SqlParameter("@son", DateTime.Now), new SqlParameter("@islem", DateTime.Now), new SqlParameter("@durum1", 1) };
            // A whitespace-only kasa_kod is stored as NULL, not as the blank text.
            if (kasaKodVerildi) { setClauses.Add("kasa_kod=@kasa"); pars.Add(new SqlParameter("@kasa", string.IsNullOrWhiteSpace(kasaKod) ? (object)DBNull.Value : kasaKod)); }

            using var upd = new SqlCommand("UPDATE CALDEVAN_transfer_kayitlari SET " + string.Join(",", setClauses) + " WHERE id=@id_where", conn);
            upd.Parameters.AddRange(pars.ToArray());
            upd.Parameters.AddWithValue("@id_where", id);
            int ra = await upd.ExecuteNonQueryAsync().ConfigureAwait(false);
            // With no matching row nothing was updated, and no ERP step runs.
            if (ra == 0) return new { status = "error", message = "Transfer bulunamadı." };

            // Reloads after the update so the ERP steps see the new dates, status and kasa_kod
            // together with the joined fatura_durumu_deger.
            var transfer = await GetTransferKaydiAsync(conn, id).ConfigureAwait(false);
            if (transfer == null) return new { status = "error", message = "Transfer bulunamadı." };

            Dictionary<string, object> erp;
            try
            {
                // An exception here does not undo the finish; the caller gets "partial" with
                // erp.status "error".
                erp = await AktarTransferKaydiAsync(transfer, faturaOlustur, kullaniciId, programId).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return new { status = "partial", message = "İş bitirildi fakat evrak oluşturulamadı: " + ex.Message, erp = new { status = "error" } };
            }
            // The ERP message becomes the base of the combined success message, and later step
            // messages are appended to it.
            string erpMesaj = DStr(erp, "message");

            // The supplier purchase order runs only when tedarikci_cari_kod is non-blank. On
            // failure its error is recorded in erp, and the driver voucher step is skipped.
            if (!string.IsNullOrWhiteSpace(DStr(transfer, "tedarikci_cari_kod")))
            {
                try
                {
                    var tedarik = await CreatePurchaseOrderForTransferAsync(transfer, programId, kullaniciId).ConfigureAwait(false);
                    erp["tedarik"] = tedarik;
                    erpMesaj = (erpMesaj + " " + DStr(tedarik, "message")).Trim();
                }
                catch (Exception ex)
                {
                    erp["tedarik"] = new Dictionary<string, object> { ["status"] = "error" };
                    return new { status = "partial", message = "İş bitirildi ve müşteri evrakları oluşturuldu fakat tedarik siparişi oluşturulamadı: " + ex.Message, erp };
                }
            }

            // The driver cash-transfer voucher runs only for a positive sofor_tahsilat_tutari. A
            // zero or negative amount skips it.
            if (DNum(transfer, "sofor_tahsilat_tutari") > 0)
            {
                try
                {
                    var dekont = await SoforKasaVirmaniAsync(transfer, kullaniciId, programId).ConfigureAwait(false);
                    erp["dekont"] = dekont;
                    erpMesaj = (erpMesaj + " " + DStr(dekont, "message")).Trim();
                }
                catch (Exception ex)
                {
                    erp["dekont"] = new Dictionary<string, object> { ["status"] = "error" };
                    return new { status = "partial", message = "İş bitirildi ve evraklar oluşturuldu fakat tahsilat virman dekontu oluşturulamadı: " + ex.Message, erp };
                }
            }

            // Messages join with single spaces: an ERP message "A" plus a supplier message "B"
            // gives "İş bitirildi. A B".
            return new { status = "success", message = "İş bitirildi." + (string.IsNullOrEmpty(erpMesaj) ? "" : " " + erpMesaj), erp };
        }

        /// <summary>
        /// Writes an invoice into CARI_HESAP_HAREKETLERI and STOK_HAREKETLERI on the given
        /// connection and transaction, so commit or rollback belongs to the caller. All rows share
        /// erpSeri/erpSira, currency fields come from dovizVal, dovizKuruVal and altdKur, and
        /// insert failures throw through ThrowIfInsertFailed.
        /// </summary>
        private async Task WriteTransferFaturaAsync(
            SqlConnection conn, SqlTransaction tx, MikroV16Service mikro,
            List<Dictionary<string, object?>> gridData,
            string erpSeri, int erpSira, int formId, string cariKod,
            double dovizVal, double dovizKuruVal, double altdKur,
            string bagliSipGuid, int programId)
        {
            // Stays empty when there are no stock lines, which keeps the stock-movement block
            // below from running.
            string fatUidGuidStr = "";
            // ── Fatura Kalemleri (cha): Stok kalemleri ──
            var stokSatirlari = gridData.Where(g => DStr(g, "cinsi") == "Stok").ToList();
            // Lines are split by exact cinsi text. Anything other than "Stok", including a missing
            // value, goes to the per-line account rows.
            var digerSatirlari = gridData.Where(g => DStr(g, "cinsi") != "Stok").ToList();

            var chaSatirlar = new List<Dictionary<string, object?>>();
            int chaSatirNo = 0;
            if (stokSatirlari.Count > 0)
            {
                double chaAratoplam = 0, chaMeblag = 0;
                double chaOtv = 0, chaOiv = 0;
                // Sized 7 so discount numbers 1–6 index directly; slot 0 is unused.
                var topIsk = new double[7];
                var vergiTotals = new Dictionary<int, double>();
                // Returns 0 for tax slots that no stock line used, so all ten cha_vergi columns
                // are always filled.
                double kdvNetVergi(int no) => vergiTotals.GetValueOrDefault(no);
                foreach (var item in stokSatirlari)
                {
                    double chaBirimFiyat = DNum(item, "birimFiyat");
                    double chaMiktar = DNum(item, "miktar");
                    // Example: birimFiyat 10 and miktar 3 give 30. Discounts 2 and 1 give 3.
                    // vergi_fiyati 4.86 with no ÖTV/ÖİV then adds 30 − 3 + 4.86 = 31.86 to
                    // cha_meblag.
                    double chaSatirTutar = chaBirimFiyat * chaMiktar;

                    double chaSatirIsk = 0;
                    for (int i = 1; i <= 6; i++)
                    {
                        double iq = DNum(item, "iskonto" + i);
                        topIsk[i] += iq;
                        chaSatirIsk += iq;
                    }

                    double ot = DNum(item, "otvTutar");
                    double oi = DNum(item, "oivTutar");
                    double vF = DNum(item, "vergi_fiyati");
                    chaAratoplam += chaSatirTutar;
                    chaOtv += ot;
                    chaOiv += oi;
                    chaMeblag += chaSatirTutar - chaSatirIsk + vF + ot + oi;

                    int kdvNo = TransferVergiKdvNo(item);
                    // Tax amounts are summed per KDV slot: two lines in slot 2 with 4 and 6 give
                    // cha_vergi2 = 10.
                    vergiTotals[kdvNo] = vergiTotals.GetValueOrDefault(kdvNo) + vF;

                }

                // One aggregated row (cha_cinsi 6) stands for all stock lines. It takes row number
                // 0 and tax pointer 0, carries the summed totals, and gets the linked order GUID
                // when one is given.
                var chaRow = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                {
                    ["cha_evrakno_seri"] = erpSeri, ["cha_evrakno_sira"] = erpSira,
                    ["cha_tarihi"] = DateTime.Now, ["cha_belge_tarih"] = DateTime.Now,
                    ["cha_kod"] = cariKod, ["cha_ciro_cari_kodu"] = cariKod,
                    ["cha_belge_no"] = formId.ToString(), ["cha_aciklama"] = "",
                    ["cha_cinsi"] = 6, ["cha_tpoz"] = 0,
                    ["cha_cari_cins"] = 0, ["cha_ticaret_turu"] = 0,
                    ["cha_satici_kodu"] = "", ["cha_projekodu"] = "", ["cha_ebelge_turu"] = 0, ["cha_normal_Iade"] = 0,
                    ["cha_d_cins"] = (int)dovizVal, ["cha_d_kur"] = dovizKuruVal, ["cha_altd_kur"] = altdKur,
                    ["cha_grupno"] = (int)dovizVal, ["cha_srmrkkodu"] = "",
                    ["cha_adres_no"] = 1, ["cha_vade"] = 0,
                    ["cha_sip_uid"] = string.IsNullOrWhiteSpace(bagliSipGuid) ? "00000000-0000-0000-0000-000000000000" : bagliSipGuid,
                    ["cha_kasa_hizmet"] = 0, ["cha_kasa_hizkod"] = "", ["cha_miktari"] = 0,
                    ["cha_aratoplam"] = chaAratoplam, ["cha_meblag"] = chaMeblag,
                    ["cha_ft_iskonto1"] = topIsk[1], ["cha_ft_iskonto2"] = topIsk[2],
                    ["cha_ft_iskonto3"] = topIsk[3], ["cha_ft_iskonto4"] = topIsk[4],
                    ["cha_ft_iskonto5"] = topIsk[5], ["cha_ft_iskonto6"] = topIsk[6],
                    ["cha_vergipntr"] = 0,
                    ["cha_vergi1"] = kdvNetVergi(1), ["cha_vergi2"] = kdvNetVergi(2), ["cha_vergi3"] = kdvNetVergi(3),
                    ["cha_vergi4"] = kdvNetVergi(4), ["cha_vergi5"] = kdvNetVergi(5), ["cha_vergi6"] = kdvNetVergi(6),
                    ["cha_vergi7"] = kdvNetVergi(7), ["cha_vergi8"] = kdvNetVergi(8), ["cha_vergi9"] = kdvNetVergi(9),
                    ["cha_vergi10"] = kdvNetVergi(10),
                    ["cha_otvtutari"] = chaOtv, ["cha_oivtutari"] = chaOiv,
                    ["cha_satir_no"] = chaSatirNo
                };
                chaSatirlar.Add(chaRow);
                chaSatirNo++;
            }
            foreach (var item in digerSatirlari)
            {
                string cinsiStr = DStr(item, "cinsi");
                // "Masraf" maps to 8, "Demirbaş" to 14, and any other kind also to 8.
                int hareketCinsi = cinsiStr == "Masraf" ? 8 : cinsiStr == "Demirbaş" ? 14 : 8;
                double chaSatirBirimFiyat = DNum(item, "birimFiyat");
                double chaSatirMiktar = DNum(item, "miktar");
                double chaSatirTutar = chaSatirBirimFiyat * chaSatirMiktar;

                double chaSatirIsk = 0;
                for (int i = 1; i <= 6; i++)
                    chaSatirIsk += DNum(item, "iskonto" + i);

                double chaSatirOtv = DNum(item, "otvTutar");
                double chaSatirOiv = DNum(item, "oivTutar");
                double chaVergiFiyati = DNum(item, "vergi_fiyati");
                double chaSatirMeblag = chaSatirTutar - chaSatirIsk + chaVergiFiyati + chaSatirOtv + chaSatirOiv;
                int chaKdvNo = TransferVergiKdvNo(item);
                // A non-stock line puts its vergi_fiyati only in its own KDV slot; the other nine
                // slots are 0.
                double stokVergi(int no) => no == chaKdvNo ? chaVergiFiyati : 0;

                // Each non-stock line gets its own row. Row numbers continue after the stock row,
                // so stock then two expenses give 0, 1, 2, or 0, 1 with no stock lines.
                var chaRow = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                {
                    ["cha_evrakno_seri"] = erpSeri, ["cha_evrakno_sira"] = erpSira,
                    ["cha_tarihi"] = DateTime.Now, ["cha_belge_tarih"] = DateTime.Now,
                    ["cha_belge_no"] = formId.ToString(),
                    ["cha_kod"] = cariKod, ["cha_ciro_cari_kodu"] = cariKod,
                    ["cha_kasa_hizkod"] = DStr(item, "kodu"), ["cha_cinsi"] = hareketCinsi,
                    ["cha_aciklama"] = DStr(item, "aciklama"),
                    ["cha_aratoplam"] = chaSatirTutar, ["cha_meblag"] = chaSatirMeblag,
                    ["cha_ft_iskonto1"] = DNum(item, "iskonto1"), ["cha_ft_iskonto2"] = DNum(item, "iskonto2"),
                    ["cha_ft_iskonto3"] = DNum(item, "iskonto3"), ["cha_ft_iskonto4"] = DNum(item, "iskonto4"),
                    ["cha_ft_iskonto5"] = DNum(item, "iskonto5"), ["cha_ft_iskonto6"] = DNum(item, "iskonto6"),
                    ["cha_vergipntr"] = chaKdvNo, ["cha_srmrkkodu"] = "", ["cha_satici_kodu"] = "",
                    ["cha_projekodu"] = "", ["cha_d_cins"] = (int)dovizVal, ["cha_d_kur"] = dovizKuruVal,
                    ["cha_altd_kur"] = altdKur, ["cha_grupno"] = (int)dovizVal,
                    ["cha_vergi1"] = stokVergi(1), ["cha_vergi2"] = stokVergi(2), ["cha_vergi3"] = stokVergi(3),
                    ["cha_vergi4"] = stokVergi(4), ["cha_vergi5"] = stokVergi(5), ["cha_vergi6"] = stokVergi(6),
                    ["cha_vergi7"] = stokVergi(7), ["cha_vergi8"] = stokVergi(8), ["cha_vergi9"] = stokVergi(9),
                    ["cha_vergi10"] = stokVergi(10),
                    ["cha_otvtutari"] = chaSatirOtv, ["cha_oivtutari"] = chaSatirOiv,
                    ["cha_satir_no"] = chaSatirNo
                };
                chaSatirlar.Add(chaRow);
                chaSatirNo++;
            }
            if (chaSatirlar.Count > 0)
            {
                // All account rows go in one insert. A failed result throws with "Fatura (CHA)
                // yazılamadı", and the caller's transaction decides the rollback.
                ThrowIfInsertFailed(
                    await mikro.GenericInsertAsync(conn, tx,
                        "CARI_HESAP_HAREKETLERI", "CARI_HESAP_HAREKETLERI",
                        chaSatirlar, new List<string> { "cha_Guid" }, programId).ConfigureAwait(false),
                    "Fatura (CHA) yazılamadı");
            }

            // ── Fatura Stok Hareketleri (sth): sadece stok kalemleri ──
            if (stokSatirlari.Count > 0)
            {
                // Runs inside the same transaction so the aggregated row inserted above is
                // visible. Its GUID becomes sth_fat_uid on every stock movement.
                using (var selCha = new SqlCommand("SELECT TOP 1 cha_Guid FROM CARI_HESAP_HAREKETLERI WHERE cha_evrakno_seri=@s AND cha_evrakno_sira=@i AND cha_cinsi=@c", conn, tx))
                {
                    selCha.Parameters.AddWithValue("@s", erpSeri); selCha.Parameters.AddWithValue("@i", erpSira); selCha.Parameters.AddWithValue("@c", 6);
                    var chaGuidObj = await selCha.ExecuteScalarAsync().ConfigureAwait(false);
                    // When no such row is found the GUID is null, and the stock-movement block is
                    // skipped without error.
                    fatUidGuidStr = chaGuidObj == null || chaGuidObj == DBNull.Value ? null! : chaGuidObj.ToString()!;
                }
            }
            if (stokSatirlari.Count > 0 && !string.IsNullOrEmpty(fatUidGuidStr))
            {
                var sthSatirlar = new List<Dictionary<string, object?>>();
                int sthSatirNo = 0;
                foreach (var item in stokSatirlari)
                {
                    double f1 = DNum(item, "miktar");
                    double f2 = DNum(item, "birimFiyat");
                    double vFiyati = DNum(item, "vergi_fiyati");
                    double ot = DNum(item, "otvTutar");
                    int kdvNo = TransferVergiKdvNo(item);
                    double kdvOran = 0;
                    // The KDV rate is read only from a nested "vergi" dictionary. Otherwise it
                    // stays 0, which makes sth_vergi and sth_otv_vergi 0.
                    if (item.TryGetValue("vergi", out var v) && v is Dictionary<string, object> vd) kdvOran = DNum(vd, "kdvYuzde");

                    double topIqj = 0;
                    for (int iq = 1; iq <= 6; iq++) topIqj += DNum(item, "iskonto" + iq);
                    // A missing, non-string or blank sip_Guid falls back to the fixed default
                    // GUID.
                    string sipGuid = item.TryGetValue("sip_Guid", out var sg) && sg is string gsg && !string.IsNullOrWhiteSpace(gsg) ? gsg : "00000000-0000-0000-0000-000000000000";
                    // Example tax: miktar 3, birimFiyat 10, discounts 3 and kdvYuzde 18 give
                    // sth_vergi = (30 − 3) × 18 / 100 = 4.86. Entry and exit depots and the unit
                    // pointer are fixed at 1.
                    var sthRow = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["sth_tarih"] = DateTime.Now, ["sth_cins"] = 0, ["sth_evrakno_seri"] = erpSeri, ["sth_evrakno_sira"] = erpSira,
                        ["sth_satirno"] = sthSatirNo, ["sth_belge_no"] = formId.ToString(), ["sth_belge_tarih"] = DateTime.Now,
                        ["sth_stok_kod"] = DStr(item, "kodu"), ["sth_cari_kodu"] = cariKod,
                        ["sth_sip_uid"] = sipGuid,
                        ["sth_stok_srm_merkezi"] = "",
                        ["sth_giris_depo_no"] = 1, ["sth_cikis_depo_no"] = 1,
                        ["sth_har_doviz_cinsi"] = (int)dovizVal, ["sth_har_doviz_kuru"] = dovizKuruVal, ["sth_alt_doviz_kuru"] = altdKur,
                        ["sth_miktar"] = f1, ["sth_miktar2"] = f1, ["sth_birimfiyat"] = f2,
                        ["sth_birim_pntr"] = 1, ["sth_proje_kodu"] = "", ["sth_plasiyer_kodu"] = "",
                        ["sth_tutar"] = f2 * f1, ["sth_iskonto1"] = DNum(item, "iskonto1"),
                        ["sth_iskonto2"] = DNum(item, "iskonto2"), ["sth_iskonto3"] = DNum(item, "iskonto3"),
                        ["sth_iskonto4"] = DNum(item, "iskonto4"), ["sth_iskonto5"] = DNum(item, "iskonto5"), ["sth_iskonto6"] = DNum(item, "iskonto6"),
                        ["sth_vergi_pntr"] = kdvNo, ["sth_vergi"] = ((f2 * f1) - topIqj) * kdvOran / 100.0,
                        ["sth_odeme_op"] = 0, ["sth_aciklama"] = DStr(item, "aciklama"),
                        ["sth_fat_uid"] = fatUidGuidStr, ["sth_malkbl_sevk_tarihi"] = DateTime.Now,
                        ["sth_adres_no"] = 1, ["sth_exim_kodu"] = "", ["sth_Tevkifat_turu"] = 0, ["sth_otv_pntr"] = kdvNo,
                        ["sth_otv_vergi"] = ot * kdvOran / 100.0,
                        ["sth_otvtutari"] = ot, ["sth_oivtutari"] = DNum(item, "oivTutar")
                    };
                    sthSatirlar.Add(sthRow);
                    sthSatirNo++;
                }
                // All stock movements go in one insert, and a failure throws with "Fatura (STH)
                // yazılamadı".
                ThrowIfInsertFailed(
                    await mikro.GenericInsertAsync(conn, tx,
                        "STOK_HAREKETLERI", "STOK_HAREKETLERI",
                        sthSatirlar, new List<string> { "sth_Guid" }, programId).ConfigureAwait(false),
                    "Fatura (STH) yazılamadı");
            }
        }

    }
}
