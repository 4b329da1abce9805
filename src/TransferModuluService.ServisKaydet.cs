/*
 * Inserts, updates, deletes and reschedules transfer records in SQL Server from JSON payloads, and
 * reports the outcome as anonymous status/message objects instead of throwing. SubmitServisAsync
 * gets its column list and matching parameters from BuildKayitDataParams, then writes the record
 * and rewrites its assignee rows inside one transaction. ServisSilAsync reads the record's ERP
 * transfer traces first and can delete linked documents outside its transaction, then removes the
 * record and its dependent rows together. Each public method calls
 * EnsureTransferModuluTablesExistAsync and then opens its own connection. GetStr, GetInt and
 * JsonValToStrTs read loosely typed JSON fields and fall back to defaults.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace alvatix;

/// <summary>
/// Transfer modülü (/transfer-modulu) backend servisleri: kayıt ekleme/güncelleme/silme ve tarih değiştirme.
/// </summary>
public partial class TransferModuluService
{
    /// <summary>Yeni transfer kaydı oluşturur (kayitTuru=="Kaydet") veya var olanı günceller (kayitTuru=="Güncelle").</summary>
    public async Task<object> SubmitServisAsync(JsonElement payload)
    {
        // The payload must carry a "servis" object; without one the method returns an error before
        // touching the database.
        if (!payload.TryGetProperty("servis", out var servis) || servis.ValueKind != JsonValueKind.Object)
            return new { status = "error", message = "Servis verisi gönderilmedi." };

        // Compared exactly against "Kaydet" and "Güncelle"; any other value, empty included, ends
        // in "Geçersiz işlem.", but only after the tables are ensured and the connection is
        // opened.
        var kayitTuru = GetStr(payload, "kayitTuru");
        // Defaults to 0. It is stamped into created_by or updated_by and is the fallback for
        // sorumlusu.
        var kullaniciId = GetInt(payload, "kullanici_id", 0);

        await EnsureTransferModuluTablesExistAsync().ConfigureAwait(false);

        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);

        // Computed once before branching, so the insert and update paths write the same assignee
        // set.
        var assignees = NormalizeAssigneesTs(servis);

        if (kayitTuru == "Kaydet")
        {
            using var trx = conn.BeginTransaction();
            try
            {
                // BuildKayitDataParams keeps cols and pars in the same order and names each
                // parameter "@" plus its column, so the column list and the VALUES list line up
                // position by position.
                var (cols, pars) = BuildKayitDataParams(servis, kullaniciId, isInsert: true);
                var colList = string.Join(", ", cols);
                var valList = string.Join(", ", cols.Select(c => "@" + c));
                // The new id goes through OUTPUT ... INTO a table variable and is then selected.
                // SQL Server rejects a bare OUTPUT clause on a table with enabled triggers, and
                // this form still lets ExecuteScalar return the id.
                var sql = $"DECLARE @ins TABLE (id INT); INSERT INTO CALDEVAN_transfer_kayitlari ({colList}) OUTPUT INSERTED.id INTO @ins (id) VALUES ({valList}); SELECT id FROM @ins;";
                using var trigInsCmd = new SqlCommand(sql, conn, trx);
                trigInsCmd.Parameters.AddRange(pars.ToArray());
                var newIdResult = await trigInsCmd.ExecuteScalarAsync().ConfigureAwait(false);
                // A null or DBNull result becomes 0, so the check below treats "no id returned"
                // the same as an invalid id.
                var newId = newIdResult == null || newIdResult == DBNull.Value ? 0 : Convert.ToInt32(newIdResult);
                if (newId <= 0)
                {
                    trx.Rollback();
                    return new { status = "error", message = "Servis Kaydı Oluşturulurken Bir Hata Oluştu" };
                }
                // Assignee rows store only the personnel code; kullanici_id is always written as
                // 0.
                if (assignees.Count > 0)
                {
                    foreach (var pk in assignees)
                    {
                        using var cmdAssign = new SqlCommand("INSERT INTO CALDEVAN_transfer_kullanici (is_id, kullanici_id, personel_kodu) VALUES (@is_id, 0, @pk)", conn, trx);
                        cmdAssign.Parameters.AddWithValue("@is_id", newId);
                        cmdAssign.Parameters.AddWithValue("@pk", pk);
                        await cmdAssign.ExecuteNonQueryAsync().ConfigureAwait(false);
                    }
                }
                // Commit happens only after the record and every assignee row are written. A
                // failure inside the loop goes to the catch and undoes the whole insert.
                trx.Commit();
                // The same new id is returned under both "id" and "is_Id".
                return new { status = "success", message = "Servis Kaydı Başarıyla Oluşturuldu", id = newId, is_Id = newId };
            }
            catch (Exception ex)
            {
                trx.Rollback();
                return new { status = "error", message = "Servis kaydı oluşturulamadı: " + ex.Message };
            }
        }
        else if (kayitTuru == "Güncelle")
        {
            // The id comes from the servis object; GetInt accepts it as a number or a numeric
            // string.
            var id = GetInt(servis, "id", 0);
            if (id <= 0)
                return new { status = "error", message = "Güncellenecek servis bulunamadı." };
            using (var trx = conn.BeginTransaction())
            {
                try
                {
                    var (cols, pars) = BuildKayitDataParams(servis, kullaniciId, isInsert: false);
                    // Produces pairs such as "tarih=@tarih, son_tarih=@son_tarih", reusing the
                    // parameter names built for each column.
                    var setList = string.Join(", ", cols.Select(c => c + "=@" + c));
                    var sql = "UPDATE CALDEVAN_transfer_kayitlari SET " + setList + " WHERE id=@id_where";
                    using (var cmd = new SqlCommand(sql, conn, trx))
                    {
                        cmd.Parameters.AddRange(pars.ToArray());
                        // The name @id_where cannot collide with the generated "@"+column
                        // parameters.
                        cmd.Parameters.AddWithValue("@id_where", id);
                        var affected = await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                        // Zero affected rows means no record has this id. Nothing is kept, and the
                        // assignee rows are never touched.
                        if (affected == 0)
                        {
                            trx.Rollback();
                            return new { status = "error", message = "Güncellenecek servis bulunamadı." };
                        }
                    }
                    // Assignees are replaced wholesale by deleting them all and then reinserting.
                    // An empty assignee list therefore leaves the record with none.
                    using (var cmdDel = new SqlCommand("DELETE FROM CALDEVAN_transfer_kullanici WHERE is_id=@id", conn, trx))
                    {
                        cmdDel.Parameters.AddWithValue("@id", id);
                        await cmdDel.ExecuteNonQueryAsync().ConfigureAwait(false);
                    }
                    if (assignees.Count > 0)
                    {
                        foreach (var pk in assignees)
                        {
                            using var cmdAssign = new SqlCommand("INSERT INTO CALDEVAN_transfer_kullanici (is_id, kullanici_id, personel_kodu) VALUES (@is_id, 0, @pk)", conn, trx);
                            cmdAssign.Parameters.AddWithValue("@is_id", id);
                            cmdAssign.Parameters.AddWithValue("@pk", pk);
                            await cmdAssign.ExecuteNonQueryAsync().ConfigureAwait(false);
                        }
                    }
                    trx.Commit();
                    return new { status = "success", message = "Servis Kaydı Başarıyla Güncellendi", id = id };
                }
                catch (Exception ex)
                {
                    trx.Rollback();
                    return new { status = "error", message = "Servis kaydı güncellenemedi: " + ex.Message };
                }
            }
        }
        else
        {
            return new { status = "error", message = "Geçersiz işlem." };
        }
    }

    /// <summary>
    /// Builds two parallel lists, a column name and its "@"+column parameter. Every call adds the
    /// shared business columns; insert then adds creation stamps, and update adds modification
    /// stamps.
    /// </summary>
    private static (List<string> cols, List<SqlParameter> pars) BuildKayitDataParams(JsonElement servis, int kullaniciId, bool isInsert)
    {
        var cols = new List<string>();
        var pars = new List<SqlParameter>();
        void Add(string col, object? val)
        {
            cols.Add(col);
            // A null value becomes DBNull, so missing optional fields are stored as SQL NULL. The
            // parameter's SQL type is inferred from the CLR value.
            var p = new SqlParameter("@" + col, val ?? DBNull.Value);
            pars.Add(p);
        }

        Add("tarih", ToDateTimeTs(servis, "tarih", true));
        Add("son_tarih", ToDateTimeTs(servis, "son_tarih", true));
        // Unlike GetStr, a missing or null musteri becomes NULL rather than "". An object value is
        // not unwrapped; it is converted through JsonValToStrTs.
        object? musteri = servis.TryGetProperty("musteri", out var eMusteri) && eMusteri.ValueKind != JsonValueKind.Null && eMusteri.ValueKind != JsonValueKind.Undefined ? JsonValToStrTs(eMusteri) : null;
        Add("musteri", musteri);
        Add("yapilacak_is", GetStr(servis, "yapilacak_is"));
        // When absent or unparseable, the responsible user defaults to the user doing the save.
        Add("sorumlusu", GetInt(servis, "sorumlusu", kullaniciId));
        Add("guncel_durum", GetStr(servis, "guncel_durum"));
        Add("sonuc", GetStr(servis, "sonuc"));
        // The durum column is read from the JSON key "columnId", with a default of 1.
        Add("durum", GetInt(servis, "columnId", 1));
        Add("is_tipi", GetInt(servis, "is_tipi", 0));
        Add("is_turu", GetInt(servis, "is_turu", 0));
        Add("cagri", GetInt(servis, "cagri", 0));
        Add("arayan", GetStr(servis, "arayan"));
        Add("irtibat", GetStr(servis, "irtibat"));
        Add("arac", GetInt(servis, "arac", 0));
        // The JSON key is lowercase "sormmerk" while the column is "sormMerk". When the key is
        // missing or null, the string "0" is stored, not NULL.
        object? sormMerk = servis.TryGetProperty("sormmerk", out var eSormMerk) && eSormMerk.ValueKind != JsonValueKind.Null && eSormMerk.ValueKind != JsonValueKind.Undefined ? JsonValToStrTs(eSormMerk) : "0";
        Add("sormMerk", sormMerk);
        Add("km", GetInt(servis, "km", 0));
        Add("talep_tarihi", ToDateTimeTs(servis, "talep_tarihi", true));
        Add("termin_tarihi", ToDateTimeTs(servis, "termin_tarihi", true));
        Add("verilen_hizmet_kod", NullableStrTs(servis, "verilen_hizmet_kod"));
        Add("verilen_hizmet_tip", NullableStrTs(servis, "verilen_hizmet_tip"));
        Add("fatura_durumu", GetInt(servis, "fatura_durumu", 1));
        Add("arac_plaka", NullableStrTs(servis, "arac_plaka"));
        Add("km_baslangic", GetInt(servis, "km_baslangic", 0));
        Add("km_bitis", GetInt(servis, "km_bitis", 0));
        Add("hizmet_gun_sayisi", GetInt(servis, "hizmet_gun_sayisi", 0));
        Add("hizmet_doviz", GetInt(servis, "hizmet_doviz", 0));
        Add("hizmet_kur", NumOrDefaultTs(servis, "hizmet_kur", 1));
        Add("tahsilat_doviz", GetInt(servis, "tahsilat_doviz", 0));
        Add("tahsilat_kur", NumOrDefaultTs(servis, "tahsilat_kur", 1));
        Add("calisma_tipi", GetInt(servis, "calisma_tipi", 0));
        Add("tedarikci_cari_kod", NullableStrTs(servis, "tedarikci_cari_kod"));
        // This amount goes through GetInt, so a fraction is truncated: "12.7" fails int parsing,
        // parses as double 12.7, and is stored as 12. The other amounts use NumOrDefaultTs.
        Add("sofor_tahsilat_tutari", GetInt(servis, "sofor_tahsilat_tutari", 0));
        Add("ucret", NumOrDefaultTs(servis, "ucret", 0));
        Add("kdv_ucreti", NumOrDefaultTs(servis, "kdv_ucreti", 0));
        Add("toplam_ucret", NumOrDefaultTs(servis, "toplam_ucret", 0));
        Add("toplam_ucret_try", NumOrDefaultTs(servis, "toplam_ucret_try", 0));
        Add("maliyet", NumOrDefaultTs(servis, "maliyet", 0));
        Add("kar", NumOrDefaultTs(servis, "kar", 0));
        Add("satinalma_maliyet", NumOrDefaultTs(servis, "satinalma_maliyet", 0));
        Add("birim_ucret", NumOrDefaultTs(servis, "birim_ucret", 0));
        Add("birim_satinalma", NumOrDefaultTs(servis, "birim_satinalma", 0));
        Add("kasa_kod", NullableStrTs(servis, "kasa_kod"));
        Add("alinacak_yer", GetStr(servis, "alinacak_yer"));
        string? ucretlendirme = null;
        // Stored only when IsJsTruthyTs accepts the value. A string is kept as its text, any other
        // kind as raw JSON text, and otherwise the column gets NULL.
        if (servis.TryGetProperty("ucretlendirme", out var eUcret) && IsJsTruthyTs(eUcret))
            ucretlendirme = eUcret.ValueKind == JsonValueKind.String ? eUcret.GetString() ?? "" : eUcret.GetRawText();
        Add("ucretlendirme_verileri", ucretlendirme);
        // Only an insert sets kayit_tarih (read from JSON key "kayit_tarihi"), empty evrak fields
        // and the create stamps. An update forces islem_tarih to now and leaves those creation
        // columns unchanged.
        if (isInsert)
        {
            Add("kayit_tarih", ToDateTimeTs(servis, "kayit_tarihi", true));
            Add("islem_tarih", ToDateTimeTs(servis, "islem_tarihi", true));
            Add("evrak_seri", "");
            Add("evrak_sira", "");
            Add("create_date", DateTime.Now);
            Add("created_by", kullaniciId);
        }
        else
        {
            Add("islem_tarih", DateTime.Now);
            Add("update_date", DateTime.Now);
            Add("updated_by", kullaniciId);
        }
        return (cols, pars);
    }

    /// <summary>
    /// Deletes a transfer record along with its assignee, ERP trace, comment and log rows. When the
    /// caller asks, it first deletes the ERP documents linked to the record.
    /// </summary>
    public async Task<object> ServisSilAsync(JsonElement payload)
    {
        if (!payload.TryGetProperty("servis", out var servis) || servis.ValueKind != JsonValueKind.Object)
            return new { status = "error", message = "Silinecek kayıt belirtilmedi." };
        var id = GetInt(servis, "id", 0);
        if (id <= 0)
            return new { status = "error", message = "Silinecek kayıt belirtilmedi." };

        // Only a literal JSON true turns this on; "true" as a string or 1 does not.
        var bagliEvraklariSil = payload.TryGetProperty("bagliEvraklariSil", out var eSil) && eSil.ValueKind == JsonValueKind.True;

        await EnsureTransferModuluTablesExistAsync().ConfigureAwait(false);

        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);

        var izler = new List<Dictionary<string, object?>>();
        // Any failure while reading the traces is swallowed. The deletion then goes ahead with an
        // empty list, and no linked documents are removed. Each trace keeps only the type, series
        // and sequence.
        try
        {
            using var cIzler = new SqlCommand("SELECT id, kaynak_id, aktarim_tipi, erp_seri, erp_sira FROM CALDEVAN_transfer_erp_aktarimlari WHERE kaynak_id=@id", conn);
            cIzler.Parameters.AddWithValue("@id", id);
            using var rdIzler = await cIzler.ExecuteReaderAsync().ConfigureAwait(false);
            while (await rdIzler.ReadAsync().ConfigureAwait(false))
                izler.Add(new Dictionary<string, object?> { ["aktarim_tipi"] = rdIzler["aktarim_tipi"] as string ?? "", ["erp_seri"] = rdIzler["erp_seri"] as string ?? "", ["erp_sira"] = rdIzler["erp_sira"] as string ?? "" });
        }
        catch { }

        (int silinen, List<string> silinemez)? mikroSonuc = null;
        // The external deletion runs before the transaction starts, so it is not undone if the
        // database delete below fails.
        if (bagliEvraklariSil && izler.Count > 0)
            mikroSonuc = await BagliEvraklariMikrodanSilAsync(izler).ConfigureAwait(false);

        using var trx = conn.BeginTransaction();
        try
        {
            using (var cIzler = new SqlCommand("DELETE FROM CALDEVAN_transfer_kayitlari WHERE id=@id", conn, trx))
            {
                cIzler.Parameters.AddWithValue("@id", id);
                var n = await cIzler.ExecuteNonQueryAsync().ConfigureAwait(false);
                // Dependent rows are deleted only when the main row existed. With n == 0 control
                // falls through to the rollback and the error.
                if (n > 0)
                {
                    using (var c = new SqlCommand("DELETE FROM CALDEVAN_transfer_kullanici WHERE is_id=@id", conn, trx)) { c.Parameters.AddWithValue("@id", id); await c.ExecuteNonQueryAsync().ConfigureAwait(false); }
                    using (var c = new SqlCommand("DELETE FROM CALDEVAN_transfer_erp_aktarimlari WHERE kaynak_id=@id", conn, trx)) { c.Parameters.AddWithValue("@id", id); await c.ExecuteNonQueryAsync().ConfigureAwait(false); }
                    using (var c = new SqlCommand("DELETE FROM CALDEVAN_transfer_yorum WHERE is_id=@id", conn, trx)) { c.Parameters.AddWithValue("@id", id); await c.ExecuteNonQueryAsync().ConfigureAwait(false); }
                    // Only log rows tagged with page 'transfer-modulu' for this id are removed.
                    using (var c = new SqlCommand("DELETE FROM CALDEVAN_transfer_log WHERE special_id=@id AND page='transfer-modulu'", conn, trx)) { c.Parameters.AddWithValue("@id", id); await c.ExecuteNonQueryAsync().ConfigureAwait(false); }
                    trx.Commit();
                    var baseMsg = "Transfer silindi.";
                    if (mikroSonuc.HasValue)
                    {
                        baseMsg += $" Bağlı evraklar: {mikroSonuc.Value.silinen} adet Mikro evrağı silindi";
                        if (mikroSonuc.Value.silinemez.Count > 0)
                            baseMsg += $", {mikroSonuc.Value.silinemez.Count} adet silinemedi ({string.Join(", ", mikroSonuc.Value.silinemez)})";
                        baseMsg += ".";
                    }
                    // Returns "partial" when any linked document could not be deleted. For
                    // example, 3 deleted and 1 failed gives "... 3 adet Mikro evrağı silindi, 1
                    // adet silinemedi (X)." with status "partial".
                    return new { status = mikroSonuc.HasValue && mikroSonuc.Value.silinemez.Count > 0 ? "partial" : "success", message = baseMsg };
                }
            }
            trx.Rollback();
            return new { status = "error", message = "Transfer silinemedi." };
        }
        catch (Exception ex)
        {
            trx.Rollback();
            return new { status = "error", message = "Transfer silinemedi: " + ex.Message };
        }
    }

    /// <summary>
    /// Creates a web notification for the given user for each vehicle insurance policy ending
    /// between today 00:00 and the end of day 30 (day D+30 at 23:59:59). A given policy gets at
    /// most one such notification per calendar day.
    /// </summary>
    private async Task KaskoBildirimKontrolAsync(SqlConnection conn, int kullaniciId)
    {
        // A non-positive user id means no query is run and no notification is created.
        if (kullaniciId <= 0) return;
        // Every exception in the body is swallowed, so the caller gets no signal of failure.
        try
        {
            var simdi = DateTime.Now;
            var bugunGun = simdi.Date;
            var bitisSon = bugunGun.AddDays(30).AddDays(1).AddSeconds(-1);
            var yaklasanlar = new List<(int Id, string AracKodu, string Tur, DateTime BitisTarihi)>();
            using (var cmd = new SqlCommand(@"SELECT id, arac_kodu, tur, bitis_tarihi FROM CALDEVAN_arac_sigortalari
                    WHERE bitis_tarihi IS NOT NULL AND bitis_tarihi >= @ilk AND bitis_tarihi <= @son", conn))
            {
                cmd.Parameters.AddWithValue("@ilk", bugunGun);
                cmd.Parameters.AddWithValue("@son", bitisSon);
                using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                while (await rd.ReadAsync().ConfigureAwait(false))
                {
                    var id = Convert.ToInt32(rd["id"]);
                    var aracKodu = rd["arac_kodu"] != DBNull.Value ? rd["arac_kodu"]?.ToString() ?? "" : "";
                    var tur = rd["tur"] != DBNull.Value ? rd["tur"]?.ToString() ?? "" : "";
                    var bitis = rd["bitis_tarihi"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(rd["bitis_tarihi"]);
                    yaklasanlar.Add((id, aracKodu, tur, bitis));
                }
            }
            if (yaklasanlar.Count == 0) return;

            var notifSvc = new NotificationService(_connectionString);
            await notifSvc.EnsureNotificationTablesExistAsync().ConfigureAwait(false);
            foreach (var y in yaklasanlar)
            {
                if (y.BitisTarihi == DateTime.MinValue) continue;
                var page = $"arac-kasko-{y.Id}";
                // Duplicate check: a notification with the same user, the 'web' platform and page
                // "arac-kasko-{id}" created on the database server's current date skips this
                // policy.
                using (var chk = new SqlCommand(@"SELECT TOP 1 1 FROM CALDEVAN_bildirimler
                        WHERE kullanici_id = @kid AND platform = 'web' AND [page] = @page
                          AND CAST(create_date AS DATE) = CAST(GETDATE() AS DATE)", conn))
                {
                    chk.Parameters.AddWithValue("@kid", kullaniciId);
                    chk.Parameters.AddWithValue("@page", page);
                    var exists = await chk.ExecuteScalarAsync().ConfigureAwait(false);
                    if (exists != null && exists != DBNull.Value) continue;
                }
                // Only tur exactly "kasko" is labeled Kasko; every other value, empty included, is
                // labeled Sigorta.
                var etiket = y.Tur == "kasko" ? "Kasko" : "Sigorta";
                var bitisStr = y.BitisTarihi.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
                // Measured from today's midnight and rounded up. A policy ending at 00:00 five
                // days from now gives 5; one ending at 14:00 that day gives 5.58, rounded to 6.
                // Negative results are clamped to 0.
                var gunKaldi = Math.Max(0, (int)Math.Ceiling((y.BitisTarihi - bugunGun).TotalDays));
                var title = $"{etiket} bitişine {gunKaldi} gün";
                var message = $"{y.AracKodu} aracının {etiket.ToLowerInvariant()} poliçesi {bitisStr} tarihinde bitiyor.";
                await notifSvc.BildirimEkleAsync(kullaniciId, title, message, page, new[] { "web" }).ConfigureAwait(false);
            }
        }
        catch { }
    }

    /// <summary>
    /// Sets only tarih and son_tarih, plus islem_tarih to the server time, for the record named by
    /// veri.is_Id. It is a single statement with no transaction and no assignee changes.
    /// </summary>
    public async Task<object> ServisTarihDegistirAsync(JsonElement payload)
    {
        if (!payload.TryGetProperty("veri", out var veri) || veri.ValueKind != JsonValueKind.Object)
            return new { status = "error", message = "Servis tarihi değiştirilemedi" };
        var isId = GetInt(veri, "is_Id", 0);
        if (isId <= 0)
            return new { status = "error", message = "Servis tarihi değiştirilemedi" };
        var bas = ToDateTimeTs(veri, "baslangic_tarihi", true);
        var bit = ToDateTimeTs(veri, "bitis_tarihi", true);
        await EnsureTransferModuluTablesExistAsync().ConfigureAwait(false);
        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);
        int affected;
        using (var upd = new SqlCommand("UPDATE CALDEVAN_transfer_kayitlari SET islem_tarih=GETDATE(), tarih=@tarih, son_tarih=@son WHERE id=@id", conn))
        {
            // A missing or unparseable date is written as NULL, which clears that column.
            upd.Parameters.AddWithValue("@tarih", (object?)bas ?? DBNull.Value);
            upd.Parameters.AddWithValue("@son", (object?)bit ?? DBNull.Value);
            upd.Parameters.AddWithValue("@id", isId);
            affected = await upd.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
        // Failure covers both an invalid request and an id that matches no row; the two share one
        // message.
        return affected > 0 ? new { status = "success", message = "Servis tarihi değiştirildi" } : new { status = "error", message = "Servis tarihi değiştirilemedi" };
    }

    /// <summary>
    /// Numbers are returned as their raw JSON text, so "1.50" stays "1.50". Objects and arrays fall
    /// to ToString, which yields their JSON text.
    /// </summary>
    private static string JsonValToStrTs(JsonElement el)
    {
        return el.ValueKind switch
        {
            JsonValueKind.Undefined or JsonValueKind.Null => "",
            JsonValueKind.String => el.GetString() ?? "",
            JsonValueKind.Number => el.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => el.ToString(),
        };
    }

    /// <summary>Alan nesne ise aynı adlı ya da ilk özelliğin değerini, değilse alanın kendi değerini döndürür.</summary>
    private static string GetStr(JsonElement obj, string field, string def = "")
    {
        // Returns def when the container is not an object or when the field is missing, null or
        // undefined.
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(field, out var f) || f.ValueKind == JsonValueKind.Null || f.ValueKind == JsonValueKind.Undefined)
            return def;
        if (f.ValueKind == JsonValueKind.Object)
        {
            // For an object value, a property with the same name wins, otherwise the first
            // property is used. For example, {"musteri":{"musteri":"A"}} gives "A" and
            // {"musteri":{"id":5,"ad":"x"}} gives "5". An empty object gives def.
            if (f.TryGetProperty(field, out var v)) return JsonValToStrTs(v);
            foreach (var prop in f.EnumerateObject())
                return JsonValToStrTs(prop.Value);
            return def;
        }
        var direct = JsonValToStrTs(f);
        // An empty string counts as missing and also returns def.
        return string.IsNullOrEmpty(direct) ? def : direct;
    }

    /// <summary>
    /// Parses through GetStr, trying an exact int first and then an invariant double, which it
    /// truncates. For example, "42" gives 42, "3.9" gives 3, and "true" or "" gives def.
    /// </summary>
    private static int GetInt(JsonElement obj, string field, int def = 0)
    {
        var s = GetStr(obj, field);
        if (string.IsNullOrEmpty(s)) return def;
        if (int.TryParse(s, out var n)) return n;
        if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d)) return (int)d;
        return def;
    }

    /// <summary>
    /// Parses with the invariant culture and returns def on failure. A time part in the input is
    /// kept, not dropped.
    /// </summary>
    private static DateTime ParseDateOnlyTs(JsonElement el, DateTime def) =>
        DateTime.TryParse(JsonValToStrTs(el), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : def;

    private static string StripTagsTs(string html)
    {
        if (string.IsNullOrEmpty(html)) return "";
        // Removes every span from "<" to the next ">"; a "<" with no closing ">" stays in the
        // text.
        return Regex.Replace(html, @"<[^>]*>", string.Empty);
    }
}
