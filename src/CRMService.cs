/*
 * Runs the SQL Server reads and writes behind a CRM front end: tasks with labels, assignees,
 * comments and logs; sales targets in CALDEVAN_hedef_tanimlari; opportunity lookups and conversion
 * to activities; customer searches; and activity and visit lists. Most public methods open their
 * own SqlConnection from the stored connection string, run parameterized SQL and return anonymous
 * objects or lists typed as object for serialization. The multi-step writes (SaveTaskAsync,
 * BulkCreateTasksFromProjectsAsync, ConvertOpportunityToActivityAsync) open one connection and
 * transaction and pass both to GetOrCreateLabelIdAsync and LogWriteAsync, so labels and log rows
 * commit or roll back with the main write. Single-row updates call LogWriteAsync with no
 * connection, so it opens a separate one after the update has already been applied. Every target
 * method first calls EnsureHedefTablosuAsync, which uses a static flag and semaphore shared by all
 * instances so the table check runs once per process.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using System.Text.Json;

namespace alvatix
{
    /// <summary>
    /// Holds no open connection between calls; the only per-instance state is the connection
    /// string, and the target-table guard below is static.
    /// </summary>
    public class CRMService
    {
        /// <summary>
        /// Read by every method that builds a connection; LogWriteAsync also uses it when a caller
        /// passes no connection.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// The string is stored unchecked, so a null or malformed value only fails when a method
        /// builds or opens a connection.
        /// </summary>
        public CRMService(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Builds a WHERE clause from the optional "filters" object, runs one joined query and maps
        /// each row to a GorevItem; with no filters every task is returned, newest start date
        /// first.
        /// </summary>
        public async Task<object> GetTasksAsync(JsonElement payload)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();

            // Starting with an always-true condition lets each filter below append " AND ..."
            // without tracking whether it is the first condition.
            string whereExtra = "WHERE 1=1";
            // Only the date filter uses SQL parameters; the id filters are inlined as integer
            // text, so this list is the only parameter set added to the command.
            var dateParams = new List<SqlParameter>();
            // A missing "filters" property, or one whose arrays are empty, leaves the clause as
            // "WHERE 1=1" and applies no filtering.
            if (payload.TryGetProperty("filters", out var filters))
            {
                // Date Ranges
                if (filters.TryGetProperty("dateRanges", out var dateRanges) && dateRanges.ValueKind == JsonValueKind.Array && dateRanges.GetArrayLength() >= 2)
                {
                    // The first element gets " 00:00:00" and the second " 23:59:59", so both end
                    // days are covered in full; GetString throws if an element is not a JSON
                    // string or null, and elements after the second are ignored.
                    string d1 = dateRanges[0].GetString() + " 00:00:00";
                    string d2 = dateRanges[1].GetString() + " 23:59:59";
                    // A task matches when its start or its end falls inside the range. For a range
                    // of days 10 to 12, a task running from day 9 to day 13 has neither date
                    // inside and is left out.
                    whereExtra += " AND ((ilk_tarih BETWEEN @d1 AND @d2) OR (son_tarih BETWEEN @d1 AND @d2))";
                    dateParams.Add(new SqlParameter("@d1", d1));
                    dateParams.Add(new SqlParameter("@d2", d2));
                }
                // Assignees
                if (filters.TryGetProperty("assignees", out var assignees) && assignees.ValueKind == JsonValueKind.Array && assignees.GetArrayLength() > 0)
                {
                    // GetInt32 requires each element to be a JSON number that fits in an int,
                    // otherwise it throws, so the joined text holds only integers and commas;
                    // [3,7] becomes "3,7".
                    var ids = string.Join(",", Enumerable.Select(assignees.EnumerateArray(), x => x.GetInt32()));
                    // The IN subquery over the assignment table keeps a task once even when
                    // several of the listed users are assigned to it.
                    whereExtra += " AND g.id IN (select gorev_id from CALDEVAN_gorevler_calisan where k_id IN (" + ids + "))";
                }
                // Durumlar
                if (filters.TryGetProperty("durumlar", out var durumlar) && durumlar.ValueKind == JsonValueKind.Array && durumlar.GetArrayLength() > 0)
                {
                    // Same integer-only joining as the assignee filter, applied to status ids.
                    var ids = string.Join(",", Enumerable.Select(durumlar.EnumerateArray(), x => x.GetInt32()));
                    // Status ids are matched against ilerleme_durumu, the same column joined to
                    // CALDEVAN_gorev_durumlari in the query below.
                    whereExtra += " AND g.ilerleme_durumu IN (" + ids + ")";
                }
                // Labels
                if (filters.TryGetProperty("labels", out var labels) && labels.ValueKind == JsonValueKind.Array && labels.GetArrayLength() > 0)
                {
                    // Built the same way as the other id filters.
                    var ids = string.Join(",", Enumerable.Select(labels.EnumerateArray(), x => x.GetInt32()));
                    // The values sent under "labels" are matched against the proje column, not
                    // against any label1..label4 column.
                    whereExtra += " AND g.proje IN (" + ids + ")";
                }
            }

            // STUFF over FOR XML PATH('') joins assignee names as ", A, B" and strips the first
            // two characters, giving "A, B"; a task with no assignees gets NULL. The last comment
            // is the newest by tarih. If the customer row is missing, the whole musteri_ad
            // concatenation is NULL, while a NULL second title line is replaced by '' and only
            // leaves a trailing space.
            string query = $@"
                SELECT g.*, d.durum_adi, d.bgBadge as durum_renk, u.tamad as olusturan_ad,
                       c.cari_unvan1 + ' ' + ISNULL(c.cari_unvan2, '') as musteri_ad,
                       STUFF((SELECT ', ' + ku.tamad 
                              FROM CALDEVAN_gorevler_calisan gc 
                              JOIN CALDEVAN_kullanicilar ku ON ku.id = gc.k_id 
                              WHERE gc.gorev_id = g.id 
                              FOR XML PATH('')), 1, 2, '') as kisiler,
                       l1.label as label1_adi, l2.label as label2_adi,
                       (SELECT TOP 1 yorumlar FROM CALDEVAN_gorevler_yorum WHERE gorev_id = g.id ORDER BY tarih DESC) as son_yorum
                FROM CALDEVAN_gorevler g WITH (NOLOCK)
                LEFT JOIN CALDEVAN_gorev_durumlari d ON d.id = g.ilerleme_durumu
                LEFT JOIN CALDEVAN_kullanicilar u ON u.id = g.olusturan
                LEFT JOIN CARI_HESAPLAR c ON c.cari_kod = g.musteri
                LEFT JOIN CALDEVAN_gorevler_label1 l1 ON l1.id = g.label1
                LEFT JOIN CALDEVAN_gorevler_label2 l2 ON l2.id = g.label2
                {whereExtra} ORDER BY g.ilk_tarih DESC";

            // GorevItem instances are filled from the aliased columns of the query above.
            var list = new List<GorevItem>();
            using var cmd = new SqlCommand(query, conn);
            // AddRange of an empty array adds nothing, so without a date filter the command
            // carries no parameters.
            cmd.Parameters.AddRange(dateParams.ToArray());
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Calling ToString on a DBNull gives an empty string, so NULL columns arrive as ""
                // rather than null; date columns become text in the current culture's format.
                list.Add(new GorevItem
                {
                    id = Convert.ToInt32(reader["id"]),
                    ilk_tarih = reader["ilk_tarih"]?.ToString(),
                    son_tarih = reader["son_tarih"]?.ToString(),
                    gorev_adi = reader["gorev_adi"]?.ToString(),
                    termin_tarihi = reader["termin_tarihi"]?.ToString(),
                    talep_tarihi = reader["talep_tarihi"]?.ToString(),
                    olusturan = reader["olusturan_ad"]?.ToString(),
                    kisiler = reader["kisiler"]?.ToString(),
                    musteri = reader["musteri_ad"]?.ToString(),
                    durum = reader["durum_adi"]?.ToString(),
                    durum_renk = reader["durum_renk"]?.ToString(),
                    label1_adi = reader["label1_adi"]?.ToString(),
                    label2_adi = reader["label2_adi"]?.ToString(),
                    notlar = reader["notlar"]?.ToString(),
                    yorum = reader["son_yorum"]?.ToString()
                });
            }
            // Returns an empty list when nothing matches; the query is not paged.
            return list;
        }

        /// <summary>
        /// Loads one task with its label names, then runs three more queries on the same connection
        /// for assignee ids, comments and log entries, and wraps them in a success object; an
        /// unknown id gives the error object at the end.
        /// </summary>
        public async Task<object> GetTaskDetailsAsync(int id)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();

            string query = @"
                SELECT g.*, d.durum_adi, u.tamad as olusturan_ad,
                       c.cari_unvan1 + ' ' + ISNULL(c.cari_unvan2, '') as musteri_ad,
                       l1.label as l1, l2.label as l2, l3.label as l3, l4.label as l4
                FROM CALDEVAN_gorevler g
                LEFT JOIN CALDEVAN_gorev_durumlari d ON d.id = g.ilerleme_durumu
                LEFT JOIN CALDEVAN_kullanicilar u ON u.id = g.olusturan
                LEFT JOIN CARI_HESAPLAR c ON c.cari_kod = g.musteri
                LEFT JOIN CALDEVAN_gorevler_label1 l1 ON l1.id = g.label1
                LEFT JOIN CALDEVAN_gorevler_label2 l2 ON l2.id = g.label2
                LEFT JOIN CALDEVAN_gorevler_label3 l3 ON l3.id = g.label3
                LEFT JOIN CALDEVAN_gorevler_label4 l4 ON l4.id = g.label4
                WHERE g.id = @id";

            // The id is bound as a parameter and the WHERE matches the primary key, so at most one
            // row is read.
            using var cmd = new SqlCommand(query, conn);
            cmd.Parameters.AddWithValue("@id", id);
            using var reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                // Date and numeric columns are passed through as raw reader values, so a NULL
                // arrives as DBNull rather than a string; label and text fields go through
                // ToString and become "" when NULL.
                var gorev = new
                {
                    id = reader["id"],
                    title = reader["gorev_adi"]?.ToString(),
                    description = reader["notlar"]?.ToString(),
                    columnId = reader["ilerleme_durumu"],
                    priority = reader["oncelik"],
                    startDate = reader["ilk_tarih"],
                    dueDate = reader["son_tarih"],
                    talep_tarihi = reader["talep_tarihi"],
                    termin_tarihi = reader["termin_tarihi"],
                    label1 = reader["l1"]?.ToString(),
                    label2 = reader["l2"]?.ToString(),
                    label3 = reader["l3"]?.ToString(),
                    label4 = reader["l4"]?.ToString(),
                    musteri = reader["musteri"]?.ToString(),
                    musteri_ad = reader["musteri_ad"]?.ToString(),
                    proje = reader["proje"],
                    reporterId = reader["olusturan"],
                    zamanlama = reader["zamanlama"],
                    zamanlama_tarih = reader["zamanlama_tarih"]
                };
                // The reader has to be closed before the next ExecuteReaderAsync on the same
                // connection, because a connection without MARS allows only one open reader; the
                // using declaration alone would keep it open until the method returns.
                reader.Close();

                // Atananlar
                var assignees = new List<int>();
                // GetInt32 on column 0 expects a non-NULL integer k_id; each row adds one id, so a
                // user assigned twice appears twice.
                using var cmdA = new SqlCommand("SELECT k_id FROM CALDEVAN_gorevler_calisan WHERE gorev_id = @id", conn);
                cmdA.Parameters.AddWithValue("@id", id);
                using var readerA = await cmdA.ExecuteReaderAsync();
                while (await readerA.ReadAsync()) assignees.Add(readerA.GetInt32(0));
                readerA.Close();

                // Yorumlar
                var comments = new List<object>();
                // The inner JOIN drops comments whose kullanici_id has no matching user row; the
                // rest are ordered newest first.
                using var cmdC = new SqlCommand(@"
                    SELECT y.*, u.tamad, u.resim 
                    FROM CALDEVAN_gorevler_yorum y 
                    JOIN CALDEVAN_kullanicilar u ON u.id = y.kullanici_id 
                    WHERE y.gorev_id = @id ORDER BY y.tarih DESC", conn);
                cmdC.Parameters.AddWithValue("@id", id);
                using var readerC = await cmdC.ExecuteReaderAsync();
                while (await readerC.ReadAsync())
                {
                    comments.Add(new
                    {
                        id = readerC["id"],
                        message = readerC["yorumlar"]?.ToString(),
                        created_at = readerC["tarih"],
                        user = new
                        {
                            name = readerC["tamad"]?.ToString(),
                            image = readerC["resim"]?.ToString()
                        }
                    });
                }
                readerC.Close();

                // Loglar
                var logs = new List<object>();
                // Only rows written with page 'gorevler' and this task id are returned, which is
                // what LogWriteAsync records for the task methods in this class; the inner JOIN
                // again drops rows without a matching user.
                using var cmdL = new SqlCommand(@"
                    SELECT l.*, u.tamad 
                    FROM CALDEVAN_logs l 
                    JOIN CALDEVAN_kullanicilar u ON u.id = l.user_id 
                    WHERE l.special_id = @id AND l.page = 'gorevler' ORDER BY l.create_date DESC", conn);
                cmdL.Parameters.AddWithValue("@id", id);
                using var readerL = await cmdL.ExecuteReaderAsync();
                while (await readerL.ReadAsync())
                {
                    logs.Add(new
                    {
                        id = readerL["id"],
                        log = readerL["log"]?.ToString(),
                        create_date = readerL["create_date"],
                        user = new { name = readerL["tamad"]?.ToString() }
                    });
                }

                // The status field lets callers tell this shape apart from the error object
                // without checking for null.
                return new { status = "success", gorev, assignees, comments, logs };
            }

            // Reached only when the first query returns no row for the id.
            return new { status = "error", message = "Görev bulunamadı." };
        }

        /// <summary>
        /// Inserts a task when the payload id is missing, zero or not numeric, otherwise updates
        /// that row; label lookups, the task row, the assignee rewrite and the log entry all run in
        /// one transaction. Any exception rolls everything back and comes back as an error object
        /// instead of being thrown.
        /// </summary>
        public async Task<object> SaveTaskAsync(JsonElement payload, int currentUserId)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            // Every command below must be created with this transaction, because a command on a
            // connection with a pending local transaction throws unless it carries that
            // transaction.
            using var trans = conn.BeginTransaction();

            try
            {
                // GetProperty throws when "gorev" is absent; since this is inside the try, the
                // caller receives an error object after the rollback.
                var gorev = payload.GetProperty("gorev");
                int id = 0;
                // The id is accepted as a JSON number or a numeric string: "12" gives 12, while
                // "abc" leaves 0 and the payload is saved as a new task.
                if (gorev.TryGetProperty("id", out var idEl))
                {
                    if (idEl.ValueKind == JsonValueKind.Number) id = idEl.GetInt32();
                    else if (idEl.ValueKind == JsonValueKind.String && int.TryParse(idEl.GetString(), out int sid)) id = sid;
                }
                // Captured before the insert because id is overwritten with the new identity
                // further down; it picks the log text at the end.
                bool isNew = id == 0;

                // Label handlers
                int l1 = await GetOrCreateLabelIdAsync("CALDEVAN_gorevler_label1", gorev.TryGetProperty("label1", out var p1) ? p1.GetString() : null, conn, trans);
                int l2 = await GetOrCreateLabelIdAsync("CALDEVAN_gorevler_label2", gorev.TryGetProperty("label2", out var p2) ? p2.GetString() : null, conn, trans);
                int l3 = await GetOrCreateLabelIdAsync("CALDEVAN_gorevler_label3", gorev.TryGetProperty("label3", out var p3) ? p3.GetString() : null, conn, trans);
                int l4 = await GetOrCreateLabelIdAsync("CALDEVAN_gorevler_label4", gorev.TryGetProperty("label4", out var p4) ? p4.GetString() : null, conn, trans);

                // The INSERT ends with SELECT SCOPE_IDENTITY() so ExecuteScalarAsync returns the
                // new id. The UPDATE leaves olusturan and olusturulma_tarihi alone, so the creator
                // and creation time stay as first saved.
                string sql = id == 0 ? @"
                        INSERT INTO CALDEVAN_gorevler (
                            gorev_adi, notlar, ilerleme_durumu, oncelik, olusturan, musteri, proje,
                            label1, label2, label3, label4, zamanlama, zamanlama_tarih,
                            ilk_tarih, son_tarih, talep_tarihi, termin_tarihi, olusturulma_tarihi, guncelleme_tarihi
                        ) 
                        VALUES (
                            @title, @desc, @durum, @oncelik, @user, @musteri, @proje,
                            @l1, @l2, @l3, @l4, @yineleme, @yineleme_tarih,
                            @start, @end, @talep, @termin, GETDATE(), GETDATE()
                        );
                        SELECT SCOPE_IDENTITY();"
                        : @"
                        UPDATE CALDEVAN_gorevler SET 
                            gorev_adi=@title, notlar=@desc, ilerleme_durumu=@durum, 
                            oncelik=@oncelik, musteri=@musteri, proje=@proje,
                            label1=@l1, label2=@l2, label3=@l3, label4=@l4,
                            zamanlama=@yineleme, zamanlama_tarih=@yineleme_tarih,
                            ilk_tarih=@start, son_tarih=@end, talep_tarihi=@talep, termin_tarihi=@termin,
                            guncelleme_tarihi=GETDATE()
                        WHERE id=@id";

                using var cmd = new SqlCommand(sql, conn, trans);
                cmd.Parameters.AddWithValue("@id", id);
                // A missing title and a JSON null title both become "".
                cmd.Parameters.AddWithValue("@title", gorev.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "");
                cmd.Parameters.AddWithValue("@desc", gorev.TryGetProperty("description", out var d) ? d.GetString() ?? "" : "");
                // A number is used as is, a string goes through int.Parse, and a missing value or
                // JSON null gives 1; a non-numeric string such as "x" throws FormatException and
                // rolls the save back.
                cmd.Parameters.AddWithValue("@durum", gorev.TryGetProperty("columnId", out var c) ? (c.ValueKind == JsonValueKind.Number ? c.GetInt32() : int.Parse(c.GetString() ?? "1")) : 1);
                // Only a JSON number is read; a string such as "3" falls back to 2, the same
                // default as a missing value.
                cmd.Parameters.AddWithValue("@oncelik", gorev.TryGetProperty("priority", out var pr) ? (pr.ValueKind == JsonValueKind.Number ? pr.GetInt32() : 2) : 2);
                cmd.Parameters.AddWithValue("@user", currentUserId);
                // Missing or null becomes the text "0"; a number here makes GetString throw.
                cmd.Parameters.AddWithValue("@musteri", gorev.TryGetProperty("musteri", out var m) ? m.GetString() ?? "0" : "0");
                // Only a JSON number is read; anything else stores 0.
                cmd.Parameters.AddWithValue("@proje", gorev.TryGetProperty("proje", out var pj) ? (pj.ValueKind == JsonValueKind.Number ? pj.GetInt32() : 0) : 0);
                cmd.Parameters.AddWithValue("@l1", l1);
                cmd.Parameters.AddWithValue("@l2", l2);
                cmd.Parameters.AddWithValue("@l3", l3);
                cmd.Parameters.AddWithValue("@l4", l4);
                // The payload names yineleme and zamanlamaSuresi fill the zamanlama and
                // zamanlama_tarih columns. The object cast gives both branches one type so
                // DBNull.Value can be bound when the value is absent or null.
                cmd.Parameters.AddWithValue("@yineleme", gorev.TryGetProperty("yineleme", out var yin) ? (yin.ValueKind == JsonValueKind.Number ? yin.GetInt32() : 0) : 0);
                cmd.Parameters.AddWithValue("@yineleme_tarih", gorev.TryGetProperty("zamanlamaSuresi", out var yt) && yt.ValueKind != JsonValueKind.Null ? yt.GetDateTime() : (object)DBNull.Value);
                // GetDateTime accepts only ISO 8601 text and throws otherwise. A missing property
                // gets the defaults now, now plus one hour, now and now plus one day, but an
                // explicit JSON null throws and rolls the save back.
                cmd.Parameters.AddWithValue("@start", gorev.TryGetProperty("startDate", out var s) ? s.GetDateTime() : DateTime.Now);
                cmd.Parameters.AddWithValue("@end", gorev.TryGetProperty("dueDate", out var e) ? e.GetDateTime() : DateTime.Now.AddHours(1));
                cmd.Parameters.AddWithValue("@talep", gorev.TryGetProperty("talep_tarihi", out var tal) ? tal.GetDateTime() : DateTime.Now);
                cmd.Parameters.AddWithValue("@termin", gorev.TryGetProperty("termin_tarihi", out var ter) ? ter.GetDateTime() : DateTime.Now.AddDays(1));

                if (id == 0)
                {
                    // SCOPE_IDENTITY returns a decimal, so Convert.ToInt32 turns it into the id
                    // used for the assignee rows, the log entry and the response.
                    var result = await cmd.ExecuteScalarAsync();
                    id = Convert.ToInt32(result);
                }
                else
                {
                    await cmd.ExecuteNonQueryAsync();
                }

                // Assignees
                if (gorev.TryGetProperty("assigneeIds", out var ids) && ids.ValueKind == JsonValueKind.Array)
                {
                    // Deleting before inserting makes the array the complete new set; both steps
                    // share the transaction, so a failed insert restores the old rows on rollback.
                    var cmdDel = new SqlCommand("DELETE FROM CALDEVAN_gorevler_calisan WHERE gorev_id=@id", conn, trans);
                    cmdDel.Parameters.AddWithValue("@id", id);
                    await cmdDel.ExecuteNonQueryAsync();
                    foreach (var a in ids.EnumerateArray())
                    {
                        int proftId = 0;
                        // Elements may be plain numbers or objects with an "id"; other shapes keep
                        // 0.
                        if (a.ValueKind == JsonValueKind.Number) proftId = a.GetInt32();
                        else if (a.ValueKind == JsonValueKind.Object && a.TryGetProperty("id", out var pid)) proftId = pid.GetInt32();
                        // Ids of zero or below are skipped. Nothing removes duplicates, so an id
                        // listed twice is inserted twice.
                        if (proftId > 0)
                        {
                            var cmdIns = new SqlCommand("INSERT INTO CALDEVAN_gorevler_calisan (gorev_id, k_id) VALUES (@id, @kid)", conn, trans);
                            cmdIns.Parameters.AddWithValue("@id", id);
                            cmdIns.Parameters.AddWithValue("@kid", proftId);
                            await cmdIns.ExecuteNonQueryAsync();
                        }
                    }
                }

                // --- ENTEGRASYON: Log Kaydı ---
                // LogWriteAsync CALDEVAN_logs tablosuna kayıt atıyor. Bunu deadlock'a düşmemek için Transaction içinde yapıyoruz.
                await LogWriteAsync("gorevler", id, currentUserId, (isNew ? "Yeni görev oluşturuldu" : "Görev güncellendi") + ": " + (gorev.TryGetProperty("title", out var tl) ? tl.GetString() : ""), conn, trans);

                // Committed only after every step succeeded; the returned id is the new identity
                // for inserts and the payload id for updates.
                trans.Commit();
                return new { status = "success", message = "Görev başarıyla kaydedildi.", id = id };
            }
            catch (Exception ex)
            {
                // Undoes the label inserts, task row, assignee changes and log row together; only
                // the exception message is returned.
                trans.Rollback();
                return new { status = "error", message = ex.Message };
            }
        }

        /// <summary>
        /// Returns the id of an existing label with exactly this text, or inserts the text and
        /// returns the new identity; blank input returns 0 without touching the database. The table
        /// name is interpolated into the SQL, and SaveTaskAsync passes only its four fixed table
        /// names.
        /// </summary>
        private async Task<int> GetOrCreateLabelIdAsync(string table, string? label, SqlConnection conn, SqlTransaction trans)
        {
            // Null, empty and whitespace-only labels all map to 0, the value stored when a task
            // has no label.
            if (string.IsNullOrWhiteSpace(label)) return 0;

            var cmdSel = new SqlCommand($"SELECT id FROM {table} WHERE label = @l", conn, trans);
            cmdSel.Parameters.AddWithValue("@l", label);
            var res = await cmdSel.ExecuteScalarAsync();
            // A null scalar means no row matched. When several rows share the text, the first one
            // returned is used; the cast expects the id column to be an int.
            if (res != null) return (int)res;

            // The insert uses the same connection and transaction, so a rolled-back save also
            // removes labels it created.
            var cmdIns = new SqlCommand($"INSERT INTO {table} (label) VALUES (@l); SELECT SCOPE_IDENTITY();", conn, trans);
            cmdIns.Parameters.AddWithValue("@l", label);
            var newId = await cmdIns.ExecuteScalarAsync();
            // SCOPE_IDENTITY returns a decimal, so it is converted rather than cast.
            return Convert.ToInt32(newId);
        }

        /// <summary>
        /// Sets the status column and touches guncelleme_tarihi, then writes a log entry on a
        /// separate connection; the two writes are not in one transaction, and if the update throws
        /// no log is written.
        /// </summary>
        public async Task<object> UpdateTaskStatusAsync(int id, int statusId, int userId)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            string sql = "UPDATE CALDEVAN_gorevler SET ilerleme_durumu=@s, guncelleme_tarihi=GETDATE() WHERE id=@id";
            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@s", statusId);
            await cmd.ExecuteNonQueryAsync();

            // Passing null for connection and transaction makes LogWriteAsync open its own
            // connection; the message records the numeric status id, not its name.
            await LogWriteAsync("gorevler", id, userId, $"Görev durumu güncellendi: {statusId}", null, null);
            return new { status = "success" };
        }

        /// <summary>
        /// Same pattern as the status update, writing both start and end dates; no ordering between
        /// start and end is checked here.
        /// </summary>
        public async Task<object> UpdateTaskDatesAsync(int id, DateTime start, DateTime end, int userId)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            string sql = "UPDATE CALDEVAN_gorevler SET ilk_tarih=@s, son_tarih=@e, guncelleme_tarihi=GETDATE() WHERE id=@id";
            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@s", start);
            cmd.Parameters.AddWithValue("@e", end);
            await cmd.ExecuteNonQueryAsync();

            await LogWriteAsync("gorevler", id, userId, "Görev tarihleri güncellendi (Takvim).", null, null);
            return new { status = "success" };
        }

        /// <summary>
        /// Inserts one comment row stamped with the server time and writes no log entry. A null
        /// comment binds a null parameter value, which SQL Server reports as a missing parameter,
        /// so callers must pass a string.
        /// </summary>
        public async Task<object> SaveTaskCommentAsync(int taskId, int userId, string comment)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            string sql = "INSERT INTO CALDEVAN_gorevler_yorum (gorev_id, kullanici_id, tarih, yorumlar) VALUES (@tid, @uid, GETDATE(), @msg)";
            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@tid", taskId);
            cmd.Parameters.AddWithValue("@uid", userId);
            cmd.Parameters.AddWithValue("@msg", comment);
            await cmd.ExecuteNonQueryAsync();
            return new { status = "success", message = "Yorum başarıyla eklendi." };
        }


        /// <summary>
        /// Lists statuses in their sira order; ids are sent as strings while name and color become
        /// "" when NULL.
        /// </summary>
        public async Task<object> GetTaskStatusesAsync()
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            string sql = "SELECT id, durum_adi as name, bgBadge as color FROM CALDEVAN_gorev_durumlari ORDER BY sira";
            var list = new List<object>();
            using var cmd = new SqlCommand(sql, conn);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                list.Add(new { id = reader["id"].ToString(), name = reader["name"]?.ToString(), color = reader["color"]?.ToString() });
            }
            return list;
        }

        /// <summary>
        /// Maps hangisi to one of four fixed table names, and any other value falls back to label1,
        /// so only those names reach the interpolated SQL. The search is wrapped in % wildcards, so
        /// an empty or null search lists every label.
        /// </summary>
        public async Task<object> GetTaskLabelOptionsAsync(string hangisi, string search)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            string table = hangisi switch { "label1" => "CALDEVAN_gorevler_label1", "label2" => "CALDEVAN_gorevler_label2", "label3" => "CALDEVAN_gorevler_label3", "label4" => "CALDEVAN_gorevler_label4", _ => "CALDEVAN_gorevler_label1" };
            string sql = $"SELECT label FROM {table} WHERE label LIKE @s";
            var list = new List<string>();
            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@s", $"%{search}%");
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync()) list.Add(reader.GetString(0));
            return list;
        }

        /// <summary>
        /// Inserts one row into CALDEVAN_logs. With a null conn it opens and disposes its own
        /// connection; when a caller passes its open connection, it must also pass that
        /// connection's transaction, or the command throws.
        /// </summary>
        public async Task LogWriteAsync(string page, int specialId, int userId, string log, SqlConnection conn = null, SqlTransaction trans = null)
        {
            bool closeConn = false;
            // closeConn records that the connection was created here, so a caller's connection is
            // never disposed by this method.
            if (conn == null) { conn = new SqlConnection(_connectionString); await conn.OpenAsync(); closeConn = true; }
            string sql = "INSERT INTO CALDEVAN_logs (page, special_id, user_id, log, create_date) VALUES (@p, @sid, @uid, @l, GETDATE())";
            using var cmd = new SqlCommand(sql, conn, trans);
            cmd.Parameters.AddWithValue("@p", page);
            cmd.Parameters.AddWithValue("@sid", specialId);
            cmd.Parameters.AddWithValue("@uid", userId);
            cmd.Parameters.AddWithValue("@l", log);
            await cmd.ExecuteNonQueryAsync();
            if (closeConn) conn.Dispose();
        }

        /// <summary>
        /// Creates one task per project id inside a single transaction: status is the first status
        /// by sira, dates come from the project, the assignee is the project's first listed user or
        /// the caller, and each task gets a log entry. Ids with no project row are skipped, so the
        /// returned count can be lower than the input count; a repeated id creates a second task.
        /// </summary>
        public async Task<object> BulkCreateTasksFromProjectsAsync(List<int> projectIds, int currentUserId)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            using var trans = conn.BeginTransaction();
            try
            {
                int successCount = 0;
                var createdTasks = new List<object>();
                // Used only when the status table is empty, since the query below otherwise
                // overrides it.
                int defaultStatus = 1;

                // TOP 1 ordered by sira picks the lowest-ordered status; with the seed data from
                // EnsureCrmTablesExistAsync that is the row with sira 1.
                using var cmdStatus = new SqlCommand("SELECT TOP 1 id FROM CALDEVAN_gorev_durumlari ORDER BY sira", conn, trans);
                var sObj = await cmdStatus.ExecuteScalarAsync();
                if (sObj != null) defaultStatus = Convert.ToInt32(sObj);

                foreach (var projectId in projectIds)
                {
                    using var cmdProject = new SqlCommand("SELECT proje_adi, musteri, baslangic_tarihi, bitis_tarihi FROM CALDEVAN_projeler_v2 WHERE id = @id", conn, trans);
                    cmdProject.Parameters.AddWithValue("@id", projectId);
                    // The reader has to be closed in both branches before the next command on this
                    // connection, because the connection allows only one open reader.
                    using var readerP = await cmdProject.ExecuteReaderAsync();
                    if (await readerP.ReadAsync())
                    {
                        string title = readerP["proje_adi"]?.ToString() ?? "Yeni Görev";
                        string musteri = readerP["musteri"]?.ToString() ?? "0";
                        // A NULL start date becomes now and a NULL end date now plus one hour, so
                        // every created task has both dates.
                        DateTime start = readerP["baslangic_tarihi"] != DBNull.Value ? Convert.ToDateTime(readerP["baslangic_tarihi"]) : DateTime.Now;
                        DateTime end = readerP["bitis_tarihi"] != DBNull.Value ? Convert.ToDateTime(readerP["bitis_tarihi"]) : DateTime.Now.AddHours(1);
                        readerP.Close();

                        // Notes are empty, priority is the literal 2, and the request and deadline
                        // dates reuse the project's start and end dates.
                        string sqlIns = @"
                            INSERT INTO CALDEVAN_gorevler (
                                gorev_adi, notlar, ilerleme_durumu, oncelik, olusturan, musteri, proje,
                                olusturulma_tarihi, guncelleme_tarihi, ilk_tarih, son_tarih, talep_tarihi, termin_tarihi
                            ) 
                            VALUES (
                                @title, '', @durum, 2, @user, @musteri, @proje,
                                GETDATE(), GETDATE(), @start, @end, @start, @end
                            );
                            SELECT SCOPE_IDENTITY();";

                        using var cmdIns = new SqlCommand(sqlIns, conn, trans);
                        cmdIns.Parameters.AddWithValue("@title", title);
                        cmdIns.Parameters.AddWithValue("@durum", defaultStatus);
                        cmdIns.Parameters.AddWithValue("@user", currentUserId);
                        cmdIns.Parameters.AddWithValue("@musteri", musteri);
                        cmdIns.Parameters.AddWithValue("@proje", projectId);
                        cmdIns.Parameters.AddWithValue("@start", start);
                        cmdIns.Parameters.AddWithValue("@end", end);

                        var result = await cmdIns.ExecuteScalarAsync();
                        int taskId = Convert.ToInt32(result);

                        // TOP 1 with no ORDER BY means the query does not define which project
                        // user is chosen when there are several.
                        using var cmdCalisan = new SqlCommand("SELECT TOP 1 kullanici_id FROM CALDEVAN_projeler_kullanici WHERE proje_id = @pid", conn, trans);
                        cmdCalisan.Parameters.AddWithValue("@pid", projectId);
                        var calisanObj = await cmdCalisan.ExecuteScalarAsync();
                        // No row gives a null scalar, so the task is assigned to the user who ran
                        // the bulk creation.
                        int assignedUser = calisanObj != null ? Convert.ToInt32(calisanObj) : currentUserId;

                        using var cmdInsCalisan = new SqlCommand("INSERT INTO CALDEVAN_gorevler_calisan (gorev_id, k_id) VALUES (@tid, @kid)", conn, trans);
                        cmdInsCalisan.Parameters.AddWithValue("@tid", taskId);
                        cmdInsCalisan.Parameters.AddWithValue("@kid", assignedUser);
                        await cmdInsCalisan.ExecuteNonQueryAsync();

                        // The log entry shares the transaction, so a rollback also removes the log
                        // rows of earlier tasks in the loop.
                        await LogWriteAsync("gorevler", taskId, currentUserId, title + " - Toplu görev oluşturma ile oluşturuldu", conn, trans);
                        createdTasks.Add(new { id = taskId, projectId = projectId, title = title });
                        successCount++;
                    }
                    else
                    {
                        readerP.Close();
                    }
                }

                // One commit for the whole loop: a failure on any project rolls back every task
                // created before it, and the error object is returned instead.
                trans.Commit();
                return new { status = "success", message = $"{successCount} adet görev oluşturuldu.", data = createdTasks };
            }
            catch (Exception ex)
            {
                trans.Rollback();
                return new { status = "error", message = ex.Message };
            }
        }
        /// <summary>
        /// Static, so one check covers every instance in the process; volatile so the unlocked read
        /// in EnsureHedefTablosuAsync sees a value set on another thread.
        /// </summary>
        private static volatile bool _hedefEnsured = false;
        /// <summary>
        /// A SemaphoreSlim with one slot serves as an async lock, since a lock statement cannot
        /// contain await.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim _hedefGate = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// Hedef modülü hiç eklenmediğinde CALDEVAN_hedef_tanimlari tablosu SQL Server'da
        /// hiç yok; bu yüzden GetHedefListAsync/SaveHedefAsync/... "Geçersiz nesne adı"
        /// hatasıyla hiç kayıt gösteremiyordu. Tablo o anda yoksa kanonik şemayla
        /// oluşturur — varsa dokunulmaz. Sadece ilk çağrıda kontrol eder.
        /// </summary>
        private async Task EnsureHedefTablosuAsync(SqlConnection conn)
        {
            // Fast path: once set, later calls skip the semaphore and the database round trip.
            if (_hedefEnsured) return;
            // Released in the finally block, so an exception cannot leave the gate held.
            await _hedefGate.WaitAsync().ConfigureAwait(false);
            // The catch also sets the flag, so the creation is tried at most once per process even
            // when it fails; later calls then query the table directly.
            try
            {
                // Checked again after waiting, because another caller may have finished the
                // creation while this one was blocked.
                if (_hedefEnsured) return;
                const string sql = @"
                    IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'CALDEVAN_hedef_tanimlari')
                    BEGIN
                        CREATE TABLE CALDEVAN_hedef_tanimlari (
                            id           INT IDENTITY(1,1) PRIMARY KEY,
                            adi          NVARCHAR(255)  NULL,
                            hedef        DECIMAL(18,4)  NULL,
                            plasiyer     NVARCHAR(50)   NULL,
                            plasiyer_adi NVARCHAR(255)  NULL,
                            hedefyili    INT            NULL,
                            hedefdonemi  INT            NULL,
                            urun_grubu   NVARCHAR(50)   NULL
                        );
                    END";
                // Cancels the CREATE after 15 seconds; the cancellation exception lands in the
                // catch, which still marks the check done.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
                using var cmd = new SqlCommand(sql, conn);
                await cmd.ExecuteNonQueryAsync(cts.Token).ConfigureAwait(false);
                _hedefEnsured = true;
            }
            catch { _hedefEnsured = true; }
            finally { _hedefGate.Release(); }
        }

        /// <summary>
        /// Lists every target in id order, joined to the personnel and product-group tables so each
        /// row carries display strings next to the raw codes.
        /// </summary>
        public async Task<object> GetHedefListAsync()
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            await EnsureHedefTablosuAsync(conn).ConfigureAwait(false);

            // Scalar subquery'ler yerine JOIN'ler kullanılıyor.
            string sql = @"
                SELECT h.id, h.adi, h.hedef, h.plasiyer, h.plasiyer_adi, h.hedefyili, h.hedefdonemi, h.urun_grubu,
                       p.cari_per_adi, p.cari_per_soyadi,
                       s.san_isim
                FROM CALDEVAN_hedef_tanimlari h WITH (NOLOCK)
                LEFT JOIN CARI_PERSONEL_TANIMLARI p WITH (NOLOCK) ON p.cari_per_kod = h.plasiyer
                LEFT JOIN STOK_ANA_GRUPLARI s WITH (NOLOCK) ON s.san_kod = h.urun_grubu
                ORDER BY h.id ASC";

            var list = new List<object>();
            using var cmd = new SqlCommand(sql, conn);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Each DBNull becomes "" here so the string concatenations below never see a
                // DBNull.
                string talep = reader["plasiyer"] != DBNull.Value ? reader["plasiyer"].ToString() ?? "" : "";
                string tAd   = reader["cari_per_adi"]   != DBNull.Value ? reader["cari_per_adi"].ToString()   ?? "" : "";
                string tSoy  = reader["cari_per_soyadi"] != DBNull.Value ? reader["cari_per_soyadi"].ToString() ?? "" : "";
                string ug    = reader["urun_grubu"] != DBNull.Value ? reader["urun_grubu"].ToString() ?? "" : "";
                string sAd   = reader["san_isim"]   != DBNull.Value ? reader["san_isim"].ToString()   ?? "" : "";

                // Nullable columns map DBNull to a real null so the serialized field is null
                // rather than an empty object.
                list.Add(new
                {
                    id            = reader["id"] == DBNull.Value ? (object?)null : reader["id"],
                    adi           = reader["adi"] == DBNull.Value ? (string?)null : reader["adi"].ToString(),
                    hedef         = reader["hedef"] == DBNull.Value ? (object?)null : reader["hedef"],
                    cariTemsilci  = (talep + "-" + tAd + " " + tSoy).Trim(),
                    cariTemsilciKodu = talep,
                    durum1        = reader["plasiyer_adi"] == DBNull.Value ? (string?)null : reader["plasiyer_adi"].ToString(),
                    hedefYili     = reader["hedefyili"] == DBNull.Value ? (object?)null : reader["hedefyili"],
                    hedef_donem   = reader["hedefdonemi"] == DBNull.Value ? (object?)null : reader["hedefdonemi"],
                    urunGrubu     = (ug + "-" + sAd).Trim(),
                    anaGrupKodu   = ug
                });
            }
            return list;
        }

        // Hedef payload'unda alanlar bazen string bazen JSON number olarak geliyor
        // (ör. hedefTutar:5000000, hedefYili:2026) — üçünü de güvenle çöz.
        private static string HedefStr(System.Text.Json.JsonElement el, string prop)
        {
            // A missing property and a JSON null or undefined value all give "".
            if (!el.TryGetProperty(prop, out var v)) return "";
            if (v.ValueKind == JsonValueKind.String) return v.GetString() ?? "";
            if (v.ValueKind == JsonValueKind.Null || v.ValueKind == JsonValueKind.Undefined) return "";
            // Any other kind returns its raw JSON text, so 5000000 becomes "5000000" and true
            // becomes "true".
            return v.ToString();
        }
        private static int HedefInt(System.Text.Json.JsonElement el, string prop)
        {
            if (!el.TryGetProperty(prop, out var v)) return 0;
            // A number that fits in an int is returned directly; otherwise the double is cast,
            // which drops the fraction, so 2026.7 gives 2026.
            if (v.ValueKind == JsonValueKind.Number) return v.TryGetInt32(out var n) ? n : (int)v.GetDouble();
            // Strings are parsed with NumberStyles.Any and the invariant culture, so "2,026" gives
            // 2026; anything that fails to parse, including booleans and objects, returns 0.
            if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var n2)) return n2;
            return 0;
        }
        private static double HedefNum(System.Text.Json.JsonElement el, string prop)
        {
            if (!el.TryGetProperty(prop, out var v)) return 0;
            // Numbers are read as double, so a value such as 5000000 arrives unchanged.
            if (v.ValueKind == JsonValueKind.Number) return v.GetDouble();
            // Invariant parsing treats '.' as the decimal point and ',' as a group separator:
            // "5,000,000" gives 5000000, while "5.000.000" fails and gives 0.
            if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d)) return d;
            return 0;
        }

        // Kod alanı düz string ya da nesne olarak gelebilir; nesne geldiğinde
        // literal JSON yerine aynı adlı iç alan okunur.
        private static string HedefIcKod(System.Text.Json.JsonElement gen, string prop)
        {
            // A plain string is used as is; for an object, the property of the same name inside it
            // is read, so {"anaGrupKodu":{"anaGrupKodu":"10"}} yields "10". Any other kind returns
            // "".
            if (!gen.TryGetProperty(prop, out var v)) return "";
            if (v.ValueKind == System.Text.Json.JsonValueKind.String) return v.GetString() ?? "";
            if (v.ValueKind == System.Text.Json.JsonValueKind.Object) return HedefStr(v, prop);
            return "";
        }

        /// <summary>
        /// Validates the payload shape before opening a connection, rejects a target whose
        /// representative, year, period and product group match an existing row, then inserts and
        /// returns the new id.
        /// </summary>
        public async Task<object> SaveHedefAsync(System.Text.Json.JsonElement payload)
        {
            if (!payload.TryGetProperty("genelBilgiler", out var gen))
                return new { status = "error", message = "genelBilgiler alanı bulunamadı." };

            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            await EnsureHedefTablosuAsync(conn).ConfigureAwait(false);

            // Missing codes become "" and missing year or period 0; these defaults take part in
            // the duplicate check like any other value.
            string plasiyer   = HedefIcKod(gen, "cariTemsilciKodu");
            string urunGrubu  = HedefIcKod(gen, "anaGrupKodu");
            int    yil        = HedefInt(gen, "hedefYili");
            int    donem      = HedefInt(gen, "hedef_donem");
            string adi        = HedefStr(gen, "grupIsmi");
            double hedef      = HedefNum(gen, "hedefTutar");

            // Aynı dönem + plasiyer + ürün grubu zaten varsa engelle
            using var cmdCheck = new SqlCommand(@"SELECT COUNT(*) FROM CALDEVAN_hedef_tanimlari WITH (NOLOCK) WHERE plasiyer=@p AND hedefyili=@y AND hedefdonemi=@d AND urun_grubu=@u", conn);
            cmdCheck.Parameters.AddWithValue("@p", plasiyer);
            cmdCheck.Parameters.AddWithValue("@y", yil);
            cmdCheck.Parameters.AddWithValue("@d", donem);
            cmdCheck.Parameters.AddWithValue("@u", urunGrubu);
            if (Convert.ToInt32(await cmdCheck.ExecuteScalarAsync()) > 0)
                return new { status = "error", message = "Bu dönem, plasiyer kodu ve ürün grubu ile daha önce tanımlı bir hedef bulunmaktadır. Dönem, yıl yada ürün grubu değiştirebilirsiniz." };

            // plasiyer_adi is always written as ''; the CAST makes the scalar an INT instead of
            // the decimal SCOPE_IDENTITY returns.
            string sql = @"INSERT INTO CALDEVAN_hedef_tanimlari (adi, hedef, plasiyer, plasiyer_adi, hedefyili, hedefdonemi, urun_grubu)
                              VALUES (@adi, @hedef, @p, '', @y, @d, @u);
                              SELECT CAST(SCOPE_IDENTITY() AS INT);";
            using var cmdIns = new SqlCommand(sql, conn);
            cmdIns.Parameters.AddWithValue("@adi",   adi);
            cmdIns.Parameters.AddWithValue("@hedef", hedef);
            cmdIns.Parameters.AddWithValue("@p",     plasiyer);
            cmdIns.Parameters.AddWithValue("@y",     yil);
            cmdIns.Parameters.AddWithValue("@d",     donem);
            cmdIns.Parameters.AddWithValue("@u",     urunGrubu);

            var newId = await cmdIns.ExecuteScalarAsync();
            // A null or DBNull scalar is reported as id 0.
            return new { status = "success", message = "Hedef Tanımı Eklendi", id = newId == null || newId == DBNull.Value ? 0 : Convert.ToInt32(newId) };
        }

        /// <summary>
        /// Rewrites every field of the target whose id comes from grupId; a missing or non-positive
        /// id is rejected before any connection is opened.
        /// </summary>
        public async Task<object> UpdateHedefAsync(System.Text.Json.JsonElement payload)
        {
            if (!payload.TryGetProperty("genelBilgiler", out var gen))
                return new { status = "error", message = "genelBilgiler alanı bulunamadı." };

            // HedefInt accepts both 12 and "12", and a missing grupId gives 0, which the check
            // below rejects.
            int id = HedefInt(gen, "grupId");
            if (id <= 0)
                return new { status = "error", message = "Güncellenecek hedef id'si bulunamadı." };

            string plasiyer  = HedefIcKod(gen, "cariTemsilciKodu");
            string urunGrubu = HedefIcKod(gen, "anaGrupKodu");
            int    yil       = HedefInt(gen, "hedefYili");
            int    donem     = HedefInt(gen, "hedef_donem");

            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            await EnsureHedefTablosuAsync(conn).ConfigureAwait(false);

            string sql = @"UPDATE CALDEVAN_hedef_tanimlari SET
                               adi=@adi, hedef=@hedef, plasiyer=@p, plasiyer_adi='',
                               hedefyili=@y, hedefdonemi=@d, urun_grubu=@u
                           WHERE id=@id";
            using var cmd = new SqlCommand(sql, conn);
            // Name and amount are read straight from the payload with the same helpers
            // SaveHedefAsync uses.
            cmd.Parameters.AddWithValue("@adi",   HedefStr(gen, "grupIsmi"));
            cmd.Parameters.AddWithValue("@hedef", HedefNum(gen, "hedefTutar"));
            cmd.Parameters.AddWithValue("@p",     plasiyer);
            cmd.Parameters.AddWithValue("@y",     yil);
            cmd.Parameters.AddWithValue("@d",     donem);
            cmd.Parameters.AddWithValue("@u",     urunGrubu);
            cmd.Parameters.AddWithValue("@id",    id);

            // Zero affected rows means no target has this id, and the error response is returned.
            int r = await cmd.ExecuteNonQueryAsync();
            return r > 0
                ? new { status = "success", message = "Hedef Tanımı Güncellendi" }
                : new { status = "error",   message = "Güncelleme Sırasında Bir Hata Oluştu!" };
        }

        /// <summary>
        /// Returns one target shaped with the same field names SaveHedefAsync and UpdateHedefAsync
        /// read, so the result can be edited and sent back; ISNULL fills 0 or '' for NULL columns.
        /// An unknown id returns null.
        /// </summary>
        public async Task<object> GetHedefAsync(int id)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            await EnsureHedefTablosuAsync(conn).ConfigureAwait(false);

            // JS getGenelBilgiler ile aynı şema: hedefYili, grupIsmi, hedefTutar, hedef_donem
            string sql = @"
                SELECT TOP 1
                    id                       AS grupId,
                    ISNULL(hedefyili, 0)     AS hedefYili,
                    ISNULL(hedefdonemi, 0)   AS hedef_donem,
                    ISNULL(adi, '')          AS grupIsmi,
                    ISNULL(hedef, 0)         AS hedefTutar,
                    ISNULL(plasiyer, '')     AS cariTemsilciKodu,
                    ISNULL(urun_grubu, '')   AS anaGrupKodu
                FROM CALDEVAN_hedef_tanimlari WITH (NOLOCK)
                WHERE id = @id";
            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@id", id);
            using var reader = await cmd.ExecuteReaderAsync();
            // The null-forgiving null is the not-found result, so callers must handle null rather
            // than an error object.
            if (!await reader.ReadAsync()) return null!;
            return new
            {
                grupId           = reader["grupId"],
                hedefYili        = reader["hedefYili"],
                hedef_donem      = reader["hedef_donem"],
                grupIsmi         = reader["grupIsmi"]?.ToString(),
                hedefTutar       = reader["hedefTutar"],
                cariTemsilciKodu = reader["cariTemsilciKodu"]?.ToString(),
                anaGrupKodu      = reader["anaGrupKodu"]?.ToString()
            };
        }

        /// <summary>
        /// Deletes by id; zero affected rows, as with an unknown id, returns the error object.
        /// </summary>
        public async Task<object> DeleteHedefAsync(int id)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            await EnsureHedefTablosuAsync(conn).ConfigureAwait(false);
            using var cmd = new SqlCommand("DELETE FROM CALDEVAN_hedef_tanimlari WHERE id = @id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            int r = await cmd.ExecuteNonQueryAsync();
            return r > 0
                ? new { status = "success", message = "Hedef Tanımı silindi" }
                : new { status = "error",   message = "silme işlemi Sırasında Bir Hata Oluştu!" };
        }

        /// <summary>
        /// Pages through customers 20 at a time ordered by code, matching the search anywhere in
        /// the code or either title line; a negative offset is rejected by SQL Server.
        /// </summary>
        public async Task<object> GetMusterilerAsync(string search, int offset = 0)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            string where = "WHERE (cari_kod LIKE @s OR cari_unvan1 LIKE @s OR cari_unvan2 LIKE @s)";
            string sql = $"SELECT cari_kod, cari_unvan1, cari_unvan2 FROM CARI_HESAPLAR {where} ORDER BY cari_kod OFFSET @o ROWS FETCH NEXT 20 ROWS ONLY";
            var list = new List<object>();
            using var cmd = new SqlCommand(sql, conn);
            // An empty search gives "%%", which matches every row whose searched columns are not
            // all NULL.
            cmd.Parameters.AddWithValue("@s", $"%{search}%");
            cmd.Parameters.AddWithValue("@o", offset);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // The second title line is appended with a space only when it is non-empty, so
                // title "A" with "B" gives "A B" and display_name "code - A B".
                string label = reader["cari_unvan1"]?.ToString() ?? "";
                if (!string.IsNullOrEmpty(reader["cari_unvan2"]?.ToString()))
                    label = label + " " + reader["cari_unvan2"]?.ToString();
                list.Add(new { id = reader["cari_kod"]?.ToString(), text = label, cari_kod = reader["cari_kod"]?.ToString(), display_name = $"{reader["cari_kod"]} - {label}" });
            }
            return list;
        }

        /// <summary>
        /// Same update as UpdateTaskStatusAsync, but no user id is passed in, so the log row is
        /// written under user id 1.
        /// </summary>
        public async Task<object> SaveTaskStatusUpdateAsync(int id, int newStatusId)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            string sql = "UPDATE CALDEVAN_gorevler SET ilerleme_durumu=@status, guncelleme_tarihi=GETDATE() WHERE id=@id";
            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@status", newStatusId);
            await cmd.ExecuteNonQueryAsync();

            await LogWriteAsync("gorevler", id, 1, $"Görev durumu {newStatusId} olarak güncellendi (Sürükle-Bırak).", null, null);
            return new { status = "success" };
        }

        /// <summary>
        /// Creates one separate task per entry in assigneeIds by calling SaveSingleTaskForBulkAsync
        /// for each. There is no shared transaction, so tasks created before a failure stay stored
        /// and the exception reaches the caller.
        /// </summary>
        public async Task<object> TopluGorevKaydetAsync(JsonElement payload)
        {
            var results = new List<object>();
            var gorev = payload.GetProperty("gorev");
            // GetProperty throws when "gorev" or "assigneeIds" is missing, before any task is
            // written.
            var assigneeIds = gorev.GetProperty("assigneeIds").EnumerateArray();

            foreach (var a in assigneeIds)
            {
                // An object element supplies its "id"; any other element must be a JSON number, or
                // GetInt32 throws.
                int assigneeId = a.ValueKind == JsonValueKind.Object && a.TryGetProperty("id", out var pr) ? pr.GetInt32() : a.GetInt32();
                var singleRes = await SaveSingleTaskForBulkAsync(payload, assigneeId);
                results.Add(singleRes);
            }
            return new { status = "success", count = results.Count, details = results };
        }

        /// <summary>
        /// Inserts one task and its single assignment on a fresh connection without a transaction,
        /// returning the new task id with the assignee id.
        /// </summary>
        private async Task<object> SaveSingleTaskForBulkAsync(JsonElement payload, int assigneeId)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            var gorev = payload.GetProperty("gorev");
            string sql = @"
                INSERT INTO CALDEVAN_gorevler (gorev_adi, notlar, ilerleme_durumu, oncelik, olusturan, ilk_tarih, son_tarih, olusturulma_tarihi, musteri) 
                VALUES (@title, @desc, ISNULL((SELECT TOP 1 id FROM CALDEVAN_gorev_durumlari ORDER BY sira), @durum), @oncelik, @user, @start, @end, GETDATE(), @musteri);
                SELECT SCOPE_IDENTITY();";
            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@title", gorev.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "");
            cmd.Parameters.AddWithValue("@desc", gorev.TryGetProperty("description", out var d) ? d.GetString() ?? "" : "");
            cmd.Parameters.AddWithValue("@durum", 1);
            cmd.Parameters.AddWithValue("@oncelik", 1);
            // The creator is the payload's reporterId, which must be a JSON number, or 1 when
            // absent; dates are now and now plus one day.
            cmd.Parameters.AddWithValue("@user", gorev.TryGetProperty("reporterId", out var r) ? r.GetInt32() : 1);
            cmd.Parameters.AddWithValue("@start", DateTime.Now);
            cmd.Parameters.AddWithValue("@end", DateTime.Now.AddDays(1));
            cmd.Parameters.AddWithValue("@musteri", gorev.TryGetProperty("musteri", out var m) ? m.GetString() : "");

            // SCOPE_IDENTITY in the same batch returns this insert's id, which links the
            // assignment row below.
            var newId = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            var cmdA = new SqlCommand("INSERT INTO CALDEVAN_gorevler_calisan (gorev_id, k_id) VALUES (@id, @kid)", conn);
            cmdA.Parameters.AddWithValue("@id", newId);
            cmdA.Parameters.AddWithValue("@kid", assigneeId);
            await cmdA.ExecuteNonQueryAsync();

            return new { gorev_id = newId, assignee_id = assigneeId };
        }

        /// <summary>
        /// Stores a comment on an opportunity and logs it; every failure, including a missing
        /// cardId or content, comes back as an error object rather than an exception.
        /// </summary>
        public async Task<object> SaveOpportunityCommentAsync(JsonElement payload, int userId)
        {
            try
            {
                var yorum = payload.GetProperty("yorum");
                // cardId must be a JSON number, and content must be a string or null.
                int cardId = yorum.GetProperty("cardId").GetInt32();
                string content = yorum.GetProperty("content").GetString() ?? "";

                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync();
                string sql = "INSERT INTO CALDEVAN_firsatlar_yorum (firsat_id, kullanici_id, tarih, yorumlar) VALUES (@fid, @uid, GETDATE(), @txt); SELECT SCOPE_IDENTITY();";
                using var cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@fid", cardId);
                cmd.Parameters.AddWithValue("@uid", userId);
                cmd.Parameters.AddWithValue("@txt", content);

                int id = Convert.ToInt32(await cmd.ExecuteScalarAsync());
                // Logged under page "firsatlar" with the opportunity id, on its own connection.
                await LogWriteAsync("firsatlar", cardId, userId, "Fırsata yorum yapıldı.", null, null);
                return new { status = "success", id };
            }
            catch (Exception ex) { return new { status = "error", message = ex.Message }; }
        }

        /// <summary>
        /// Searches customers when musteriTipi is "1" (the default) and the ADAY_CARI_HESAPLAR
        /// table for any other value, 20 rows per page. Both queries alias their columns to id,
        /// cari_kod and ad so the row mapping below is shared.
        /// </summary>
        public async Task<object> GetOpportunityMusterilerAsync(JsonElement payload)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            // musteriTipi must be a JSON string; sending 1 as a number makes GetString throw.
            string mtip = payload.TryGetProperty("musteriTipi", out var tip) ? (tip.GetString() ?? "1") : "1";
            string search = payload.TryGetProperty("searchValue", out var s) ? (s.GetString() ?? "") : "";
            // offset must be a JSON number when present.
            int offset = payload.TryGetProperty("offset", out var o) ? o.GetInt32() : 0;

            string sql;
            if (mtip == "1") // Müşteriler
            {
                sql = @"
                    SELECT cari_Guid AS id, cari_kod, cari_unvan1 as ad 
                    FROM CARI_HESAPLAR WITH (NOLOCK)
                    WHERE (cari_unvan1 LIKE @search OR cari_kod LIKE @search)
                    ORDER BY cari_kod OFFSET @offset ROWS FETCH NEXT 20 ROWS ONLY";
            }
            else // Adaylar
            {
                sql = @"
                    SELECT adaycr_Guid AS id, adaycr_kod as cari_kod, adaycr_unvan1 as ad 
                    FROM ADAY_CARI_HESAPLAR WITH (NOLOCK)
                    WHERE (adaycr_unvan1 LIKE @search OR adaycr_kod LIKE @search)
                    ORDER BY adaycr_kod OFFSET @offset ROWS FETCH NEXT 20 ROWS ONLY";
            }

            var list = new List<object>();
            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@search", $"%{search}%");
            cmd.Parameters.AddWithValue("@offset", offset);

            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                string kod = reader["cari_kod"]?.ToString() ?? "";
                string ad = reader["ad"]?.ToString() ?? "";
                list.Add(new { id = reader["id"], text = ad, cari_kod = kod, display_name = kod + " - " + ad });
            }
            return list;
        }

        /// <summary>
        /// Collects contact names for one account from the contact table for its type, plus names
        /// already used in opportunities for that code, and returns them de-duplicated and sorted.
        /// </summary>
        public async Task<object> GetOpportunityKontaklarAsync(JsonElement payload)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            string mtip = payload.TryGetProperty("musteri_tipi", out var tip) ? (tip.GetString() ?? "1") : "1";
            string kod = payload.TryGetProperty("musteri_kodu", out var k) ? (k.GetString() ?? "") : "";

            // The HashSet drops exact repeats only; names differing in case or spacing inside stay
            // separate entries.
            var kontaklar = new HashSet<string>();
            string sql = mtip == "1"
                ? "SELECT mye_isim + ' ' + mye_soyisim as ad FROM CARI_HESAP_YETKILILERI WHERE mye_cari_kod = @kod"
                : "SELECT acy_isim + ' ' + acy_soyisim as ad FROM ADAY_CARI_YETKILILER WHERE acy_aday_kod = @kod";

            using (var cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@kod", kod);
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // When either name part is NULL, the SQL concatenation is NULL, so the row is
                    // skipped here as empty.
                    var ad = reader["ad"]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(ad)) kontaklar.Add(ad);
                }
            }

            // Firsatlar tablosundaki standart kullanılmış haller
            string sqlF = "SELECT DISTINCT musteri_yetkilisi FROM CALDEVAN_firsatlar WHERE musteri_kod = @kod AND musteri_yetkilisi IS NOT NULL AND musteri_yetkilisi <> ''";
            // This second query filters only by code, not by customer type, so entries saved for
            // either type under the same code are merged in.
            using (var cmd = new SqlCommand(sqlF, conn))
            {
                cmd.Parameters.AddWithValue("@kod", kod);
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var ks = reader["musteri_yetkilisi"]?.ToString();
                    if (!string.IsNullOrEmpty(ks))
                    {
                        // Stored values can list several people: "A, B;C" adds "A", "B" and "C"
                        // after trimming.
                        foreach (var kisi in ks.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                            kontaklar.Add(kisi.Trim());
                    }
                }
            }

            // Sorted with the default string comparer, which follows the current culture.
            return kontaklar.OrderBy(x => x).ToList();
        }

        /// <summary>
        /// Returns opportunities whose activity date falls within the two days in
        /// filters.dateRanges, including the whole end day, each with a shortened description and
        /// its status color.
        /// </summary>
        public async Task<object> GetOpportunityCalendarAsync(JsonElement payload, int userId)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            var filters = payload.GetProperty("filters");
            // Both elements must exist and be strings, or an exception is thrown before any query
            // runs.
            string start = filters.GetProperty("dateRanges")[0].GetString()!;
            string end = filters.GetProperty("dateRanges")[1].GetString()!;

            string sql = @"
                SELECT f.id, f.aktivite_tarih, f.hatirlatma_tarihi, f.aciklama, d.renk as durum_renk
                FROM CALDEVAN_firsatlar f WITH (NOLOCK)
                LEFT JOIN CALDEVAN_firsat_durumlari d ON d.id = f.aktivite_durum
                WHERE f.aktivite_tarih >= @ilk AND f.aktivite_tarih <= @son";

            var list = new List<object>();
            using var cmd = new SqlCommand(sql, conn);
            // DateTime.Parse follows the current culture, so the day strings must be in a format
            // that culture accepts.
            cmd.Parameters.AddWithValue("@ilk", DateTime.Parse(start + " 00:00:00"));
            cmd.Parameters.AddWithValue("@son", DateTime.Parse(end + " 23:59:59"));

            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                string notes = reader["aciklama"]?.ToString() ?? "";
                list.Add(new
                {
                    id = reader["id"],
                    start = reader["aktivite_tarih"],
                    end = reader["hatirlatma_tarihi"],
                    summary = notes.Length > 50 ? notes.Substring(0, 50) + "..." : notes,
                    durum_renk = reader["durum_renk"]?.ToString()
                });
            }
            return list;
        }

        /// <summary>
        /// Maps the customer type code to the text stored in musteri_tipi ("2", "3", anything else)
        /// and returns every distinct reference name used for that type, split and sorted.
        /// </summary>
        public async Task<object> GetOpportunityReferanslarAsync(JsonElement payload)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            string mtip = payload.TryGetProperty("musteri_tipi", out var tip) ? (tip.GetString() ?? "Müşteri") : "Müşteri";
            // Any value other than "2" or "3", including the default text, becomes "Müşteri".
            if (mtip == "2") mtip = "Aday Müşteri";
            else if (mtip == "3") mtip = "Hedef Kitle";
            else mtip = "Müşteri";

            var refs = new HashSet<string>();
            string sql = "SELECT DISTINCT referans FROM CALDEVAN_firsatlar WHERE musteri_tipi = @tip AND referans IS NOT NULL AND referans <> ''";
            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@tip", mtip);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var rs = reader["referans"]?.ToString();
                if (!string.IsNullOrEmpty(rs))
                {
                    // Comma and semicolon separated entries are split and trimmed, and the HashSet
                    // merges repeats across rows.
                    foreach (var r in rs.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                        refs.Add(r.Trim());
                }
            }
            return refs.OrderBy(x => x).ToList();
        }

        /// <summary>
        /// Looks up one customer or candidate by its code, returned in the same shape as
        /// GetOpportunityMusterilerAsync; the payload's "id" holds the code, while the returned id
        /// is the Guid column. No match returns null.
        /// </summary>
        public async Task<object> GetSingleOpportunityMusteriAsync(JsonElement payload)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            string mtip = payload.TryGetProperty("musteriTipi", out var tip) ? (tip.GetString() ?? "1") : "1";
            string kod = payload.TryGetProperty("id", out var i) ? (i.GetString() ?? "") : "";

            string sql = mtip == "1"
                ? "SELECT cari_Guid as id, cari_unvan1 as ad, cari_kod as cari_kodu FROM CARI_HESAPLAR WHERE cari_kod = @kod"
                : "SELECT adaycr_Guid as id, adaycr_unvan1 as ad, adaycr_kod as cari_kodu FROM ADAY_CARI_HESAPLAR WHERE adaycr_kod = @kod";

            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@kod", kod);
            using var reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                string s_kod = reader["cari_kodu"]?.ToString() ?? "";
                string s_ad = reader["ad"]?.ToString() ?? "";
                return new { id = reader["id"], text = s_ad, cari_kod = s_kod, display_name = s_kod + " - " + s_ad };
            }
            return null!;
        }

        /// <summary>
        /// Turns an opportunity into an activity row, records the link in
        /// CALDEVAN_evrak_donusumleri and logs it, all in one transaction; an opportunity already
        /// linked to an activity is refused.
        /// </summary>
        public async Task<object> ConvertOpportunityToActivityAsync(JsonElement payload, int userId)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            using var trans = conn.BeginTransaction();
            try
            {
                var f = payload.GetProperty("firsat");
                // GetProperty throws when "firsat" or its id is missing; the catch rolls back and
                // returns the message.
                int firsatId = f.GetProperty("id").GetInt32();

                // 1. Kontrol: Daha önce aktiviteye dönüştürülmüş mü?
                string sqlCheck = "SELECT COUNT(*) FROM CALDEVAN_aktiviteler WHERE firsat = @fid";
                using var cmdCheck = new SqlCommand(sqlCheck, conn, trans);
                cmdCheck.Parameters.AddWithValue("@fid", firsatId);
                // COUNT(*) returns an int, so the direct cast holds. Returning here disposes the
                // uncommitted transaction, which rolls it back; nothing has been written yet.
                if ((int)await cmdCheck.ExecuteScalarAsync() > 0)
                {
                    return new { status = "error", message = "Bu fırsat zaten bir aktiviteye dönüştürülmüş." };
                }

                string sql = @"
                    INSERT INTO CALDEVAN_aktiviteler (create_date, update_date, kullanici_id, musteri_tipi, musteri_kod, musteri_yetkilisi, 
                                           aktivite_turu, aktivite_tipi, aktivite_durum, aktivite_tarih, hatirlatma_tarihi, 
                                           aciklama, konum, firsat)
                    VALUES (GETDATE(), GETDATE(), @uid, @mtip, @mkod, @myer, @atur, @atip, @adur, @atar, @htar, @desc, @kon, @fid);
                    SELECT SCOPE_IDENTITY();";

                using var cmdIns = new SqlCommand(sql, conn, trans);
                cmdIns.Parameters.AddWithValue("@uid", userId);
                cmdIns.Parameters.AddWithValue("@fid", firsatId);
                // A number is stored as its text, so 2 and "2" end up the same.
                cmdIns.Parameters.AddWithValue("@mtip", f.TryGetProperty("musteri_tipi", out var mt) ? (mt.ValueKind == JsonValueKind.Number ? mt.GetInt32().ToString() : mt.GetString()) : "1");
                cmdIns.Parameters.AddWithValue("@mkod", f.TryGetProperty("musteri_kodu", out var mk) ? (mk.GetString() ?? "") : "");
                // An array of names is joined with ", " using each element's text, so ["A","B"]
                // becomes "A, B"; a single string is stored as is.
                cmdIns.Parameters.AddWithValue("@myer", f.TryGetProperty("kontaklar", out var kn) ? (kn.ValueKind == JsonValueKind.Array ? string.Join(", ", kn.EnumerateArray()) : kn.GetString()) : "");
                // Numbers are used directly and strings go through int.Parse, so a non-numeric
                // string throws and rolls the conversion back.
                cmdIns.Parameters.AddWithValue("@atur", f.TryGetProperty("firsat_turu", out var ft) ? (ft.ValueKind == JsonValueKind.Number ? ft.GetInt32() : int.Parse(ft.GetString() ?? "0")) : 0);
                cmdIns.Parameters.AddWithValue("@atip", f.TryGetProperty("firsat_tipi", out var ftp) ? (ftp.ValueKind == JsonValueKind.Number ? ftp.GetInt32() : int.Parse(ftp.GetString() ?? "0")) : 0);
                cmdIns.Parameters.AddWithValue("@adur", f.TryGetProperty("firsat_durum", out var fd) ? (fd.ValueKind == JsonValueKind.Number ? fd.GetInt32() : int.Parse(fd.GetString() ?? "0")) : 0);
                // Dates must be ISO 8601 strings; missing values default to now and now plus one
                // day.
                cmdIns.Parameters.AddWithValue("@atar", f.TryGetProperty("tarih", out var ar) ? ar.GetDateTime() : DateTime.Now);
                cmdIns.Parameters.AddWithValue("@htar", f.TryGetProperty("hatirlatma_tarih", out var hr) ? hr.GetDateTime() : DateTime.Now.AddDays(1));
                cmdIns.Parameters.AddWithValue("@desc", f.TryGetProperty("firsat_aciklamasi", out var ds) ? (ds.GetString() ?? "") : "");
                cmdIns.Parameters.AddWithValue("@kon", f.TryGetProperty("konum", out var kn2) ? (kn2.GetString() ?? "") : "");

                var idObj = await cmdIns.ExecuteScalarAsync();
                int aktId = Convert.ToInt32(idObj);

                // Evrak dönüşümü kaydı.
                string sqlD = "INSERT INTO CALDEVAN_evrak_donusumleri (from_evrak, from_id, to_evrak, to_seri, to_sira) VALUES ('firsat', @fid, 'aktivite', '', @aid)";
                using var cmdD = new SqlCommand(sqlD, conn, trans);
                cmdD.Parameters.AddWithValue("@fid", firsatId);
                cmdD.Parameters.AddWithValue("@aid", aktId.ToString());
                await cmdD.ExecuteNonQueryAsync();

                // Logged in the same transaction, so a failed log rolls back the activity and the
                // link row.
                await LogWriteAsync("firsatlar", firsatId, userId, $"Aktiviteye dönüştürüldü. Aktivite No: {aktId}", conn, trans);
                trans.Commit();
                return new { status = "success", aktivite_id = aktId };
            }
            catch (Exception ex) { trans.Rollback(); return new { status = "error", message = ex.Message }; }
        }


        /// <summary>
        /// Moves an opportunity to another status column; the update and the log entry run on
        /// separate connections, not as one transaction.
        /// </summary>
        public async Task<object> UpdateOpportunityStatusAsync(int id, int columnId, int userId)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            string sql = "UPDATE CALDEVAN_firsatlar SET update_date=GETDATE(), aktivite_durum=@col WHERE id=@id";
            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@col", columnId);
            await cmd.ExecuteNonQueryAsync();

            await LogWriteAsync("firsatlar", id, userId, $"Fırsat durumu güncellendi (Sürükle-Bırak). Yeni Sütun: {columnId}", null, null);
            return new { status = "success" };
        }

        /// <summary>
        /// Updates the activity and reminder dates; the log text formats both dates in the current
        /// culture.
        /// </summary>
        public async Task<object> UpdateOpportunityDatesAsync(int id, DateTime start, DateTime end, int userId)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            string sql = "UPDATE CALDEVAN_firsatlar SET update_date=GETDATE(), aktivite_tarih=@start, hatirlatma_tarihi=@end WHERE id=@id";
            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@start", start);
            cmd.Parameters.AddWithValue("@end", end);
            await cmd.ExecuteNonQueryAsync();

            await LogWriteAsync("firsatlar", id, userId, $"Fırsat tarihleri güncellendi (Takvim). Başlangıç: {start}, Bitiş: {end}", null, null);
            return new { status = "success" };
        }

        /// <summary>
        /// Returns every activity, newest first, with customer title and creator name joined in;
        /// the query has no paging, and the search argument does not enter it.
        /// </summary>
        public async Task<object> GetActivitiesAsync(string search)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            string sql = @"
                SELECT a.*, ch.cari_unvan1 + ' ' + ISNULL(ch.cari_unvan2, '') as muster_ad,
                       u.tamad as olusturan_ad
                FROM CALDEVAN_aktiviteler a
                LEFT JOIN CARI_HESAPLAR ch ON ch.cari_kod = a.musteri_kod
                LEFT JOIN CALDEVAN_kullanicilar u ON u.id = a.olusturan_id
                ORDER BY a.tarih DESC";
            var list = new List<object>();
            using var cmd = new SqlCommand(sql, conn);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                list.Add(new
                {
                    id = reader["id"],
                    tarih = reader["tarih"],
                    musteri = reader["muster_ad"]?.ToString(),
                    notlar = reader["notlar"]?.ToString(),
                    olusturan = reader["olusturan_ad"]?.ToString()
                });
            }
            return list;
        }

        /// <summary>
        /// Same shape as the activity list, for visits, with the location column included.
        /// </summary>
        public async Task<object> GetVisitsAsync(string search)
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            string sql = @"
                SELECT z.*, ch.cari_unvan1 + ' ' + ISNULL(ch.cari_unvan2, '') as muster_ad,
                       u.tamad as olusturan_ad
                FROM CALDEVAN_ziyaretler z
                LEFT JOIN CARI_HESAPLAR ch ON ch.cari_kod = z.musteri_kod
                LEFT JOIN CALDEVAN_kullanicilar u ON u.id = z.olusturan_id
                ORDER BY z.tarih DESC";
            var list = new List<object>();
            using var cmd = new SqlCommand(sql, conn);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                list.Add(new
                {
                    id = reader["id"],
                    tarih = reader["tarih"],
                    konum = reader["konum"]?.ToString(),
                    musteri = reader["muster_ad"]?.ToString(),
                    notlar = reader["notlar"]?.ToString(),
                    olusturan = reader["olusturan_ad"]?.ToString()
                });
            }
            return list;
        }

        /// <summary>
        /// Creates any missing task, status, label, opportunity, activity and visit tables in one
        /// batch; each CREATE is guarded by a sysobjects check for a user table, so an existing
        /// table is never altered, even when its columns differ. Status rows are seeded only when
        /// that table is empty.
        /// </summary>
        public async Task EnsureCrmTablesExistAsync()
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();

            string sql = @"
                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_gorevler' AND xtype='U')
                CREATE TABLE CALDEVAN_gorevler (
                    id INT IDENTITY(1,1) PRIMARY KEY,
                    gorev_adi NVARCHAR(500),
                    notlar NVARCHAR(MAX),
                    musteri NVARCHAR(50) DEFAULT '',
                    departman NVARCHAR(250) DEFAULT '',
                    proje INT DEFAULT 0,
                    label1 INT DEFAULT 0,
                    label2 INT DEFAULT 0,
                    label3 INT DEFAULT 0,
                    label4 INT DEFAULT 0,
                    olusturan INT DEFAULT 0,
                    ilerleme_durumu INT DEFAULT 1,
                    oncelik INT DEFAULT 1,
                    zamanlama INT DEFAULT 0,
                    zamanlama_tarih DATETIME,
                    ilk_tarih DATETIME DEFAULT GETDATE(),
                    son_tarih DATETIME,
                    olusturulma_tarihi DATETIME DEFAULT GETDATE(),
                    guncelleme_tarihi DATETIME DEFAULT GETDATE(),
                    tamamlanma_tarihi DATETIME,
                    talep_tarihi DATETIME,
                    termin_tarihi DATETIME
                );

                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_gorev_durumlari' AND xtype='U')
                BEGIN
                    -- KANONİK şema+seed = MikroV16Service.EnsureGorevlerTablesAsync (Gorevler modülü).
                    -- (Bu servis ölü iskele olsa da eski dar şemayı yeniden yaratmasın diye hizalandı.)
                    CREATE TABLE CALDEVAN_gorev_durumlari (
                        id          INT IDENTITY(1,1) PRIMARY KEY,
                        durum_adi   NVARCHAR(200) NULL,
                        bgBadge     NVARCHAR(50) NULL,
                        textColor   NVARCHAR(50) NULL,
                        bgButton    NVARCHAR(50) NULL,
                        varsayilan  BIT NOT NULL DEFAULT 0,
                        color       NVARCHAR(50) NULL,
                        sira        INT NOT NULL DEFAULT 0
                    );
                END
                -- Seed DİNAMİK SQL'de: eski dar şemalı tabloda zengin kolon referansı bu batch'i
                -- derlemede patlatır (deferred name resolution sadece tablo hiç yokken çalışır).
                IF NOT EXISTS (SELECT 1 FROM CALDEVAN_gorev_durumlari)
                    EXEC sp_executesql N'INSERT INTO CALDEVAN_gorev_durumlari (durum_adi, bgBadge, textColor, bgButton, varsayilan, color, sira) VALUES
                    (N''Tamamlandı'', ''#28a745'', ''#fff'', ''#28a745'', 0, ''#fff'', 3),
                    (N''Yapılacak'', ''#ffc107'', ''#000'', ''#ffc107'', 1, ''#000'', 1),
                    (N''Devam Ediyor'', ''#17a2b8'', ''#fff'', ''#17a2b8'', 0, ''#fff'', 2);';

                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_gorevler_calisan' AND xtype='U')
                CREATE TABLE CALDEVAN_gorevler_calisan (
                    id INT IDENTITY(1,1) PRIMARY KEY,
                    gorev_id INT,
                    k_id INT
                );

                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_gorevler_yorum' AND xtype='U')
                CREATE TABLE CALDEVAN_gorevler_yorum (
                    id INT IDENTITY(1,1) PRIMARY KEY,
                    gorev_id INT,
                    kullanici_id INT,
                    yorumlar NVARCHAR(MAX),
                    tarih DATETIME DEFAULT GETDATE()
                );

                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_gorevler_label1' AND xtype='U')
                CREATE TABLE CALDEVAN_gorevler_label1 (id INT IDENTITY(1,1) PRIMARY KEY, label NVARCHAR(200));

                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_gorevler_label2' AND xtype='U')
                CREATE TABLE CALDEVAN_gorevler_label2 (id INT IDENTITY(1,1) PRIMARY KEY, label NVARCHAR(200));

                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_firsatlar' AND xtype='U')
                CREATE TABLE CALDEVAN_firsatlar (
                    id INT IDENTITY(1,1) PRIMARY KEY,
                    musteri_kod NVARCHAR(50),
                    firsat_adi NVARCHAR(500),
                    degeri FLOAT DEFAULT 0,
                    olasilik INT DEFAULT 50,
                    beklenen_kapanis DATETIME,
                    durum_id INT DEFAULT 1,
                    olusturan_id INT,
                    aciklama NVARCHAR(MAX),
                    created_at DATETIME DEFAULT GETDATE()
                );

                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_aktiviteler' AND xtype='U')
                CREATE TABLE CALDEVAN_aktiviteler (
                    id INT IDENTITY(1,1) PRIMARY KEY,
                    tur_id INT,
                    tarih DATETIME DEFAULT GETDATE(),
                    musteri_kod NVARCHAR(50),
                    ilgili_firsat_id INT,
                    notlar NVARCHAR(MAX),
                    olusturan_id INT,
                    created_at DATETIME DEFAULT GETDATE()
                );

                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_ziyaretler' AND xtype='U')
                CREATE TABLE CALDEVAN_ziyaretler (
                    id INT IDENTITY(1,1) PRIMARY KEY,
                    musteri_kod NVARCHAR(50),
                    tarih DATETIME DEFAULT GETDATE(),
                    konum NVARCHAR(500),
                    notlar NVARCHAR(MAX),
                    resim_yolu NVARCHAR(1000),
                    olusturan_id INT,
                    created_at DATETIME DEFAULT GETDATE()
                );
            ";

            // The whole batch runs as one command without a transaction, so statements that
            // succeeded before an error stay applied and the exception reaches the caller.
            using var cmd = new SqlCommand(sql, conn);
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
