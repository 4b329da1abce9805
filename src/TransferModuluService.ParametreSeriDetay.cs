/*
 * Backs the transfer module's parameter maintenance, its document-series settings, kanban status
 * moves, and the detail view of one transfer record. Each public method reads its inputs from a
 * JSON payload and opens its own SqlConnection. It returns an anonymous object with "success" or
 * "error" in message and the readable text in success; the detail and series reads instead return
 * the data object directly. The parameter, kanban and detail methods call
 * EnsureTransferModuluTablesExistAsync before connecting; the series methods do not. The series
 * read and save share TransferSeriAnahtarlari and TransferTarihFiltresiSecenekleri, so both sides
 * handle the same keys and accept the same filter values.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.SqlClient;

namespace alvatix;

/// <summary>
/// Transfer modülü: Parametreler, Seriler, Kanban ve Detay SQL.
/// </summary>
public partial class TransferModuluService
{
    // ── Parametreler ─────────────────────────────────────────────────

    /// <summary>id > 0 ise güncelle, değilse ekle.</summary>
    public async Task<object> ParametreKaydetAsync(JsonElement payload)
    {
        // Accepts either a wrapper {"parametre": {...}} or the fields flat on the payload; a
        // "parametre" value that is not an object falls back to the payload itself.
        JsonElement p = payload.TryGetProperty("parametre", out JsonElement prm) && prm.ValueKind == JsonValueKind.Object
            ? prm
            : payload;

        string tip = GetStr(p, "tip", "");
        string adi = GetStr(p, "adi", "");
        // Both tip and adi must be non-empty, and the method returns before any table check or
        // connection is made.
        if (string.IsNullOrEmpty(tip) || string.IsNullOrEmpty(adi))
        {
            return new { message = "error", success = "tip ve adi zorunlu." };
        }

        // deger stays null when the property is missing or JSON null, so the column is written as
        // NULL; any other value goes through GetInt with 0 as default.
        int? deger = null;
        if (p.TryGetProperty("deger", out JsonElement dg) && dg.ValueKind != JsonValueKind.Null && dg.ValueKind != JsonValueKind.Undefined)
        {
            deger = GetInt(p, "deger", 0);
        }

        int sira = GetInt(p, "sira", 0);
        // aktif defaults to 1 when missing or null, so a parameter saved without it is active.
        int aktif = p.TryGetProperty("aktif", out JsonElement ak) && ak.ValueKind != JsonValueKind.Null && ak.ValueKind != JsonValueKind.Undefined
            ? GetInt(p, "aktif", 1)
            : 1;

        // The table check runs before the connection used for the write is opened.
        await EnsureTransferModuluTablesExistAsync().ConfigureAwait(false);

        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);

        int id = GetInt(p, "id", 0);
        // id > 0 selects the UPDATE path; a missing, zero or negative id inserts a new row.
        if (id > 0)
        {
            await using var cmd = new SqlCommand(@"UPDATE CALDEVAN_transfer_parametreler SET tip=@tip, adi=@adi, deger=@deger, sira=@sira, aktif=@aktif WHERE id=@id", conn);
            cmd.Parameters.AddWithValue("@tip", tip);
            cmd.Parameters.AddWithValue("@adi", adi);
            // The cast to object? lets a null deger coalesce to DBNull.Value, because SqlClient
            // treats a parameter whose value is null as not supplied.
            cmd.Parameters.AddWithValue("@deger", (object?)deger ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@sira", sira);
            cmd.Parameters.AddWithValue("@aktif", aktif);
            cmd.Parameters.AddWithValue("@id", id);
            await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            return new { message = "success", success = "Parametre güncellendi.", parametre_id = id };
        }
        else
        {
            // OUTPUT INSERTED.id writes into a table variable that is then selected, so
            // ExecuteScalarAsync receives the new identity as the single result value.
            await using var cmd = new SqlCommand(@"DECLARE @ins TABLE (id INT);
                    INSERT INTO CALDEVAN_transfer_parametreler (tip, adi, deger, sira, aktif, create_date)
                    OUTPUT INSERTED.id INTO @ins (id) VALUES (@tip, @adi, @deger, @sira, @aktif, @cdate);
                    SELECT id FROM @ins;", conn);
            cmd.Parameters.AddWithValue("@tip", tip);
            cmd.Parameters.AddWithValue("@adi", adi);
            cmd.Parameters.AddWithValue("@deger", (object?)deger ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@sira", sira);
            cmd.Parameters.AddWithValue("@aktif", aktif);
            // create_date takes the application's local clock from DateTime.Now, not the database
            // server time.
            cmd.Parameters.AddWithValue("@cdate", DateTime.Now);
            object? result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
            // A null or DBNull scalar is reported as parametre_id 0 instead of throwing in
            // Convert.ToInt32.
            int newId = (result == null || result == DBNull.Value) ? 0 : Convert.ToInt32(result);
            return new { message = "success", success = "Parametre eklendi.", parametre_id = newId };
        }
    }

    /// <summary>Parametreyi sil. Kullanımda ise (fatura_durumu) hata döner.</summary>
    public async Task<object> ParametreSilAsync(JsonElement payload)
    {
        // parametre_id is tried first and id is the fallback; if both are ≤ 0 the request is
        // rejected without touching the database.
        int id = GetInt(payload, "parametre_id", 0);
        if (id <= 0)
        {
            id = GetInt(payload, "id", 0);
        }

        if (id <= 0)
        {
            return new { message = "error", success = "id zorunlu." };
        }

        await EnsureTransferModuluTablesExistAsync().ConfigureAwait(false);

        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);

        // Reading tip first both confirms that the row exists and decides whether the usage check
        // below applies.
        await using var cmdSel = new SqlCommand(@"SELECT tip FROM CALDEVAN_transfer_parametreler WHERE id=@id", conn);
        cmdSel.Parameters.AddWithValue("@id", id);
        object? sel = await cmdSel.ExecuteScalarAsync().ConfigureAwait(false);
        if (sel == null || sel == DBNull.Value)
        {
            return new { message = "error", success = "Bulunamadı." };
        }

        string tip = sel.ToString()!;
        // Only fatura_durumu parameters are checked for use, by counting transfer rows whose
        // fatura_durumu holds this id; e.g. 3 such rows return "Bu kayıt 3 transferde
        // kullanılıyor, silinemez." and nothing is deleted. Parameters of other tips are deleted
        // without a check.
        if (tip == "fatura_durumu")
        {
            await using var cmdCount = new SqlCommand(@"SELECT COUNT(*) FROM CALDEVAN_transfer_kayitlari WHERE fatura_durumu = @id", conn);
            cmdCount.Parameters.AddWithValue("@id", id);
            object? cdV = await cmdCount.ExecuteScalarAsync().ConfigureAwait(false);
            int cr = (cdV == null || cdV == DBNull.Value) ? 0 : Convert.ToInt32(cdV);
            if (cr > 0)
            {
                return new
                {
                    message = "error",
                    success = $"Bu kayıt {cr} transferde kullanılıyor, silinemez.",
                };
            }
        }

        await using var cmdDel = new SqlCommand(@"DELETE FROM CALDEVAN_transfer_parametreler WHERE id=@id", conn);
        cmdDel.Parameters.AddWithValue("@id", id);
        // Zero affected rows, for instance when the row disappears between the select and the
        // delete, is reported as not found.
        int rows = await cmdDel.ExecuteNonQueryAsync().ConfigureAwait(false);
        return rows > 0 ? new { message = "success", success = "Silindi." } : new { message = "error", success = "Bulunamadı." };
    }

    // ── Seriler ──────────────────────────────────────────────────────

    public async Task<object> TransferSerileriGetirAsync()
    {
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);
        var ayar = await GetTransferFirmaAyarlariAsync(conn).ConfigureAwait(false);
        var seriler = new Dictionary<string, object?>();
        // Every key in TransferSeriAnahtarlari is filled, with "" as fallback, so the response
        // carries all listed keys even when the stored config lacks some.
        foreach (string anahtar in TransferSeriAnahtarlari)
        {
            seriler[anahtar] = NzTrim(ayar, anahtar, "") ?? "";
        }

        // faturasizSiparisKapat is always returned as a bool: false when the key is absent,
        // otherwise the result of IsJsTruthyStr.
        seriler["faturasizSiparisKapat"] = ayar.TryGetValue("faturasizSiparisKapat", out object? fs) && IsJsTruthyStr(fs);
        string tf = ayar.TryGetValue("varsayilanTarihFiltresi", out object? tf0) ? (tf0?.ToString() ?? "") : "";
        // A stored filter value that is not among TransferTarihFiltresiSecenekleri is returned as
        // "".
        seriler["varsayilanTarihFiltresi"] = TransferTarihFiltresiSecenekleri.Contains(tf) ? tf : "";
        return seriler;
    }

    /// <summary>
    /// Read-modify-write on config_json of the newest CALDEVAN_firma_yetkileri row: only the
    /// Transfer section's keys present in the payload change, and the rest of the stored JSON is
    /// written back as it was parsed.
    /// </summary>
    public async Task<object> TransferSerileriKaydetAsync(JsonElement payload)
    {
        JsonElement seriler = payload.TryGetProperty("seriler", out JsonElement sr) && sr.ValueKind == JsonValueKind.Object
            ? sr
            : payload;

        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);

        // The row with the highest id is the one edited; if the table has no rows, an error is
        // returned and nothing is written.
        await using var cmdRow = new SqlCommand(@"SELECT TOP 1 id, config_json FROM CALDEVAN_firma_yetkileri ORDER BY id DESC", conn);
        int yetkiId;
        string? cfgJson;
        // The reader is disposed at the end of this block, before the UPDATE runs on the same
        // connection.
        await using (SqlDataReader rd = await cmdRow.ExecuteReaderAsync().ConfigureAwait(false))
        {
            if (!await rd.ReadAsync().ConfigureAwait(false))
            {
                return new { message = "error", success = "Firma yetkileri kaydı bulunamadı." };
            }

            yetkiId = Convert.ToInt32(rd["id"]);
            cfgJson = rd["config_json"] == DBNull.Value ? null : rd["config_json"].ToString();
        }

        JsonObject tam;
        try
        {
            // Empty, unparsable or non-object config restarts from an empty object, so the saved
            // JSON then holds only the Transfer section.
            tam = JsonNode.Parse(string.IsNullOrWhiteSpace(cfgJson) ? "{}" : cfgJson!) as JsonObject ?? new JsonObject();
        }
        catch
        {
            tam = new JsonObject();
        }

        // Creates the Transfer object when it is absent; a non-object value under that key is
        // replaced.
        if (tam["Transfer"] is not JsonObject transfer)
        {
            transfer = new JsonObject();
            tam["Transfer"] = transfer;
        }

        // Keys missing from the payload keep their stored value; present ones are converted to a
        // string and trimmed, e.g. " TRF " is stored as "TRF".
        foreach (string key in TransferSeriAnahtarlari)
        {
            if (seriler.TryGetProperty(key, out JsonElement v))
            {
                transfer[key] = JsonValToStrTs(v).Trim();
            }
        }

        if (seriler.TryGetProperty("faturasizSiparisKapat", out JsonElement fk))
        {
            // Stored as a JSON boolean, which the read side turns back into a bool through
            // IsJsTruthyStr.
            transfer["faturasizSiparisKapat"] = IsJsTruthyTs(fk);
        }

        if (seriler.TryGetProperty("varsayilanTarihFiltresi", out JsonElement vt))
        {
            string w = JsonValToStrTs(vt);
            // An unknown filter value is stored as "", which clears any previously saved default.
            transfer["varsayilanTarihFiltresi"] = TransferTarihFiltresiSecenekleri.Contains(w) ? w : "";
        }

        string jsonOut = tam.ToJsonString();
        // updated_at is stamped with the database server's GETDATE(), unlike create_date in the
        // parameter insert.
        await using var cmdUpd = new SqlCommand(@"UPDATE CALDEVAN_firma_yetkileri SET config_json=@json, updated_at=GETDATE() WHERE id=@id", conn);
        cmdUpd.Parameters.AddWithValue("@json", jsonOut);
        cmdUpd.Parameters.AddWithValue("@id", yetkiId);
        await cmdUpd.ExecuteNonQueryAsync().ConfigureAwait(false);
        return new { message = "success", success = "Transfer belge serileri kaydedildi." };
    }

    // ── Kanban drag & drop ───────────────────────────────────────────

    public async Task<object> DragDropAsync(JsonElement payload)
    {
        // The payload must hold an object "veri" with id > 0; both rejections return the same text
        // as a failed update.
        if (!payload.TryGetProperty("veri", out JsonElement veri) || veri.ValueKind != JsonValueKind.Object)
        {
            return new { message = "error", success = "Servis durumu güncellenemedi." };
        }

        int id = GetInt(veri, "id", 0);
        // columnId is written to durum as given; a missing columnId becomes 0.
        int columnId = GetInt(veri, "columnId", 0);
        if (id <= 0)
        {
            return new { message = "error", success = "Servis durumu güncellenemedi." };
        }

        await EnsureTransferModuluTablesExistAsync().ConfigureAwait(false);
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);
        // Each move also stamps islem_tarih with the database time.
        await using var upd = new SqlCommand(@"UPDATE CALDEVAN_transfer_kayitlari SET islem_tarih=GETDATE(), durum=@durum WHERE id=@id", conn);
        upd.Parameters.AddWithValue("@durum", columnId);
        upd.Parameters.AddWithValue("@id", id);
        // Zero affected rows, meaning no record with that id, is reported as an error.
        int rows = await upd.ExecuteNonQueryAsync().ConfigureAwait(false);
        return rows > 0
            ? new { message = "success", success = "Servis durumu güncellendi." }
            : new { message = "error", success = "Servis durumu güncellenemedi." };
    }

    // ── Detay ────────────────────────────────────────────────────────

    /// <summary>CALDEVAN_transfer_kayitlari kaydı + kullanıcılar/yorumlar/log.</summary>
    public async Task<object> GetServisByIdAsync(JsonElement payload)
    {
        // servis_id is tried first and id is the fallback when it yields 0.
        int id = GetInt(payload, "servis_id", 0);
        if (id == 0)
        {
            id = GetInt(payload, "id", 0);
        }

        await EnsureTransferModuluTablesExistAsync().ConfigureAwait(false);
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);
        // id 0 returns an empty template for a new record, with the same collection fields as a
        // loaded record so the client can handle both shapes alike; no rows are read.
        if (id == 0)
        {
            // Yeni kayıt akışı
            return new
            {
                id = 0,
                ucretlendirmeVerileri = new { action = "Kaydet", gridData = new List<object>(), vinScanModal = new { } },
                sorumlular = new List<object>(),
                demandsData = new List<object>(),
                comments = new List<object>(),
                logs = new List<object>(),
                musteri = "",
            };
        }

        // Copies every column into a dictionary keyed by column name, with DBNull turned into
        // null. The reader then closes, so the following commands can run on the same connection,
        // and the response builder can look up values by name.
        var row = new Dictionary<string, object?>();
        await using (var cmd = new SqlCommand(@"SELECT * FROM CALDEVAN_transfer_kayitlari WHERE id=@id", conn))
        {
            cmd.Parameters.AddWithValue("@id", id);
            await using SqlDataReader rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            if (!await rd.ReadAsync().ConfigureAwait(false))
            {
                return new { message = "error", success = "Servis bulunamadı." };
            }

            for (int i = 0; i < rd.FieldCount; i++)
            {
                row[rd.GetName(i)] = rd.GetValue(i) == DBNull.Value ? (object?)null : rd.GetValue(i);
            }
        }

        // Each assignee is listed by its trimmed personel_kodu when that is non-blank, otherwise
        // by kullanici_id as text; e.g. rows ("P01", 5) and (blank, 7) give ["P01", "7"].
        var assigneeIds = new List<string>();
        await using (var cmd = new SqlCommand(@"SELECT kullanici_id, personel_kodu FROM CALDEVAN_transfer_kullanici WHERE is_id=@id", conn))
        {
            cmd.Parameters.AddWithValue("@id", id);
            await using SqlDataReader rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await rd.ReadAsync().ConfigureAwait(false))
            {
                string pk = rd["personel_kodu"] != DBNull.Value ? rd["personel_kodu"]?.ToString() ?? "" : "";
                assigneeIds.Add(
                    !string.IsNullOrWhiteSpace(pk) ? pk.Trim() : Convert.ToInt32(rd["kullanici_id"]).ToString());
            }
        }

        var comments = new List<object>();
        // Comments come newest first; a NULL kullanici_id is passed as 0 to the name and avatar
        // lookup, which runs once per comment row.
        await using (var cmd = new SqlCommand(
            @"SELECT id, kullanici_id, yorumlar, tarih FROM CALDEVAN_transfer_yorum WHERE is_id=@id ORDER BY tarih DESC",
            conn))
        {
            cmd.Parameters.AddWithValue("@id", id);
            await using SqlDataReader rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await rd.ReadAsync().ConfigureAwait(false))
            {
                int yid = Convert.ToInt32(rd["id"]);
                int kid = rd["kullanici_id"] == DBNull.Value ? 0 : Convert.ToInt32(rd["kullanici_id"]);
                string content = rd["yorumlar"] != DBNull.Value ? rd["yorumlar"]?.ToString() ?? "" : "";
                object? createdAt = rd["tarih"] == DBNull.Value ? null : rd["tarih"];
                var (userName, userAvatar) = await GetKullaniciAdiAvatarAsync(conn, kid).ConfigureAwait(false);
                comments.Add(
                    new
                    {
                        id = yid,
                        user = new { id = yid, name = userName, avatar = userAvatar, isOnline = false },
                        content,
                        taskId = id,
                        createdAt,
                    });
            }
        }

        var logs = new List<object>();
        // Only log rows for this record whose page is 'transfer-modulu' are read, newest first,
        // and they are shaped like comments.
        await using (var cmd = new SqlCommand(
            @"SELECT id, user_id, log, create_date FROM CALDEVAN_transfer_log WHERE special_id=@id AND page='transfer-modulu' ORDER BY create_date DESC",
            conn))
        {
            cmd.Parameters.AddWithValue("@id", id);
            await using SqlDataReader rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await rd.ReadAsync().ConfigureAwait(false))
            {
                int lid = Convert.ToInt32(rd["id"]);
                int kid = rd["user_id"] == DBNull.Value ? 0 : Convert.ToInt32(rd["user_id"]);
                string content2 = rd["log"] != DBNull.Value ? rd["log"]?.ToString() ?? "" : "";
                object? createdAt = rd["create_date"] == DBNull.Value ? null : rd["create_date"];
                var (userName, userAvatar) = await GetKullaniciAdiAvatarAsync(conn, kid).ConfigureAwait(false);
                logs.Add(
                    new
                    {
                        id = lid,
                        user = new { id = lid, name = userName, avatar = userAvatar, isOnline = false },
                        content = content2,
                        taskId = id,
                        createdAt,
                    });
            }
        }

        // baslamaTarihi carries a state word, not a date: "True" when durum is not 1 and
        // baslama_tarihi is NULL, "False" when durum is not 1 and a start date is set, and "Diger"
        // when durum is 1. For example, durum 2 with no start date gives "True".
        int durum1 = Vi("durum", 1, row);
        bool termin1 = V("baslama_tarihi", row) == null;
        string baslaBitir;
        if (durum1 != 1 && termin1)
        {
            baslaBitir = "True";
        }
        else if (durum1 != 1 && !termin1)
        {
            baslaBitir = "False";
        }
        else
        {
            baslaBitir = "Diger";
            try
            {
                await using var ccmd = new SqlCommand(
                    @"SELECT COUNT(*) FROM CALDEVAN_transfer_erp_aktarimlari WHERE kaynak_id=@id",
                    conn);
                ccmd.Parameters.AddWithValue("@id", id);
                await ccmd.ExecuteScalarAsync().ConfigureAwait(false);
            }
            catch
            {
            }
        }

        // Default pricing payload, used when the stored JSON is empty or invalid, or has neither
        // gridData nor action with a non-null value.
        object ucJson = new
        {
            action = "Kaydet",
            gridData = new List<object>(),
            vinScanModal = new { },
        };
        string? ucStr = Vs("ucretlendirme_verileri", row);
        if (!string.IsNullOrWhiteSpace(ucStr))
        {
            try
            {
                using JsonDocument jd = JsonDocument.Parse(ucStr!);
                JsonElement root = jd.RootElement;
                if ((root.TryGetProperty("gridData", out JsonElement gd) && gd.ValueKind != JsonValueKind.Null && gd.ValueKind != JsonValueKind.Undefined)
                    || (root.TryGetProperty("action", out JsonElement ac) && ac.ValueKind != JsonValueKind.Null && ac.ValueKind != JsonValueKind.Undefined))
                {
                    // Clone is needed because jd is disposed when its using scope ends; the cloned
                    // element stays valid in the response.
                    ucJson = root.Clone();
                }
            }
            catch
            {
                // JSON artığı → varsayılan
            }
        }

        // Removes only this exact inline margin style from the three HTML fields; any other markup
        // is left as stored.
        string yapilacakhtml = Vs("yapilacak_is", row).Replace("style=\"margin-left:-15px;\"", "");
        string gncDurum = Vs("guncel_durum", row).Replace("style=\"margin-left:-15px;\"", "");
        string sonuHtml = Vs("sonuc", row).Replace("style=\"margin-left:-15px;\"", "");

        // Maps snake_case columns to the client's camelCase fields; several text fields fall back
        // to "", and numeric fields use defaults such as 0.0 and a rate of 1.0, while firmaTuru
        // and demandsData are always empty.
        return new
        {
            id,
            kullaniciPanelId = id.ToString(),
            kayitTarih = V("kayit_tarih", row),
            islemTarih = V("islem_tarih", row),
            tarih = V("tarih", row),
            sonTarih = V("son_tarih", row),
            talepTarihi = V("talep_tarihi", row),
            baslamaTarihi = baslaBitir,
            terminTarihi = V("termin_tarihi", row),
            musteri = V("musteri", row) ?? "",
            alinacakYer = V("alinacak_yer", row) ?? "",
            yapilacakIs = yapilacakhtml,
            sorumlusu = V("sorumlusu", row),
            guncelDurum = gncDurum,
            sonuc = sonuHtml,
            durum = V("durum", row),
            sorumlular = assigneeIds,
            isTipi = V("is_tipi", row),
            islemTuru = V("is_turu", row),
            firmaTuru = "",
            bedel = Vn("ucret", 0.0, row),
            kdvBedeli = Vn("kdv_ucreti", 0.0, row),
            kdvDahilTutar = Vn("toplam_ucret", 0.0, row),
            toplamTutar = Vn("toplam_ucret_try", 0.0, row),
            carimaliyet = Vn("maliyet", 0.0, row),
            karTutar = Vn("kar", 0.0, row),
            toplamCarimaliyet = Vn("satinalma_maliyet", 0.0, row),
            birimBedel = Vn("birim_ucret", 0.0, row),
            birimMaliyet = Vn("birim_satinalma", 0.0, row),
            cagri = V("cagri", row),
            arayan = V("arayan", row) ?? "",
            irtibat = V("irtibat", row) ?? "",
            ucretlendirmeVerileri = ucJson,
            arac = V("arac", row),
            firmaKodu = V("sormMerk", row),
            km = V("km", row),
            evrakSeri = V("evrak_seri", row) ?? "",
            evrakSira = V("evrak_sira", row) ?? "",
            demandsData = new List<object>(),
            comments,
            logs,
            verilenHizmetKod = V("verilen_hizmet_kod", row) ?? "",
            verilenHizmetTip = V("verilen_hizmet_tip", row) ?? "",
            faturaDurumu = Vi("fatura_durumu", 1, row),
            aracPlaka = V("arac_plaka", row) ?? "",
            kmBaslangic = Vi("km_baslangic", 0, row),
            kmBitis = Vi("km_bitis", 0, row),
            hizmetGunSayisi = Vi("hizmet_gun_sayisi", 0, row),
            hizmetDoviz = Vi("hizmet_doviz", 0, row),
            hizmetKur = Vn("hizmet_kur", 1.0, row),
            tahsilatDoviz = Vi("tahsilat_doviz", 0, row),
            tahsilatKur = Vn("tahsilat_kur", 1.0, row),
            calismaTipi = Vi("calisma_tipi", 0, row),
            tedarikciCariKod = V("tedarikci_cari_kod", row) ?? "",
            soforTahsilatTutari = Vn("sofor_tahsilat_tutari", 0.0, row),
            kasaKod = V("kasa_kod", row) ?? "",
        };
    }
}
