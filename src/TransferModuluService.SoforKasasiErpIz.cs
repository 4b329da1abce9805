/*
 * Looks up a driver's cash-box codes for a transfer job and writes the driver-collection transfer
 * voucher as a two-leg ledger entry. It also records, lists, checks and deletes the ERP documents
 * traced back to a transfer. SoforKasaVirmaniAsync picks the two legs and passes them to
 * VirmanDekontuYazAsync. That method writes both legs and the trace row in one transaction.
 * BagliEvraklarAsync, BagliEvraklariMikrodanSilAsync and MikrodaDuranEvraklarAsync read traces
 * through GetErpIzleriAsync and test each one with IzMikrodaVarMiAsync, which opens its own
 * connection per trace. The dictionary helpers at the end turn missing, null or unconvertible
 * values into "", 0 or false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace alvatix
{
    public partial class TransferModuluService
    {
        // ============================================================
        // SOFOR_KASASI — şoför tahsilatı virmanı kasa kodu çözümleme.
        // ============================================================
        public async Task<object> SoforKasasiAsync(JsonElement payload)
        {
            // The job id is read from "servis_id" first and falls back to "id" only when the first
            // is absent or zero.
            int id = GetInt(payload, "servis_id", 0);
            if (id == 0) id = GetInt(payload, "id", 0);
            if (id <= 0)
            {
                // A missing id gives the same success shape with empty codes as the not-found
                // case, so callers never see an error for it.
                return new { status = "success", soforKasaKodu = "", soforKasaKodlari = new List<string>() };
            }

            // Any exception in the lookup is caught and turned into the empty success result
            // below, so a database failure looks the same as "no cash box found".
            try
            {
                await EnsureTransferModuluTablesExistAsync().ConfigureAwait(false);
                using (var conn = new SqlConnection(_connectionString))
                {
                    await conn.OpenAsync().ConfigureAwait(false);

                    // All assigned rows are buffered before any second query is run. The same
                    // connection then runs a new command while no reader is open on it.
                    var atananlar = new List<(int kul, string kod)>();
                    using (var cmd = new SqlCommand(
                        "SELECT kullanici_id, personel_kodu FROM CALDEVAN_transfer_kullanici WHERE is_id=@id", conn))
                    {
                        cmd.Parameters.AddWithValue("@id", id);
                        using (var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        {
                            while (await rd.ReadAsync().ConfigureAwait(false))
                                atananlar.Add((rd["kullanici_id"] == DBNull.Value ? 0 : Convert.ToInt32(rd["kullanici_id"]), rd["personel_kodu"]?.ToString() ?? ""));
                        }
                    }

                    // Assignments are tried in the order the query returns them, and that query
                    // has no ORDER BY. The first person with at least one cash-box code wins, and
                    // the rest are not looked at.
                    foreach (var (kul, kod) in atananlar)
                    {
                        string perKod = (kod ?? "").Trim();
                        // An empty personel_kodu on the assignment row is filled from the user
                        // record, but only when the row has a positive kullanici_id. A NULL
                        // kullanici_id was already mapped to 0 above.
                        if (string.IsNullOrEmpty(perKod) && kul > 0)
                        {
                            string pk = await GetPersonelKoduAsync(conn, kul).ConfigureAwait(false);
                            perKod = pk.Trim();
                        }
                        // A person whose code stays empty after the fallback is skipped rather
                        // than matched against blank codes.
                        if (string.IsNullOrEmpty(perKod)) continue;

                        var kodlar = new List<string>();
                        using (var cmd = new SqlCommand(
                            "SELECT kasa_kod, kasa_kod_tl, kasa_kod_usd, kasa_kod_eur FROM CALDEVAN_personel_kasa_baglantilari WHERE personel_kodu=@kod", conn))
                        {
                            cmd.Parameters.AddWithValue("@kod", perKod);
                            using (var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                            {
                                while (await rd.ReadAsync().ConfigureAwait(false))
                                {
                                    // Columns are scanned in TL, USD, EUR, then generic order
                                    // across every linked row. Only the first time a non-empty
                                    // code appears is kept, so kodlar[0] is the first TL code when
                                    // one exists. Example: rows ("K1","K1","","") and
                                    // ("","K2","","") give ["K1","K2"].
                                    foreach (var col in new[] { "kasa_kod_tl", "kasa_kod_usd", "kasa_kod_eur", "kasa_kod" })
                                    {
                                        string v = rd[col] != DBNull.Value ? rd[col]?.ToString() ?? "" : "";
                                        string k = v.Trim();
                                        if (!string.IsNullOrEmpty(k) && !kodlar.Contains(k))
                                            kodlar.Add(k);
                                    }
                                }
                            }
                        }

                        if (kodlar.Count > 0)
                        {
                            return new
                            {
                                status = "success",
                                soforKasaKodu = kodlar[0],
                                soforKasaKodlari = kodlar,
                                personelKodu = perKod
                            };
                        }
                    }

                    // Reached when no assigned person resolves to any code, including when the job
                    // has no assignments at all.
                    return new { status = "success", soforKasaKodu = "", soforKasaKodlari = new List<string>() };
                }
            }
            catch
            {
                return new { status = "success", soforKasaKodu = "", soforKasaKodlari = new List<string>() };
            }
        }

        // ============================================================
        // SOFOR_KASA_VIRMANI — şoför tahsilatı için tek iş sofor_tahsilat_tutari>0 ise 2 bacaklı dekont.
        // ============================================================
        private async Task<Dictionary<string, object>> SoforKasaVirmaniAsync(Dictionary<string, object> transfer, int kullaniciId, int programId)
        {
            // Amounts are read through DNum, so a missing or unparseable sofor_tahsilat_tutari
            // counts as 0 and the voucher is skipped, not failed.
            double sofTut = DNum(transfer, "sofor_tahsilat_tutari");
            if (sofTut <= 0)
            {
                return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { ["status"] = "skip", ["message"] = "Şoför tahsilatı yok." };
            }

            double tahDoviz = DNum(transfer, "tahsilat_doviz");
            // A zero or missing rate is replaced by 1, so the multiplications and divisions below
            // never use a zero rate.
            double tahKur = DNum(transfer, "tahsilat_kur") != 0 ? DNum(transfer, "tahsilat_kur") : 1;
            double hizDoviz = DNum(transfer, "hizmet_doviz");
            double hizKur = DNum(transfer, "hizmet_kur") != 0 ? DNum(transfer, "hizmet_kur") : 1;

            // The collected amount is converted to the local amount with the collection rate.
            // Example: 100 collected at tahsilat_kur 30 passes 3000 to R2.
            double meblTry = R2(sofTut * tahKur);
            string musteri = DStr(transfer, "musteri").Trim();
            if (string.IsNullOrEmpty(musteri))
            {
                // Missing customer or cash-box data is thrown as an exception, unlike the "skip"
                // status used for a zero amount. The caller must handle both outcomes.
                throw new Exception("Müşteri cari kodu olmadığı için tahsilat virmanı oluşturulamadı.");
            }
            double ofrMusteri = R2(sofTut);
            // The local amount is restated in the service currency. Example: 3000 with hizmet_kur
            // 30 passes 100 to R2. Because a zero rate was already replaced by 1, the else branch
            // is reached only for a negative rate.
            double ofrMeblagHizmetDovizi = hizKur > 0 ? R2(meblTry / hizKur) : R2(meblTry);
            // calisma_tipi equal to 1 together with a non-empty supplier code selects the
            // customer-to-supplier voucher. In every other case the driver cash box is debited,
            // even when calisma_tipi is 1 but the supplier code is blank.
            bool ayri1 = DNum(transfer, "calisma_tipi") == 1;
            string tedCari = DStr(transfer, "tedarikci_cari_kod").Trim();
            if (ayri1 && !string.IsNullOrEmpty(tedCari))
            {
                // In this variant both legs use the service currency and the same converted
                // amount, so the debit and credit balance in that currency.
                var borcMusteri = new Dictionary<string, object>
                {
                    ["cha_kod"] = musteri,
                    ["cha_cari_cins"] = 0,
                    ["d_cins"] = (int)hizDoviz,
                    ["d_kur"] = hizKur,
                    ["meblag"] = ofrMeblagHizmetDovizi
                };
                var alacakTedarikci = new Dictionary<string, object>
                {
                    ["cha_kod"] = tedCari,
                    ["cha_cari_cins"] = 0,
                    ["d_cins"] = (int)hizDoviz,
                    ["d_kur"] = hizKur,
                    ["meblag"] = ofrMeblagHizmetDovizi
                };
                var bilgii = await VirmanDekontuYazAsync(transfer, borcMusteri, alacakTedarikci, "müşteri borç / tedarikçi alacak", kullaniciId, programId).ConfigureAwait(false);
                return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    ["status"] = "success",
                    ["message"] = DStr(bilgii, "message"),
                    ["dekontlar"] = new List<object> { bilgii["dekont"] }
                };
            }
            else
            {
                // The cash-box code comes from the transfer dictionary, not from SoforKasasiAsync.
                // The caller must have stored the chosen code under "kasa_kod" beforehand.
                string kasKod = DStr(transfer, "kasa_kod").Trim();
                if (string.IsNullOrEmpty(kasKod))
                {
                    throw new Exception("Şoför kasası seçilmediği için tahsilat virmanı oluşturulamadı.");
                }
                // The cash-box leg keeps the original collected amount in the collection currency.
                // The customer leg carries the amount converted to the service currency, so the
                // two legs differ whenever those currencies differ.
                var borcKasa = new Dictionary<string, object>
                {
                    ["cha_kod"] = kasKod,
                    ["cha_cari_cins"] = 4, // KASA: cins=4
                    ["d_cins"] = (int)tahDoviz,
                    ["d_kur"] = tahKur,
                    ["meblag"] = ofrMusteri
                };
                var alacakMusteri = new Dictionary<string, object>
                {
                    ["cha_kod"] = musteri,
                    ["cha_cari_cins"] = 0, // CARI: cins=0
                    ["d_cins"] = (int)hizDoviz,
                    ["d_kur"] = hizKur,
                    ["meblag"] = ofrMeblagHizmetDovizi
                };
                // Errors from the voucher writer are not caught here and reach the caller
                // unchanged.
                var bilgiim = await VirmanDekontuYazAsync(transfer, borcKasa, alacakMusteri, "şoför kasası borç / müşteri alacak", kullaniciId, programId).ConfigureAwait(false);
                return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    ["status"] = "success",
                    ["message"] = DStr(bilgiim, "message"),
                    ["dekontlar"] = new List<object> { bilgiim["dekont"] }
                };
            }
        }

        // ============================================================
        // VIRMAN DEKONTU YAZ — 2 bacaklı (borç + alacak) virman dekontu.
        // ============================================================
        private async Task<Dictionary<string, object>> VirmanDekontuYazAsync(Dictionary<string, object> transfer, Dictionary<string, object> borcBacak, Dictionary<string, object> alacakBacak, string etiket, int kullaniciId, int programId)
        {
            using (var conn = new SqlConnection(_connectionString))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                // The service is built on the same connection string, but each insert call is
                // given the connection and transaction opened here.
                var mikro = new MikroV16Service(_connectionString);
                int transferId = DInt(transfer, "id");
                var firma = await GetTransferFirmaAyarlariAsync(conn).ConfigureAwait(false);
                // The series comes from the firm settings. If that yields null, it comes from the
                // parameter "sofor_virman_seri", with "TRF" as the default there. Both are read
                // before the transaction starts.
                string seri = NzTrim(firma, "soforVirmanSerisi", null) ?? await GetTransferParametreSerisiAsync(conn, "sofor_virman_seri", "TRF").ConfigureAwait(false);

                using (var tx = conn.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        // The next sequence number is taken among rows with cha_evrak_tip=33 in
                        // the chosen series. IzMikrodaVarMiAsync and IzMikrodanSilAsync later use
                        // the same type 33 for KASA_DEKONT traces. This is done inside the
                        // transaction so the number and the insert share it.
                        int sira = await GetTransferSiraAsync(conn, "CARI_HESAP_HAREKETLERI", "cha_evrakno_seri", "cha_evrakno_sira", seri, "cha_evrak_tip=33", tx).ConfigureAwait(false);
                        double altdKur = await GetTransferDovizKuruAsync(conn, tx).ConfigureAwait(false);
                        string aciklama = $"Transfer #{transferId} şoför tahsilat virmanı";
                        // The description is cut to its first 40 characters. A long transfer id
                        // therefore shortens the trailing words rather than failing the insert.
                        if (aciklama.Length > 40) aciklama = aciklama.Substring(0, 40);

                        // Both legs share the same series and sequence number, so together they
                        // form one voucher. They differ only in the two small integer arguments
                        // passed to Bac.
                        var kayitlar = new List<Dictionary<string, object>>
                        {
                            Bac(borcBacak, 0, 0, seri, transferId, sira, aciklama, altdKur),
                            Bac(alacakBacak, 1, 1, seri, transferId, sira, aciklama, altdKur)
                        };
                        // The insert result is checked by ThrowIfInsertFailed, so a reported
                        // insert failure turns into an exception. That exception reaches the
                        // rollback below.
                        ThrowIfInsertFailed(await mikro.GenericInsertAsync(conn, tx, "CARI_HESAP_HAREKETLERI", "CARI_HESAP_HAREKETLERI", kayitlar, new List<string> { "cha_Guid" }, programId).ConfigureAwait(false), "Virman dekontu yazılamadı");
                        // The trace row is written on the same transaction. The voucher and its
                        // KASA_DEKONT trace are therefore committed or rolled back together.
                        await InsertTransferIzAsync(conn, transferId, "KASA_DEKONT", seri, sira.ToString(), kullaniciId, tx).ConfigureAwait(false);
                        tx.Commit();
                        return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                        {
                            ["message"] = $"Tahsilat virman dekontu oluşturuldu ({seri}/{sira}, {etiket}).",
                            ["dekont"] = new Dictionary<string, object> { ["seri"] = seri, ["sira"] = sira }
                        };
                    }
                    catch
                    {
                        // A failing Rollback is ignored so that the original exception, not the
                        // rollback error, is rethrown.
                        try { tx.Rollback(); } catch { }
                        throw;
                    }
                }
            }
        }

        // ============================================================
        // BAĞLI EVRAKLAR — modal için iz varlık kontrolü.
        // ============================================================
        public async Task<object> BagliEvraklarAsync(JsonElement payload)
        {
            // The id is resolved the same way as in SoforKasasiAsync. Unlike there, database
            // errors in this method are not caught and reach the caller.
            int servisId = GetInt(payload, "servis_id", 0);
            if (servisId == 0) servisId = GetInt(payload, "id", 0);
            if (servisId <= 0)
            {
                return new { status = "success", evraklar = new List<object>() };
            }

            await EnsureTransferModuluTablesExistAsync().ConfigureAwait(false);

            using (var conn = new SqlConnection(_connectionString))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                var izler = await GetErpIzleriAsync(conn, servisId).ConfigureAwait(false);
                if (izler.Count == 0)
                {
                    return new { status = "success", evraklar = new List<object>() };
                }

                var etiketler = ErpAktarimEtiketleri;
                var sonuc = new List<object>();
                foreach (var iz in izler)
                {
                    // Each trace is checked with a new connection opened by IzMikrodaVarMiAsync,
                    // so n traces cost n extra connections in sequence.
                    bool varMi = await IzMikrodaVarMiAsync(iz).ConfigureAwait(false);
                    string tip = DStr(iz, "aktarim_tipi");
                    sonuc.Add(new
                    {
                        tip = tip,
                        tipAd = etiketler.TryGetValue(tip, out string etiket) ? etiket : tip,
                        seri = DStr(iz, "erp_seri"),
                        sira = DStr(iz, "erp_sira"),
                        tarih = iz.TryGetValue("aktarim_tarihi", out object tarihObj) ? tarihObj : null,
                        mikroda_var = varMi
                    });
                }
                return new { status = "success", evraklar = sonuc };
            }
        }

        // ============================================================
        // YORUM KAYDET — CALDEVAN_transfer_yorum'a INSERT, id geri dönüş.
        // ============================================================
        public async Task<object> YorumKaydetAsync(JsonElement payload)
        {
            JsonElement yorum;
            // A missing or non-object "yorum" and a non-positive cardId both return the same error
            // message.
            if (!payload.TryGetProperty("yorum", out yorum) || yorum.ValueKind != JsonValueKind.Object)
                return new { status = "error", message = "Geçersiz yorum verisi." };

            int cardId = GetInt(yorum, "cardId", 0);
            if (cardId <= 0) return new { status = "error", message = "Geçersiz yorum verisi." };

            string content = GetStr(yorum, "content", "");
            int kullaniciId = 0;
            JsonElement userEl;
            // The user id comes from yorum.user.id, then from payload.kullanici_id. If both are
            // non-positive, NULL is stored.
            if (yorum.TryGetProperty("user", out userEl) && userEl.ValueKind == JsonValueKind.Object)
                kullaniciId = GetInt(userEl, "id", 0);
            if (kullaniciId <= 0) kullaniciId = GetInt(payload, "kullanici_id", 0);

            await EnsureTransferModuluTablesExistAsync().ConfigureAwait(false);

            using (var conn = new SqlConnection(_connectionString))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                int newId;
                using (var cmd = new SqlCommand(
                    @"DECLARE @ins TABLE (id INT);
                INSERT INTO CALDEVAN_transfer_yorum (is_id, kullanici_id, tarih, yorumlar)
                OUTPUT INSERTED.id INTO @ins (id) VALUES (@is_id, @kid, @tarih, @yorumlar);
                SELECT id FROM @ins;", conn))
                {
                    cmd.Parameters.AddWithValue("@is_id", cardId);
                    cmd.Parameters.AddWithValue("@kid", kullaniciId > 0 ? (object)kullaniciId : DBNull.Value);
                    cmd.Parameters.AddWithValue("@tarih", DateTime.Now);
                    // Empty content is stored as NULL rather than as an empty string.
                    cmd.Parameters.AddWithValue("@yorumlar", string.IsNullOrEmpty(content) ? (object)DBNull.Value : content);
                    object scalar = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                    // If the batch returns no value, the reported id is 0 even though the status
                    // is success.
                    newId = scalar == null || scalar == DBNull.Value ? 0 : Convert.ToInt32(scalar);
                }
                return new { status = "success", message = "Yorum başarıyla eklendi.", id = newId };
            }
        }

        // ============================================================
        // ERP İZLERİ — CALDEVAN_transfer_erp_aktarimlari okuma / yazma.
        // ============================================================
        private async Task<List<Dictionary<string, object>>> GetErpIzleriAsync(SqlConnection conn, int transferId)
        {
            // Each trace is returned as a case-insensitive dictionary so that DStr lookups in the
            // callers do not depend on key casing.
            var list = new List<Dictionary<string, object>>();
            using (var cmd = new SqlCommand(
                "SELECT kaynak_id, aktarim_tipi, erp_seri, erp_sira, aktarim_tarihi FROM CALDEVAN_transfer_erp_aktarimlari WHERE kaynak_id=@id", conn))
            {
                cmd.Parameters.AddWithValue("@id", transferId);
                using (var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await rd.ReadAsync().ConfigureAwait(false))
                    {
                        list.Add(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                        {
                            ["aktarim_tipi"] = rd["aktarim_tipi"] as string ?? "",
                            ["erp_seri"] = rd["erp_seri"] as string ?? "",
                            ["erp_sira"] = rd["erp_sira"] as string ?? "",
                            ["aktarim_tarihi"] = rd["aktarim_tarihi"] == DBNull.Value ? null : rd["aktarim_tarihi"]
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// When the connection has an open transaction, the caller must pass it as tx. Otherwise
        /// executing the command on that connection fails.
        /// </summary>
        private async Task InsertTransferIzAsync(SqlConnection conn, int transferId, string aktarimTipi, string erpSeri, string erpSira, int kullaniciId, SqlTransaction tx = null)
        {
            using (var cmd = new SqlCommand(
                @"INSERT INTO CALDEVAN_transfer_erp_aktarimlari
                (kaynak_id, aktarim_tipi, erp_seri, erp_sira, aktarim_tarihi, aktaran_kullanici_id)
                VALUES (@kid, @tip, @seri, @sira, @tarih, @kul)", conn, tx))
            {
                cmd.Parameters.AddWithValue("@kid", transferId);
                cmd.Parameters.AddWithValue("@tip", aktarimTipi);
                cmd.Parameters.AddWithValue("@seri", erpSeri);
                // The sequence number is stored as text. The readers parse it back with
                // int.TryParse.
                cmd.Parameters.AddWithValue("@sira", erpSira);
                cmd.Parameters.AddWithValue("@tarih", DateTime.Now);
                cmd.Parameters.AddWithValue("@kul", kullaniciId > 0 ? (object)kullaniciId : DBNull.Value);
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        // ============================================================
        // İZ MİKRO KONTROLÜ — izin işaret ettiği evrak Mikro'da duruyor mu.
        // ============================================================
        private async Task<bool> IzMikrodaVarMiAsync(Dictionary<string, object> iz)
        {
            // A separate connection is opened here, so this check does not see uncommitted rows
            // from a transaction on another connection.
            using (var conn = new SqlConnection(_connectionString))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                string tip = DStr(iz, "aktarim_tipi");
                string seri = DStr(iz, "erp_seri");
                int sira;
                // A sequence that does not parse becomes 0 and is matched as such.
                int.TryParse(DStr(iz, "erp_sira"), out sira);

                // TEDARIK_SIPARIS is matched with sip_tip 1 and SIPARIS with sip_tip 0.
                if (tip == "SIPARIS" || tip == "TEDARIK_SIPARIS")
                {
                    using (var cmd = new SqlCommand(
                        "SELECT TOP 1 sip_Guid FROM SIPARISLER WHERE sip_evrakno_seri=@s AND sip_evrakno_sira=@i AND sip_tip=@t", conn))
                    {
                        cmd.Parameters.AddWithValue("@s", seri);
                        cmd.Parameters.AddWithValue("@i", sira);
                        cmd.Parameters.AddWithValue("@t", tip == "TEDARIK_SIPARIS" ? 1 : 0);
                        object sonuc = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                        return sonuc != null && sonuc != DBNull.Value;
                    }
                }
                // FATURA maps to evrak type 63 and KASA_DEKONT to 33. The latter is the type
                // VirmanDekontuYazAsync writes and numbers.
                if (tip == "FATURA" || tip == "KASA_DEKONT")
                {
                    using (var cmd = new SqlCommand(
                        "SELECT TOP 1 cha_Guid FROM CARI_HESAP_HAREKETLERI WHERE cha_evrakno_seri=@s AND cha_evrakno_sira=@i AND cha_evrak_tip=@t", conn))
                    {
                        cmd.Parameters.AddWithValue("@s", seri);
                        cmd.Parameters.AddWithValue("@i", sira);
                        cmd.Parameters.AddWithValue("@t", tip == "FATURA" ? 63 : 33);
                        object sonuc = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                        return sonuc != null && sonuc != DBNull.Value;
                    }
                }
                // Any other trace type is reported as not present, so callers neither list it nor
                // try to delete it.
                return false;
            }
        }

        // ============================================================
        // İZ MİKRODAN SİL — sipariş ya da cari fiş/dekont (bağlı stok hareketleriyle) silinir.
        // ============================================================
        private async Task IzMikrodanSilAsync(Dictionary<string, object> iz)
        {
            // The deletes run on their own connection without a transaction. Each statement stands
            // alone if a later one fails.
            using (var conn = new SqlConnection(_connectionString))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                string tip = DStr(iz, "aktarim_tipi");
                string seri = DStr(iz, "erp_seri");
                int sira;
                int.TryParse(DStr(iz, "erp_sira"), out sira);

                // The order deletion uses the same seri, sira and sip_tip mapping as the existence
                // check.
                if (tip == "SIPARIS" || tip == "TEDARIK_SIPARIS")
                {
                    using (var cmd = new SqlCommand(
                        "DELETE FROM SIPARISLER WHERE sip_evrakno_seri=@s AND sip_evrakno_sira=@i AND sip_tip=@t", conn))
                    {
                        cmd.Parameters.AddWithValue("@s", seri);
                        cmd.Parameters.AddWithValue("@i", sira);
                        cmd.Parameters.AddWithValue("@t", tip == "TEDARIK_SIPARIS" ? 1 : 0);
                        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                        return;
                    }
                }
                // The cari row GUIDs must be read before those rows are deleted, because the stock
                // movements are matched on them through sth_fat_uid.
                if (tip == "FATURA" || tip == "KASA_DEKONT")
                {
                    int evrakTip = tip == "FATURA" ? 63 : 33;
                    var guids = new List<string>();
                    using (var sel = new SqlCommand(
                        "SELECT cha_Guid FROM CARI_HESAP_HAREKETLERI WHERE cha_evrakno_seri=@s AND cha_evrakno_sira=@i AND cha_evrak_tip=@t", conn))
                    {
                        sel.Parameters.AddWithValue("@s", seri);
                        sel.Parameters.AddWithValue("@i", sira);
                        sel.Parameters.AddWithValue("@t", evrakTip);
                        using (var rd = await sel.ExecuteReaderAsync().ConfigureAwait(false))
                        {
                            while (await rd.ReadAsync().ConfigureAwait(false))
                            {
                                string g = rd["cha_Guid"]?.ToString();
                                if (!string.IsNullOrEmpty(g))
                                    guids.Add(g);
                            }
                        }
                    }

                    if (guids.Count > 0)
                    {
                        var prms = new List<SqlParameter>();
                        // BuildInClause produces one "fg"-prefixed parameter per GUID and adds
                        // them to prms, so the IN list stays parameterized.
                        string inClause = BuildInClause("fg", guids.Cast<object>(), prms);
                        using (var del = new SqlCommand("DELETE FROM STOK_HAREKETLERI WHERE sth_fat_uid IN (" + inClause + ")", conn))
                        {
                            del.Parameters.AddRange(prms.ToArray());
                            await del.ExecuteNonQueryAsync().ConfigureAwait(false);
                        }
                    }

                    // The cari rows are removed last, after their linked stock movements. An
                    // unknown trace type falls through and deletes nothing.
                    using (var cmd = new SqlCommand(
                        "DELETE FROM CARI_HESAP_HAREKETLERI WHERE cha_evrakno_seri=@s AND cha_evrakno_sira=@i AND cha_evrak_tip=@t", conn))
                    {
                        cmd.Parameters.AddWithValue("@s", seri);
                        cmd.Parameters.AddWithValue("@i", sira);
                        cmd.Parameters.AddWithValue("@t", evrakTip);
                        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Returns how many traces were actually deleted, together with readable labels of those
        /// that threw.
        /// </summary>
        private async Task<(int silinen, List<string> hata)> BagliEvraklariMikrodanSilAsync(List<Dictionary<string, object>> izler)
        {
            var etiketler = ErpAktarimEtiketleri;
            int silinen = 0;
            var hata = new List<string>();
            foreach (var iz in izler)
            {
                try
                {
                    // Documents already gone are skipped without being counted. Their trace rows
                    // are not touched here.
                    if (!await IzMikrodaVarMiAsync(iz).ConfigureAwait(false)) continue;
                    await IzMikrodanSilAsync(iz).ConfigureAwait(false);
                    silinen++;
                }
                catch
                {
                    string tip = DStr(iz, "aktarim_tipi");
                    hata.Add($"{(etiketler.TryGetValue(tip, out string etiket) ? etiket : tip)} {DStr(iz, "erp_seri")}/{DStr(iz, "erp_sira")}");
                }
            }
            return (silinen, hata);
        }

        /// <summary>
        /// Lists the labels of traces whose documents still exist, in the same "label seri/sira"
        /// form as the delete report. Errors from the checks are not caught here.
        /// </summary>
        private async Task<List<string>> MikrodaDuranEvraklarAsync(List<Dictionary<string, object>> izler)
        {
            var etiketler = ErpAktarimEtiketleri;
            var duranlar = new List<string>();
            foreach (var iz in izler)
            {
                if (await IzMikrodaVarMiAsync(iz).ConfigureAwait(false))
                {
                    string tip = DStr(iz, "aktarim_tipi");
                    duranlar.Add($"{(etiketler.TryGetValue(tip, out string etiket) ? etiket : tip)} {DStr(iz, "erp_seri")}/{DStr(iz, "erp_sira")}");
                }
            }
            return duranlar;
        }

        // ============================================================
        // Sözlük yardımcıları.
        // ============================================================
        private static string DStr(Dictionary<string, object> d, string key)
        {
            // A missing key or a null value gives "", so callers can call Trim without a null
            // check.
            if (!d.TryGetValue(key, out object v) || v == null) return "";
            return v.ToString() ?? "";
        }

        private static double DNum(Dictionary<string, object> d, string key)
        {
            if (!d.TryGetValue(key, out object v) || v == null) return 0;
            try
            {
                // The invariant culture makes numeric strings parse the same way whatever the
                // server's locale. Any conversion failure gives 0.
                return Convert.ToDouble(v, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0;
            }
        }

        private static int DInt(Dictionary<string, object> d, string key)
        {
            if (!d.TryGetValue(key, out object v) || v == null) return 0;
            try
            {
                // Convert.ToInt32 rounds a double to the nearest even integer at .5, so 2.5 gives
                // 2 and 3.5 gives 4. Text such as "3.5" fails to convert and gives 0.
                return Convert.ToInt32(v);
            }
            catch
            {
                return 0;
            }
        }

        internal static bool IsJsTruthyDict(Dictionary<string, object> d, string key)
        {
            if (!d.TryGetValue(key, out object v) || v == null) return false;
            if (v is bool b) return b;
            // Empty text, "0" and "false" in any casing are false. Every other string, including
            // "no" and " ", is true.
            if (v is string s)
                return !string.IsNullOrEmpty(s) && s != "0" && s.ToLowerInvariant() != "false";
            try
            {
                // Other values are true when non-zero as a number. A value that cannot be
                // converted counts as true.
                return Convert.ToDouble(v) != 0;
            }
            catch
            {
                return true;
            }
        }

        private static Dictionary<string, object> JsonElementToDict(JsonElement el)
        {
            var dict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // A non-object element gives an empty dictionary rather than an error.
            if (el.ValueKind != JsonValueKind.Object) return dict;
            foreach (var prop in el.EnumerateObject())
                dict[prop.Name] = JsonElementToObj(prop.Value);
            return dict;
        }
    }
}
