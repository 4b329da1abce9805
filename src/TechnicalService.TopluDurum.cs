/*
 * Bulk-updates rows of CALDEVAN_istak from a JSON payload. For each id it reads the current row,
 * writes durum, guncel_durum and sonuc (keeping stored values for fields the payload omits), adds
 * an HTML change note to CALDEVAN_logs when something differs, and passes before and after JSON to
 * ServisLogKaydetAsync. One connection, opened once, serves every command. A failure on one id is
 * counted and the loop moves on, and a summary object is returned at the end.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace alvatix;

public partial class TechnicalService
{
    public async Task<object> toplu_durum_degistir(JsonElement payload)
    {
        var kullaniciId = GetInt(payload, "kullanici_id", 0);
        var ids = new List<int>();
        // A missing or non-array servisIds leaves ids empty; elements that do not parse as int are
        // dropped without being counted anywhere.
        if (payload.TryGetProperty("servisIds", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var e in arr.EnumerateArray())
                if (int.TryParse(JsonValToStrTs(e), out var v)) ids.Add(v);
        }

        // Presence is checked separately because columnId is required, and an explicit JSON null
        // counts as absent.
        var hasColumn = payload.TryGetProperty("columnId", out var col)
                        && col.ValueKind != JsonValueKind.Null
                        && col.ValueKind != JsonValueKind.Undefined;
        var columnId = GetInt(payload, "columnId", 0);

        // An empty string is treated like an absent field, so the stored value is kept; this call
        // cannot set guncel_durum or sonuc to empty.
        var hasGuncelDurum = payload.TryGetProperty("guncel_durum", out var g)
                             && g.ValueKind == JsonValueKind.String
                             && !string.IsNullOrEmpty(g.GetString());
        var guncelDurum = hasGuncelDurum ? g.GetString() ?? "" : "";

        var hasSonuc = payload.TryGetProperty("sonuc", out var s)
                       && s.ValueKind == JsonValueKind.String
                       && !string.IsNullOrEmpty(s.GetString());
        var sonuc = hasSonuc ? s.GetString() ?? "" : "";

        // Validation runs before any connection is opened.
        if (ids.Count == 0 || !hasColumn)
            return new { status = "error", message = "Geçersiz istek: servisIds ve columnId zorunlu." };

        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);

        var basarili = 0;
        var basarisiz = 0;
        var basarisizIds = new List<int>();

        foreach (var id in ids)
        {
            // Non-positive ids raise the failed count but are not added to failedIds. For example,
            // ids [0, 5] with no row for 5 give failed=2 and failedIds=[5].
            if (id <= 0)
            {
                basarisiz++;
                continue;
            }

            try
            {
                // Snapshot of the row before the update; Eski returns "" for a missing column or a
                // DB NULL.
                var oldRow = new Dictionary<string, object?>();
                string Eski(string kolon) =>
                    oldRow.TryGetValue(kolon, out var val) && val != null ? val.ToString() ?? "" : "";

                using (var cmd = new SqlCommand("SELECT * FROM CALDEVAN_istak WHERE id=@id", conn))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    // The reader is closed at the end of this block, which frees the connection
                    // for the UPDATE that follows.
                    using var rd = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                    if (await rd.ReadAsync().ConfigureAwait(false))
                    {
                        for (var k = 0; k < rd.FieldCount; k++)
                            oldRow[rd.GetName(k)] = rd.GetValue(k) == DBNull.Value ? null : rd.GetValue(k);
                    }
                }

                if (oldRow.Count == 0)
                {
                    basarisiz++;
                    basarisizIds.Add(id);
                    continue;
                }

                // When a field is absent from the payload, its old value is written back
                // unchanged.
                var yeniGuncelDurum = hasGuncelDurum ? guncelDurum : Eski("guncel_durum");
                var yeniSonuc = hasSonuc ? sonuc : Eski("sonuc");

                int n;
                // durum and islem_tarih are written on every pass, even when durum already equals
                // columnId.
                using (var cmd = new SqlCommand("UPDATE CALDEVAN_istak SET islem_tarih=GETDATE(), durum=@durum, guncel_durum=@gd, sonuc=@sonuc WHERE id=@id", conn))
                {
                    cmd.Parameters.AddWithValue("@durum", columnId);
                    cmd.Parameters.AddWithValue("@gd", yeniGuncelDurum);
                    cmd.Parameters.AddWithValue("@sonuc", yeniSonuc);
                    cmd.Parameters.AddWithValue("@id", id);
                    n = await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }

                // Zero affected rows, for example when the row vanished after the SELECT, counts
                // as a failure.
                if (n <= 0)
                {
                    basarisiz++;
                    basarisizIds.Add(id);
                    continue;
                }

                var log = "";
                // A NULL or non-numeric old durum becomes 0, so an old NULL with columnId 0 logs
                // nothing. With old 3 and new 5, the note reads "Eski Değer: 3 Yeni Değer: 5".
                int.TryParse(Eski("durum"), out var eskiDurum);
                if (eskiDurum != columnId)
                    log += $"Durum Değiştirildi. Eski Değer: {eskiDurum} Yeni Değer: {columnId}<br>";
                // Only fields supplied in the payload are compared. Values are HTML-encoded
                // because the notes are joined with <br>.
                if (hasGuncelDurum && Eski("guncel_durum") != guncelDurum)
                    log += $"Güncel Durum Değiştirildi. Eski Değer: {WebUtility.HtmlEncode(Eski("guncel_durum"))} Yeni Değer: {WebUtility.HtmlEncode(guncelDurum)}<br>";
                if (hasSonuc && Eski("sonuc") != sonuc)
                    log += $"Sonuç Değiştirildi. Eski Değer: {WebUtility.HtmlEncode(Eski("sonuc"))} Yeni Değer: {WebUtility.HtmlEncode(sonuc)}<br>";

                // With no difference no CALDEVAN_logs row is written, but ServisLogKaydetAsync
                // still runs.
                if (log != "")
                {
                    using var li = new SqlCommand(
                        "INSERT INTO CALDEVAN_logs (page, special_id, user_id, log, create_date) VALUES (@p,@sid,@uid,@l,GETDATE())",
                        conn);
                    li.Parameters.AddWithValue("@p", "teknik-servis");
                    li.Parameters.AddWithValue("@sid", id);
                    li.Parameters.AddWithValue("@uid", kullaniciId);
                    li.Parameters.AddWithValue("@l", log);
                    await li.ExecuteNonQueryAsync().ConfigureAwait(false);
                }

                // The before JSON holds every column of the row; the after JSON holds only id and
                // the three written fields.
                await ServisLogKaydetAsync(
                    conn,
                    id,
                    kullaniciId,
                    "TOPLU_DURUM_DEGISTIR",
                    JsonSerializer.Serialize(oldRow),
                    JsonSerializer.Serialize(new
                    {
                        id,
                        durum = columnId,
                        guncel_durum = yeniGuncelDurum,
                        sonuc = yeniSonuc
                    })).ConfigureAwait(false);

                basarili++;
            }
            catch
            {
                basarisiz++;
                basarisizIds.Add(id);
            }
        }

        // success needs at least one update. For example, 3 updated and 1 failed gives "3 servis
        // güncellendi, 1 başarısız". skipped, warnings and errors are always 0.
        return new
        {
            status = basarili > 0 ? "success" : "error",
            message = basarili > 0
                ? $"{basarili} servis güncellendi" + (basarisiz > 0 ? $", {basarisiz} başarısız" : "")
                : "Hiçbir servis güncellenemedi",
            updated = basarili,
            failed = basarisiz,
            failedIds = basarisizIds,
            skipped = 0,
            warnings = 0,
            errors = 0
        };
    }
}
