/*
 * Creates and updates technical service records and reads one back with everything its detail view
 * shows. SaveServiceAsync reads the "servis" object from the payload into local values and then
 * branches. An update loads the old row, rewrites the assignees, updates the row, links the
 * project and logs readable differences. An insert writes the row, reads back the new id, adds the
 * assignees, links the project and logs the creation. GetServisByIdAsync returns the row together
 * with its assignees, comments, log entries, pricing and service number. The small Row helpers
 * turn values read from the database into strings, ints, dates and doubles with fixed fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace alvatix;

public partial class TechnicalService
{
    /// <summary>
    /// Saves one service record from the payload's "servis" object and returns an anonymous status
    /// object, never throwing for a bad payload. When isUpdate is true, servis.id must point at an
    /// existing row. Otherwise a new row is inserted. Both paths use a single connection opened
    /// here. On success they return the same id twice, as id and servisID.
    /// </summary>
    public async Task<object> SaveServiceAsync(JsonElement payload, bool isUpdate)
    {
        // Without a "servis" object there is nothing to save, so the method returns the error
        // message for the requested mode before it opens any connection.
        if (!payload.TryGetProperty("servis", out var servis) || servis.ValueKind != JsonValueKind.Object)
        {
            return new { status = "error", message = isUpdate ? "Servis Kaydı Güncellenemedi" : "Servis Kaydı Oluşturulurken Bir Hata Oluştu" };
        }

        // kullanici_id is read from the top-level payload, not from servis. It is written as the
        // log author and is also the default value for sorumlusu below.
        var kullaniciId = GetInt(payload, "kullanici_id", 0);
        // Local time from the application server, taken once so that every missing date field gets
        // the same default value.
        var now = DateTime.Now;
        // The unmodified incoming JSON is kept as the "new data" snapshot that
        // ServisLogKaydetAsync receives on both paths.
        var yeniVeriJson = servis.GetRawText();

        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);
        await EnsureTechnicalServiceTablesExistAsync().ConfigureAwait(false);

        var mikroSvc = new MikroV16Service(_connectionString);

        // Each missing field falls back to a fixed default. On an update this default is written
        // over the stored value, so a request that omits termin_tarihi stores the current time.
        // The date diff below then logs that change.
        var tarih = GetDate(servis, "tarih", now);
        var sonTarih = GetDate(servis, "son_tarih", now);
        var talepTarihi = GetDate(servis, "talep_tarihi", now);
        var terminTarihi = GetDate(servis, "termin_tarihi", now);
        var musteri = GetStr(servis, "musteri", "");
        var yapilacakIs = GetStr(servis, "yapilacak_is", "");
        var sorumlusu = GetInt(servis, "sorumlusu", kullaniciId);
        var guncelDurum = GetStr(servis, "guncel_durum", "");
        var sonuc = GetStr(servis, "sonuc", "");
        // The status column durum comes from the "columnId" key and defaults to 1.
        // GetServisByIdAsync treats the value 1 specially when it works out baslayip_bitir.
        var durum = GetInt(servis, "columnId", 1);
        var isTipi = GetInt(servis, "is_tipi", 0);
        var isTuru = GetInt(servis, "is_turu", 0);
        var cagri = GetInt(servis, "cagri", 0);
        var arayan = GetStr(servis, "arayan", "");
        var irtibat = GetStr(servis, "irtibat", "");
        var arac = GetInt(servis, "arac", 0);
        var sormMerk = GetInt(servis, "sormmerk", 0);
        var km = GetInt(servis, "km", 0);
        var projeVal = GetInt(servis, "proje", 0);

        if (isUpdate)
        {
            // An update with no positive id fails at once, before any row is read or written.
            var id = GetInt(servis, "id", 0);
            if (id <= 0) return new { status = "error", message = "Servis Kaydı Güncellenemedi" };

            // A snapshot of the stored row, with database nulls mapped to C# null. The diff log
            // compares against it, and it is serialized as the "old data" for the audit log.
            var oldRow = new Dictionary<string, object?>();
            using (var cmdSel = new SqlCommand("SELECT * FROM CALDEVAN_istak WHERE id=@id", conn))
            {
                cmdSel.Parameters.AddWithValue("@id", id);
                using var rs = await cmdSel.ExecuteReaderAsync().ConfigureAwait(false);
                if (await rs.ReadAsync().ConfigureAwait(false))
                    for (int c = 0; c < rs.FieldCount; c++)
                        oldRow[rs.GetName(c)] = rs.GetValue(c) == DBNull.Value ? null : rs.GetValue(c);
            }
            // An empty snapshot means no row has this id, so the update stops before it touches
            // assignees or fields.
            if (oldRow.Count == 0) return new { status = "error", message = "Servis Kaydı Güncellenemedi" };

            // Assignees are replaced as a whole: all links for the record are deleted and the new
            // list is inserted. An empty list skips both steps, which leaves the current assignees
            // as they are.
            var assigneeIds = GetAssigneeIds(servis);
            if (assigneeIds.Count > 0)
            {
                using (var cmdSel = new SqlCommand("DELETE FROM CALDEVAN_istak_kullanici WHERE is_id=@id", conn))
                {
                    cmdSel.Parameters.AddWithValue("@id", id);
                    await cmdSel.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
                foreach (var kid in assigneeIds)
                {
                    using var cmdSel = new SqlCommand("INSERT INTO CALDEVAN_istak_kullanici (is_id, kullanici_id) VALUES (@id, @kid)", conn);
                    cmdSel.Parameters.AddWithValue("@id", id);
                    cmdSel.Parameters.AddWithValue("@kid", kid);
                    await cmdSel.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }

            // islem_tarih is set to the database server's GETDATE(), not to the application's
            // time. kayit_tarih and the document columns evrak_seri and evrak_sira are not in the
            // SET list, so an update keeps their stored values.
            using (var cmdSel = new SqlCommand(@"
                    UPDATE CALDEVAN_istak SET islem_tarih=GETDATE(), tarih=@tarih, son_tarih=@son_tarih, musteri=@musteri,
                        yapilacak_is=@yapilacak_is, sorumlusu=@sorumlusu, guncel_durum=@guncel_durum, sonuc=@sonuc,
                        durum=@durum, is_tipi=@is_tipi, is_turu=@is_turu, cagri=@cagri, arayan=@arayan, irtibat=@irtibat,
                        arac=@arac, km=@km, talep_tarihi=@talep_tarihi, termin_tarihi=@termin_tarihi, sormMerk=@sormMerk
                    WHERE id=@id", conn))
            {
                cmdSel.Parameters.AddWithValue("@id", id);
                cmdSel.Parameters.AddWithValue("@tarih", tarih);
                cmdSel.Parameters.AddWithValue("@son_tarih", sonTarih);
                cmdSel.Parameters.AddWithValue("@musteri", musteri);
                cmdSel.Parameters.AddWithValue("@yapilacak_is", yapilacakIs);
                cmdSel.Parameters.AddWithValue("@sorumlusu", sorumlusu);
                cmdSel.Parameters.AddWithValue("@guncel_durum", guncelDurum);
                cmdSel.Parameters.AddWithValue("@sonuc", sonuc);
                cmdSel.Parameters.AddWithValue("@durum", durum);
                cmdSel.Parameters.AddWithValue("@is_tipi", isTipi);
                cmdSel.Parameters.AddWithValue("@is_turu", isTuru);
                cmdSel.Parameters.AddWithValue("@cagri", cagri);
                cmdSel.Parameters.AddWithValue("@arayan", arayan);
                cmdSel.Parameters.AddWithValue("@irtibat", irtibat);
                cmdSel.Parameters.AddWithValue("@arac", arac);
                cmdSel.Parameters.AddWithValue("@km", km);
                cmdSel.Parameters.AddWithValue("@talep_tarihi", talepTarihi);
                cmdSel.Parameters.AddWithValue("@termin_tarihi", terminTarihi);
                cmdSel.Parameters.AddWithValue("@sormMerk", sormMerk);

                var rows = await cmdSel.ExecuteNonQueryAsync().ConfigureAwait(false);
                // Zero affected rows means the row was removed after the snapshot was read, and
                // the method reports the update as failed.
                if (rows <= 0) return new { status = "error", message = "Servis Kaydı Güncellenemedi" };
            }

            // An empty string is passed when no positive proje is given. Any exception from
            // project linking is caught and ignored, so the save still reports success.
            try { await mikroSvc.ProjeBaglaAsync(conn, projeVal > 0 ? projeVal.ToString() : "", id, "teknik-servis").ConfigureAwait(false); }
            catch { }

            // Stored dates come back as boxed DateTime, and the `as` cast turns anything else,
            // including null, into null. The != comparison is lifted over nullable values, so an
            // old null against a new date counts as a change. For example, an old termin_tarihi of
            // null and a new one of the current time adds the "Termin Tarihi" line.
            var eskiTarih = oldRow.GetValueOrDefault("tarih") as DateTime?;
            var eskiSonTarih = oldRow.GetValueOrDefault("son_tarih") as DateTime?;
            var eskiTalepTarihi = oldRow.GetValueOrDefault("talep_tarihi") as DateTime?;
            var eskiTerminTarihi = oldRow.GetValueOrDefault("termin_tarihi") as DateTime?;
            // Builds a single HTML fragment with one "<br>"-terminated line per changed field.
            // Only the fields checked below are compared. A change of customer is recorded without
            // its old and new values.
            var logEntry = "";
            if (eskiTarih != tarih) logEntry += $"Tarih Değiştirildi. Eski Değer: {FormatHelper.GetDate(eskiTarih)} Yeni Değer: {FormatHelper.GetDate(tarih)}<br>";
            if (eskiSonTarih != sonTarih) logEntry += $"Son Tarih Değiştirildi. Eski Değer: {FormatHelper.GetDate(eskiSonTarih)} Yeni Değer: {FormatHelper.GetDate(sonTarih)}<br>";
            if (eskiTalepTarihi != talepTarihi) logEntry += $"Talep Tarihi Değiştirildi. Eski Değer: {FormatHelper.GetDate(eskiTalepTarihi)} Yeni Değer: {FormatHelper.GetDate(talepTarihi)}<br>";
            if (eskiTerminTarihi != terminTarihi) logEntry += $"Termin Tarihi Değiştirildi. Eski Değer: {FormatHelper.GetDate(eskiTerminTarihi)} Yeni Değer: {FormatHelper.GetDate(terminTarihi)}<br>";
            if ((oldRow.GetValueOrDefault("musteri")?.ToString() ?? "") != musteri) logEntry += $"Müşteri Değiştirildi. <br>";
            if ((oldRow.GetValueOrDefault("yapilacak_is")?.ToString() ?? "") != yapilacakIs) logEntry += $"Yapılacak İş Değiştirildi. Eski Değer: {oldRow.GetValueOrDefault("yapilacak_is")} Yeni Değer: {yapilacakIs}<br>";
            if ((oldRow.GetValueOrDefault("guncel_durum")?.ToString() ?? "") != guncelDurum) logEntry += $"Güncel Durum Değiştirildi. Eski Değer: {oldRow.GetValueOrDefault("guncel_durum")} Yeni Değer: {guncelDurum}<br>";
            if ((oldRow.GetValueOrDefault("sonuc")?.ToString() ?? "") != sonuc) logEntry += $"Sonuç Değiştirildi. Eski Değer: {oldRow.GetValueOrDefault("sonuc")} Yeni Değer: {sonuc}<br>";
            if ((oldRow.GetValueOrDefault("arayan")?.ToString() ?? "") != arayan) logEntry += $"Talep Eden Kişi Değiştirildi. Eski Değer: {oldRow.GetValueOrDefault("arayan")} Yeni Değer: {arayan}<br>";
            if ((oldRow.GetValueOrDefault("irtibat")?.ToString() ?? "") != irtibat) logEntry += $"İşlemi Yapılan Kişi Değiştirildi. Eski Değer: {oldRow.GetValueOrDefault("irtibat")} Yeni Değer: {irtibat}<br>";
            // The old km is read through its string form. A null column reads as "0", and text
            // that fails to parse leaves eskiKm at 0. A stored null against a new km of 0 is
            // therefore not logged as a change.
            int.TryParse(oldRow.GetValueOrDefault("km")?.ToString() ?? "0", out var eskiKm);
            if (eskiKm != km) logEntry += $"Km Değiştirildi. Eski Değer: {eskiKm} Yeni Değer: {km}<br>";
            // A readable log row is written only when at least one compared field changed. The
            // structured audit log below is written on every successful update.
            if (logEntry != "")
            {
                using var cmdSel = new SqlCommand("INSERT INTO CALDEVAN_logs (page, special_id, user_id, log, create_date) VALUES (@p, @sid, @uid, @l, GETDATE())", conn);
                cmdSel.Parameters.AddWithValue("@p", "teknik-servis");
                cmdSel.Parameters.AddWithValue("@sid", id);
                cmdSel.Parameters.AddWithValue("@uid", kullaniciId);
                cmdSel.Parameters.AddWithValue("@l", logEntry);
                await cmdSel.ExecuteNonQueryAsync().ConfigureAwait(false);
            }

            // The old row is serialized with System.Text.Json and the new data is the raw request
            // JSON. The two snapshots therefore differ in shape: database column names on one
            // side, request keys on the other.
            await ServisLogKaydetAsync(conn, id, kullaniciId, "GUNCELLEME", System.Text.Json.JsonSerializer.Serialize(oldRow), yeniVeriJson).ConfigureAwait(false);
            return new { status = "success", message = "Servis Kaydı Güncellendi", id, servisID = id };
        }

        // Only a new record takes kayit_tarihi and islem_tarihi from the payload, both defaulting
        // to the shared now.
        var kayitTarihi = GetDate(servis, "kayit_tarihi", now);
        var islemTarihi = GetDate(servis, "islem_tarihi", now);
        int yeniId;

        // The new id is captured with OUTPUT INTO a table variable and then selected. This makes
        // it the first column of the first result set, which is the value ExecuteScalar returns.
        // evrak_seri and evrak_sira start as empty strings, so a new record goes down the "Kaydet"
        // branch of GetServisByIdAsync's pricing fallback.
        using (var cmdSel = new SqlCommand(@"
                    DECLARE @ins TABLE (id INT);
                    INSERT INTO CALDEVAN_istak (kayit_tarih, islem_tarih, tarih, son_tarih, musteri, yapilacak_is, sorumlusu,
                        guncel_durum, sonuc, durum, is_tipi, cagri, arayan, irtibat, arac, km, evrak_seri, evrak_sira,
                        talep_tarihi, termin_tarihi, is_turu, sormMerk)
                    OUTPUT INSERTED.id INTO @ins (id)
                    VALUES (@kayit_tarih, @islem_tarih, @tarih, @son_tarih, @musteri, @yapilacak_is, @sorumlusu,
                        @guncel_durum, @sonuc, @durum, @is_tipi, @cagri, @arayan, @irtibat, @arac, @km, '', '',
                        @talep_tarihi, @termin_tarihi, @is_turu, @sormMerk);
                    SELECT id FROM @ins;", conn))
        {
            cmdSel.Parameters.AddWithValue("@kayit_tarih", kayitTarihi);
            cmdSel.Parameters.AddWithValue("@islem_tarih", islemTarihi);
            cmdSel.Parameters.AddWithValue("@tarih", tarih);
            cmdSel.Parameters.AddWithValue("@son_tarih", sonTarih);
            cmdSel.Parameters.AddWithValue("@musteri", musteri);
            cmdSel.Parameters.AddWithValue("@yapilacak_is", yapilacakIs);
            cmdSel.Parameters.AddWithValue("@sorumlusu", sorumlusu);
            cmdSel.Parameters.AddWithValue("@guncel_durum", guncelDurum);
            cmdSel.Parameters.AddWithValue("@sonuc", sonuc);
            cmdSel.Parameters.AddWithValue("@durum", durum);
            cmdSel.Parameters.AddWithValue("@is_tipi", isTipi);
            cmdSel.Parameters.AddWithValue("@cagri", cagri);
            cmdSel.Parameters.AddWithValue("@arayan", arayan);
            cmdSel.Parameters.AddWithValue("@irtibat", irtibat);
            cmdSel.Parameters.AddWithValue("@arac", arac);
            cmdSel.Parameters.AddWithValue("@km", km);
            cmdSel.Parameters.AddWithValue("@talep_tarihi", talepTarihi);
            cmdSel.Parameters.AddWithValue("@termin_tarihi", terminTarihi);
            cmdSel.Parameters.AddWithValue("@is_turu", isTuru);
            cmdSel.Parameters.AddWithValue("@sormMerk", sormMerk);

            var scalar = await cmdSel.ExecuteScalarAsync().ConfigureAwait(false);
            // No id back means no row was inserted, and the method returns before it writes any
            // assignees or logs.
            if (scalar == null || scalar == DBNull.Value) return new { status = "error", message = "Servis Kaydı Oluşturulurken Bir Hata Oluştu" };
            yeniId = Convert.ToInt32(scalar);
        }

        // A new record has no existing links, so the assignees are only inserted here.
        foreach (var kid in GetAssigneeIds(servis))
        {
            using var cmdSel = new SqlCommand("INSERT INTO CALDEVAN_istak_kullanici (is_id, kullanici_id) VALUES (@id, @kid)", conn);
            cmdSel.Parameters.AddWithValue("@id", yeniId);
            cmdSel.Parameters.AddWithValue("@kid", kid);
            await cmdSel.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        try { await mikroSvc.ProjeBaglaAsync(conn, projeVal > 0 ? projeVal.ToString() : "", yeniId, "teknik-servis").ConfigureAwait(false); }
        catch { }

        using (var cmdSel = new SqlCommand("INSERT INTO CALDEVAN_logs (page, special_id, user_id, log, create_date) VALUES (@p, @sid, @uid, @l, GETDATE())", conn))
        {
            cmdSel.Parameters.AddWithValue("@p", "teknik-servis");
            cmdSel.Parameters.AddWithValue("@sid", yeniId);
            cmdSel.Parameters.AddWithValue("@uid", kullaniciId);
            // The readable creation entry quotes yapilacak_is after StripTagsTs and KisaltTs(…,
            // 30) have been applied to it, followed by a fixed Turkish phrase.
            cmdSel.Parameters.AddWithValue("@l", $"{KisaltTs(StripTagsTs(yapilacakIs), 30)} ile ilgili servis kaydı oluşturdu");
            await cmdSel.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        // A null old-data snapshot marks the audit entry as a creation ("KAYIT"), not an update.
        await ServisLogKaydetAsync(conn, yeniId, kullaniciId, "KAYIT", null, yeniVeriJson).ConfigureAwait(false);
        return new { status = "success", message = "Servis Kaydı Başarıyla Oluşturuldu", id = yeniId, servisID = yeniId };
    }

    /// <summary>
    /// Gathers one service record into the object the detail view uses. The id comes from
    /// "servisId", or from "id" when that is missing or 0. An id of 0, or one that matches no row,
    /// yields an empty object rather than an error. ucretlendirmeKayitParametresi chooses where the
    /// pricing data is read from.
    /// </summary>
    public async Task<object> GetServisByIdAsync(JsonElement payload)
    {
        var id = GetInt(payload, "servisId", 0);
        if (id == 0) id = GetInt(payload, "id", 0);
        if (id == 0) return new { };

        var ucretlendirmeKayitParametresi = GetInt(payload, "ucretlendirmeKayitParametresi", 0);

        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);
        // The table check runs before the first query, as it does in SaveServiceAsync.
        await EnsureTechnicalServiceTablesExistAsync().ConfigureAwait(false);

        var servisRow = new Dictionary<string, object?>();
        using (var cmd = new SqlCommand("SELECT * FROM CALDEVAN_istak WHERE id=@id", conn))
        {
            cmd.Parameters.AddWithValue("@id", id);
            using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            if (!await reader.ReadAsync().ConfigureAwait(false)) return new { };
            for (int i = 0; i < reader.FieldCount; i++)
                servisRow[reader.GetName(i)] = reader.GetValue(i) == DBNull.Value ? null : reader.GetValue(i);
        }

        // Ids of the assigned users. A null kullanici_id is listed as 0 instead of being skipped.
        var kisiler = new List<int>();
        using (var cmd = new SqlCommand("SELECT kullanici_id FROM CALDEVAN_istak_kullanici WHERE is_id=@id", conn))
        {
            cmd.Parameters.AddWithValue("@id", id);
            using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
                kisiler.Add(reader["kullanici_id"] == DBNull.Value ? 0 : Convert.ToInt32(reader["kullanici_id"]));
        }

        var yorumlarData = new List<object>();
        // Comments are returned newest first. The author's name and avatar are looked up once per
        // comment row, on the same connection, while the comment reader is still open.
        using (var cmd = new SqlCommand("SELECT * FROM CALDEVAN_isler_yorum WHERE is_id=@id ORDER BY tarih DESC", conn))
        {
            cmd.Parameters.AddWithValue("@id", id);
            using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                int yid = Convert.ToInt32(reader["id"]);
                int kid = reader["kullanici_id"] == DBNull.Value ? 0 : Convert.ToInt32(reader["kullanici_id"]);
                string content = reader["yorumlar"] != DBNull.Value ? reader["yorumlar"].ToString() ?? "" : "";
                var createdAt = reader["tarih"];
                var (userName, avatarUrl) = await GetKullaniciAdiAvatarAsync(conn, kid).ConfigureAwait(false);
                yorumlarData.Add(new { id = yid, kullanici = new { id = yid, name = userName, url = avatarUrl, isDefault = false }, content, post_id = id, created_at = createdAt });
            }
        }

        var loglarData = new List<object>();
        using (var cmd = new SqlCommand("SELECT * FROM CALDEVAN_logs WHERE special_id=@sid AND page=@page ORDER BY create_date DESC", conn))
        {
            // special_id is bound as a string, which matches the log rows that SaveServiceAsync
            // writes for this page.
            cmd.Parameters.AddWithValue("@sid", id.ToString());
            cmd.Parameters.AddWithValue("@page", "teknik-servis");
            using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                int yid = Convert.ToInt32(reader["id"]);
                int kid = reader["user_id"] == DBNull.Value ? 0 : Convert.ToInt32(reader["user_id"]);
                string content = reader["log"] != DBNull.Value ? reader["log"].ToString() ?? "" : "";
                var specialId = reader["special_id"];
                var createDate = reader["create_date"];
                var (userName, avatarUrl) = await GetKullaniciAdiAvatarAsync(conn, kid).ConfigureAwait(false);
                loglarData.Add(new { id = yid, kullanici = new { id = yid, name = userName, url = avatarUrl, isDefault = false }, content, post_id = specialId, created_at = createDate });
            }
        }

        object ucretlendirmeData;
        // With the parameter at 0, pricing is built from the orders named by the record's
        // evrak_seri and evrak_sira, and only when evrak_sira is not empty. With any other value
        // it is read from the JSON in the ucretlendirme column. Either way, ucretlendirmeAction is
        // "Güncelle" when there is pricing data and "Kaydet" with empty items otherwise.
        if (ucretlendirmeKayitParametresi == 0)
        {
            var evrakSeriFallback = GetRowStr(servisRow, "evrak_seri");
            var evrakSiraFallback = GetRowStr(servisRow, "evrak_sira");
            if (!string.IsNullOrEmpty(evrakSiraFallback))
            {
                var (itemsFallback, sumFallback) = await BuildUcretlendirmeFromSiparislerAsync(conn, evrakSeriFallback, evrakSiraFallback).ConfigureAwait(false);
                ucretlendirmeData = new { ucretlendirmeAction = "Güncelle", items = itemsFallback, sum = sumFallback };
            }
            else
            {
                ucretlendirmeData = new { ucretlendirmeAction = "Kaydet", items = new List<object>(), sum = new { } };
            }
        }
        else
        {
            var (items, sum, hasData) = await BuildUcretlendirmeFromJsonAsync(conn, GetRowStr(servisRow, "ucretlendirme")).ConfigureAwait(false);
            if (!hasData) ucretlendirmeData = new { ucretlendirmeAction = "Kaydet", items = new List<object>(), sum = new { } };
            else ucretlendirmeData = new { ucretlendirmeAction = "Güncelle", items, sum };
        }

        var tarih = servisRow.GetValueOrDefault("tarih") as DateTime?;
        var kayitTarih = servisRow.GetValueOrDefault("kayit_tarih") as DateTime?;
        var durumVal = GetRowInt(servisRow, "durum");
        // A durum of 1 always gives "Diger". Otherwise the result is "True" when tarih equals
        // kayit_tarih and "False" when it does not. For example, durum 2 with both dates at the
        // same moment gives "True". Both null also compare equal and give "True".
        var baslaBitir = durumVal == 1 ? "Diger" :(tarih == kayitTarih ? "True" : "False");
        // Removes one literal inline style attribute from the three HTML text fields and leaves
        // all other markup untouched.
        var yapilacakIsClean = GetRowStr(servisRow, "yapilacak_is").Replace("style=\"margin-left:-15px;\"", "");
        var guncelDurumClean = GetRowStr(servisRow, "guncel_durum").Replace("style=\"margin-left:-15px;\"", "");
        var sonucClean = GetRowStr(servisRow, "sonuc").Replace("style=\"margin-left:-15px;\"", "");

        // Service number: the form series prefix followed by the id zero-padded to eight digits.
        // For example, id 42 gives the prefix plus "00000042". Ids longer than eight digits are
        // not padded or cut.
        var servisNo = await GetServisFormSerisiAsync(conn).ConfigureAwait(false) + id.ToString().PadLeft(8, '0');
        var projeBagliId = await MikroV16Service.ProjeBagliIdGetirAsync(conn, id, "teknik-servis").ConfigureAwait(false);

        // Several row values pass through as raw database objects or null. is_turu is returned
        // under the name is_tipi_garanti, and dosyalar is always an empty list.
        return new
        {
            id,
            servisNo,
            kayit_tarihi = servisRow.GetValueOrDefault("kayit_tarih"),
            islem_tarihi = servisRow.GetValueOrDefault("islem_tarih"),
            baslangic_tarihi = servisRow.GetValueOrDefault("tarih"),
            bitis_tarihi = servisRow.GetValueOrDefault("son_tarih"),
            talep_tarihi = servisRow.GetValueOrDefault("talep_tarihi"),
            baslayip_bitir = baslaBitir,
            termin_tarihi = servisRow.GetValueOrDefault("termin_tarihi"),
            musteri = GetRowStr(servisRow, "musteri"),
            yapilacak_is = yapilacakIsClean,
            kayit_sayfasi_sorumlusu = servisRow.GetValueOrDefault("sorumlusu"),
            guncel_durum = guncelDurumClean,
            sonuc = sonucClean,
            durum = durumVal,
            kisiler,
            is_tipi = servisRow.GetValueOrDefault("is_tipi"),
            is_tipi_garanti = servisRow.GetValueOrDefault("is_turu"),
            proje_id = projeBagliId,
            garanti_ucret = servisRow.GetValueOrDefault("ucret"),
            cagri = servisRow.GetValueOrDefault("cagri"),
            arayan = GetRowStr(servisRow, "arayan"),
            irtibat = GetRowStr(servisRow, "irtibat"),
            ucretlendirme = ucretlendirmeData,
            arac = servisRow.GetValueOrDefault("arac"),
            sormMerk = servisRow.GetValueOrDefault("sormMerk"),
            km = servisRow.GetValueOrDefault("km"),
            evrak_seri = GetRowStr(servisRow, "evrak_seri"),
            evrak_sira = GetRowStr(servisRow, "evrak_sira"),
            dosyalar = new List<object>(),
            yorumlar = yorumlarData,
            loglar = loglarData
        };
    }

    /// <summary>
    /// A missing key or a database null becomes "", so callers can call string methods on the
    /// result without checks.
    /// </summary>
    static string GetRowStr(Dictionary<string, object?> row, string key)
        => row.GetValueOrDefault(key)?.ToString() ?? "";

    /// <summary>
    /// Parses the value's string form. A missing key, a null value or text that is not an integer,
    /// such as "abc", gives 0, while "12" gives 12.
    /// </summary>
    static int GetRowInt(Dictionary<string, object?> row, string key)
        => int.TryParse(row.GetValueOrDefault(key)?.ToString(), out var value) ? value : 0;

    // A stock row that was not found reads as "".
    static string GetStokStr(Dictionary<string, object?>? row, string key)
        => row == null ? "" : GetRowStr(row, key);

    /// <summary>
    /// Values that are not DateTime, including a missing key, reach FormatHelper.GetDate as null.
    /// </summary>
    static string RowDate(Dictionary<string, object?> row, string key)
        => FormatHelper.GetDate(row.GetValueOrDefault(key) as DateTime?);

    /// <summary>
    /// Converts a stored number to double with the invariant culture. A missing key, a null value
    /// or any conversion exception gives 0.
    /// </summary>
    static double RowDouble(Dictionary<string, object?> row, string key)
    {
        var v = row.GetValueOrDefault(key);
        if (v == null) return 0;
        try { return Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture); }
        catch { return 0; }
    }
}
