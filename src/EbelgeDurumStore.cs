using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using System.Data;
using Serilog;

namespace alvatix;

/// <summary>
/// Gives access to the <c>CALDEVAN_ebelge_durum</c> e-document status tracking table. It creates the
/// table idempotently, inserts and updates rows, reads and writes currency data, and lists rows
/// within a date range.
/// </summary>
public static class EbelgeDurumStore
{
    private static readonly (string Name, string Decl)[] Columns = new[]
    {
        ("ettn",            "NVARCHAR(50) NULL"),
        ("faturaNo",        "NVARCHAR(50) NULL"),
        ("evrakno_seri",    "NVARCHAR(20) NULL"),
        ("evrakno_sira",    "INT NULL"),
        ("firmaKodu",       "NVARCHAR(50) NULL"),
        ("firmaAdi",        "NVARCHAR(250) NULL"),
        ("vergino_tckn",    "NVARCHAR(20) NULL"),
        ("faturaTip",       "NVARCHAR(50) NULL"),
        ("senaryo",         "NVARCHAR(50) NULL"),
        ("faturaTarih",     "DATETIME NULL"),
        ("tutar",           "DECIMAL(18,4) NULL"),
        ("gibDurumKod",     "NVARCHAR(20) NULL"),
        ("gibDurumAdi",     "NVARCHAR(250) NULL"),
        ("cevapDurumKod",   "NVARCHAR(20) NULL"),
        ("cevapDurumAdi",   "NVARCHAR(250) NULL"),
        ("entegrator",      "INT NOT NULL DEFAULT 2"),
        ("eBelgeTipi",      "INT NOT NULL DEFAULT 1"),
        ("create_date",     "DATETIME NULL"),
        ("update_date",     "DATETIME NULL"),
        // Currency and exchange rate for foreign-currency invoices; only SetDovizBilgisiAsync writes them.
        ("paraBirimi",      "NVARCHAR(8) NULL"),
        ("dovizKur",        "FLOAT NULL"),
    };

    /// <summary>
    /// One semaphore for the whole process. It makes sure the DDL runs once at a time. The wait
    /// has a time limit; on timeout a warning is logged and the method goes on.
    /// </summary>
    private static readonly SemaphoreSlim _ensureGate = new(1, 1);
    /// <summary>
    /// The flag is process-wide and is never reset. If the table is dropped later, it is not
    /// recreated until the process restarts.
    /// </summary>
    private static volatile bool _ensured;

    /// <summary>
    /// Runs an idempotent CREATE/ALTER for <c>CALDEVAN_ebelge_durum</c>, its missing columns and the
    /// unique ETTN index. A lock or DDL timeout is logged as a warning and does not stop the
    /// caller. The table is marked as ready only after the DDL succeeds.
    /// </summary>
    public static async Task EnsureTableAsync(SqlConnection conn, CancellationToken ct = default)
    {
        // Fast path: the table was already prepared, so no lock and no DDL.
        if (_ensured) return;

        Log.Information("EbelgeDurumStore.EnsureTableAsync: gate bekleniyor (ilk çağrı olabilir)...");
        // The wait returns false on timeout. In that case the semaphore was never taken, so the
        // method returns before the try block and Release is never called for it. Callers then go
        // on to their queries even though the DDL may not have run yet.
        if (!await _ensureGate.WaitAsync(TimeSpan.FromSeconds(20), ct).ConfigureAwait(false))
        {
            // Not acquired within 20 s; another call may be running the DDL. No hard failure:
            // the next call tries Ensure again.
            Log.Warning("EbelgeDurumStore.EnsureTableAsync: semafor 20s içinde alınamadı (başka bir istek DDL çalıştırıyor olabilir) — DDL ATLANDI, tablo zaten var sayılıp devam ediliyor.");
            return;
        }

        try
        {
            // Check again: another task may have finished while we waited for the lock.
            if (_ensured) return;

            Log.Information("EbelgeDurumStore.EnsureTableAsync: DDL çalıştırılıyor (ilk/tek sefer)...");
            // 15 s DDL budget. If it runs out, this round is skipped and the flag stays unset;
            // the next call tries again.
            using var ddlCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            ddlCts.CancelAfter(TimeSpan.FromSeconds(15));
            // The when filter swallows only the 15 s budget running out. If the caller's own token
            // is cancelled, the OperationCanceledException still reaches the caller. Other SQL errors
            // from the DDL also propagate, and the flag stays unset in both cases.
            try
            {
                await EnsureTableCoreAsync(conn, ddlCts.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when ((ex is OperationCanceledException || ex is SqlException) && ddlCts.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                // DDL timed out: leave without setting the flag.
                Log.Warning("EbelgeDurumStore.EnsureTableAsync: DDL 15s içinde tamamlanamadı (kilit çakışması olabili) — bu turda atlanıyor, tablo zaten var sayılıyor.");
                return;
            }
            // This is the only place the flag becomes true, after all DDL succeeded. The flag is
            // volatile so the lock-free check at the top sees the write from another thread.
            _ensured = true;
            Log.Information("EbelgeDurumStore.EnsureTableAsync: DDL tamamlandı.");
        }
        finally
        {
            // Runs only after a successful WaitAsync, so each acquisition is matched by exactly
            // one Release. The early returns inside the try also pass through here.
            _ensureGate.Release();
        }
    }

    private static async Task  EnsureTableCoreAsync(SqlConnection conn, CancellationToken ct)
    {
        const string sql = """
                IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'CALDEVAN_ebelge_durum')
                BEGIN
                    CREATE TABLE CALDEVAN_ebelge_durum (
                        id INT IDENTITY(1,1) PRIMARY KEY
                    );
                END
                """;
        await using (var cmd = new SqlCommand(sql, conn))
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

        // Each column is checked and added on its own. A table created by an older, shorter
        // Columns list gains the new columns without losing data. The NOT NULL columns carry
        // DEFAULT values so the ALTER works on a table that already has rows.
        foreach (var (name, decl) in Columns)
        {
            var alter = $"""
                    IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID('CALDEVAN_ebelge_durum') AND name = '{name}')
                    BEGIN
                        ALTER TABLE CALDEVAN_ebelge_durum ADD [{name}] {decl};
                    END
                    """;
            // name and decl come from the fixed Columns table.
            await using (var cmd = new SqlCommand(alter, conn))
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // The index is filtered to non-null ettn. Any number of rows may have a null ettn, but two
        // rows can never share the same non-null ettn.
        const string idx = """
                IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name = 'UX_CALDEVAN_ebelge_durum_ettn' AND object_id = OBJECT_ID('CALDEVAN_ebelge_durum'))
                BEGIN
                    CREATE UNIQUE INDEX UX_CALDEVAN_ebelge_durum_ettn ON CALDEVAN_ebelge_durum(ettn) WHERE ettn IS NOT NULL;
                END
                """;
        await using (var cmd = new SqlCommand(idx, conn))
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Tells whether a row exists for the given ETTN, with optional entegrator and eBelgeTipi
    /// filters. A filter passed as null is left out of the query.
    /// </summary>
    public static async Task<bool> ExistsAsync(
        SqlConnection conn,
        string ettn,
        int? entegrator = null,
        int? eBelgeTipi = null,
        CancellationToken ct = default)
    {
        Log.Information("EbelgeDurumStore.ExistsAsync başlıyor (ettn={Ettn})", ettn);
        await EnsureTableAsync(conn, ct).ConfigureAwait(false);
        Log.Information("EbelgeDurumStore.ExistsAsync: Ensure bitti, SELECT COUNT çalıştırılıyor (ettn={Ettn})", ettn);

        // COUNT is used instead of a row read, so duplicate rows for one ETTN still give a plain
        // true. Filters are appended only for non-null arguments, so the parameter list matches
        // the SQL text.
        var sql = "SELECT COUNT(*) FROM CALDEVAN_ebelge_durum WHERE ettn=@ettn";
        if (entegrator.HasValue) sql += " AND entegrator=@ent";
        if (eBelgeTipi.HasValue)  sql += " AND eBelgeTipi=@ebt";

        await using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@ettn", ettn);
        if (entegrator.HasValue) cmd.Parameters.AddWithValue("@ent", entegrator.Value);
        if (eBelgeTipi.HasValue)  cmd.Parameters.AddWithValue("@ebt", eBelgeTipi.Value);

        var r = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        Log.Information("EbelgeDurumStore.ExistsAsync bitti (ettn={Ettn})", ettn);
        // Convert.ToInt32 turns the boxed COUNT result into an int for the comparison.
        return Convert.ToInt32(r) > 0;
    }

    /// <summary>
    /// Inserts the row if it does not exist. If it exists, updates the fields named in
    /// <paramref name="updateFields"/>, or the default field list when that is null. Unknown
    /// field names are ignored.
    /// </summary>
    public static async Task UpsertAsync(
        SqlConnection conn,
        EbelgeDurumRow row,
        IReadOnlyList<string>? updateFields,
        CancellationToken ct = default)
    {
        await EnsureTableAsync(conn, ct).ConfigureAwait(false);

        // Exists is called without entegrator or eBelgeTipi filters. A row with this ETTN under
        // any entegrator or type counts as existing and is updated, never inserted again. This
        // matches the unique index on ettn.
        if (!await ExistsAsync(conn, row.Ettn, ct: ct).ConfigureAwait(false))
        {
            const string ins = """
                    INSERT INTO CALDEVAN_ebelge_durum
                    (ettn, faturaNo, evrakno_seri, evrakno_sira, firmaKodu, firmaAdi, vergino_tckn, faturaTip, senaryo,
                     faturaTarih, tutar, gibDurumKod, gibDurumAdi, cevapDurumKod, cevapDurumAdi, entegrator, eBelgeTipi,
                     create_date, update_date)
                    VALUES (@ettn,@faturaNo,@seri,@sira,@firmaKodu,@firmaAdi,@vergino,@faturaTip,@senaryo,
                     @faturaTarih,@tutar,@gibKod,@gibAdi,@cevapKod,@cevapAdi,@entegrator,@ebtipi,@createDate,@updateDate)
                    """;
            await using var cmd = new SqlCommand(ins, conn);
            cmd.Parameters.AddWithValue("@ettn",        row.Ettn);
            cmd.Parameters.AddWithValue("@faturaNo",    row.FaturaNo ?? "");
            cmd.Parameters.AddWithValue("@seri",        row.EvraknoSeri ?? "");
            // On insert, nulls become stored defaults rather than NULL: strings become "",
            // EvraknoSira and Tutar become 0, and CevapDurumKod becomes "0". Only the date fields
            // keep NULL. The update cases below use the same defaults.
            cmd.Parameters.AddWithValue("@sira",        (object?)row.EvraknoSira ?? 0);
            cmd.Parameters.AddWithValue("@firmaKodu",   row.FirmaKodu ?? "");
            cmd.Parameters.AddWithValue("@firmaAdi",    row.FirmaAdi ?? "");
            cmd.Parameters.AddWithValue("@vergino",     row.VerginoTckn ?? "");
            cmd.Parameters.AddWithValue("@faturaTip",   row.FaturaTip ?? "");
            cmd.Parameters.AddWithValue("@senaryo",     row.Senaryo ?? "");
            cmd.Parameters.AddWithValue("@faturaTarih", (object?)row.FaturaTarih ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@tutar",       (object?)row.Tutar ?? 0);
            cmd.Parameters.AddWithValue("@gibKod",      row.GibDurumKod ?? "");
            cmd.Parameters.AddWithValue("@gibAdi",      row.GibDurumAdi ?? "");
            cmd.Parameters.AddWithValue("@cevapKod",   row.CevapDurumKod ?? "0");
            cmd.Parameters.AddWithValue("@cevapAdi",   row.CevapDurumAdi ?? "");
            cmd.Parameters.AddWithValue("@entegrator", row.Entegrator);
            cmd.Parameters.AddWithValue("@ebtipi",     row.EBelgeTipi);
            cmd.Parameters.AddWithValue("@createDate", (object?)row.CreateDate ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@updateDate", (object?)row.UpdateDate ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            return;
        }

        // When updateFields is null this default list is used; an empty list means nothing gets
        // updated. Names go through a case-sensitive switch with no default branch, so unknown or
        // differently cased names, "entegrator" among them, are skipped.
        var fields = updateFields ?? new[] { "tutar", "gibDurumKod", "gibDurumAdi", "cevapDurumKod", "cevapDurumAdi", "update_date" };
        var setClauses = new List<string>();
        // CommandText is set only after the loop, once the SET list is known. Parameters are added
        // while the list is being built.
        await using var upd = new SqlCommand { Connection = conn };
        foreach (var f in fields)
        {
            switch (f)
            {
                case "tutar":         setClauses.Add("tutar=@tutar");                  upd.Parameters.AddWithValue("@tutar", (object?)row.Tutar ?? 0); break;
                case "faturaNo":      setClauses.Add("faturaNo=@faturaNo");            upd.Parameters.AddWithValue("@faturaNo", row.FaturaNo ?? ""); break;
                case "vergino_tckn":  setClauses.Add("vergino_tckn=@vergino");          upd.Parameters.AddWithValue("@vergino", row.VerginoTckn ?? ""); break;
                case "firmaAdi":      setClauses.Add("firmaAdi=@firmaAdi");            upd.Parameters.AddWithValue("@firmaAdi", row.FirmaAdi ?? ""); break;
                case "gibDurumKod":   setClauses.Add("gibDurumKod=@gibKod");            upd.Parameters.AddWithValue("@gibKod", row.GibDurumKod ?? ""); break;
                case "gibDurumAdi":   setClauses.Add("gibDurumAdi=@gibAdi");            upd.Parameters.AddWithValue("@gibAdi", row.GibDurumAdi ?? ""); break;
                case "cevapDurumKod": setClauses.Add("cevapDurumKod=@cevapKod");        upd.Parameters.AddWithValue("@cevapKod", row.CevapDurumKod ?? "0"); break;
                case "cevapDurumAdi": setClauses.Add("cevapDurumAdi=@cevapAdi");        upd.Parameters.AddWithValue("@cevapAdi", row.CevapDurumAdi ?? ""); break;
                case "create_date":   setClauses.Add("create_date=@createDate");        upd.Parameters.AddWithValue("@createDate", (object?)row.CreateDate ?? DBNull.Value); break;
                case "update_date":   setClauses.Add("update_date=@updateDate");        upd.Parameters.AddWithValue("@updateDate", (object?)row.UpdateDate ?? DBNull.Value); break;
                case "eBelgeTipi":    setClauses.Add("eBelgeTipi=@ebtipi");             upd.Parameters.AddWithValue("@ebtipi", row.EBelgeTipi); break;
            }
        }
        // If no known field was requested, the method returns here. Without this check, "UPDATE
        // ... SET  WHERE" would be sent and the server would reject it.
        if (setClauses.Count == 0) return;
        upd.CommandText = "UPDATE CALDEVAN_ebelge_durum SET " + string.Join(",", setClauses) + " WHERE ettn=@ettn";
        // @ettn is added last. No case adds it, so the name is never duplicated.
        upd.Parameters.AddWithValue("@ettn", row.Ettn);
        await upd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the currency, exchange rate and amount of the entegrator=2 / <b>eBelgeTipi=2</b>
    /// row. Returns null if there is no such row.
    /// </summary>
    public static async Task<(string? ParaBirimi, double DovizKur, double Tutar)?> GetDovizBilgisiAsync(
        SqlConnection conn, string ettn, CancellationToken ct = default)
    {
        await EnsureTableAsync(conn, ct).ConfigureAwait(false);
        // TOP 1 picks one row if several match. Only entegrator=2 and eBelgeTipi=2 rows are seen,
        // so a row under other values gives null.
        const string sql = "SELECT TOP 1 paraBirimi, dovizKur, tutar FROM CALDEVAN_ebelge_durum WHERE ettn=@ettn AND entegrator=2 AND eBelgeTipi=2";

        await using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@ettn", ettn);
        await using var rd = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await rd.ReadAsync(ct).ConfigureAwait(false)) return null;
        var pb = rd["paraBirimi"] == DBNull.Value ? null : rd["paraBirimi"].ToString();
        // A NULL rate or amount is returned as 0. Callers cannot tell a stored 0 from a missing
        // value.
        var kur = rd["dovizKur"] == DBNull.Value ? 0d : Convert.ToDouble(rd["dovizKur"]);
        var tutar = rd["tutar"] == DBNull.Value ? 0d : Convert.ToDouble(rd["tutar"]);
        return (pb, kur, tutar);
    }

    /// <summary>
    /// Writes the currency and exchange rate to the entegrator=2 / <b>eBelgeTipi=2</b> row.
    /// </summary>
    public static async Task SetDovizBilgisiAsync(
        SqlConnection conn, string ettn, string? paraBirimi, double dovizKur, CancellationToken ct = default)
    {
        await EnsureTableAsync(conn, ct).ConfigureAwait(false);
        // If no row matches, the update changes nothing and no error is raised. tutar is not
        // touched here.
        const string sql = "UPDATE CALDEVAN_ebelge_durum SET paraBirimi=@pb, dovizKur=@kur WHERE ettn=@ettn AND entegrator=2 AND eBelgeTipi=2";

        await using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@pb", (object?)paraBirimi ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@kur", dovizKur);
        cmd.Parameters.AddWithValue("@ettn", ettn);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Lists the rows for the given entegrator and eBelgeTipi whose date column
    /// (<paramref name="dateCol"/>) falls within the range. DateTime values are returned as text.
    /// </summary>
    public static async Task<List<Dictionary<string, object?>>> GetListAsync(
        SqlConnection conn, int entegrator, int eBelgeTipi, string dateCol,
        DateTime ilk, DateTime son, CancellationToken ct = default)
    {
        await EnsureTableAsync(conn, ct).ConfigureAwait(false);
        var rows = new List<Dictionary<string, object?>>();
        // The date column must be one of the known columns.
        var column = Array.Find(Columns, c => string.Equals(c.Name, dateCol, StringComparison.OrdinalIgnoreCase)).Name
            ?? throw new ArgumentException("Geçersiz tarih sütunu.", nameof(dateCol));
        // A SQL parameter cannot name a column, so the column name is joined into the text. Only a
        // Name from Columns gets here. Array.Find returns a default tuple when nothing matches,
        // its Name is null, and the ?? throws. With a known name such as "FaturaTarih", the casing
        // stored in Columns ("faturaTarih") is the one written into the SQL.
        var sql = "SELECT * FROM CALDEVAN_ebelge_durum WHERE entegrator=@e AND eBelgeTipi=@t AND ([" + column + "] BETWEEN @ilk AND @son)";

        await using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@e", entegrator);
        cmd.Parameters.AddWithValue("@t", eBelgeTipi);
        // BETWEEN includes both ends. A date-only son of 2024-03-31 00:00 leaves out later times
        // on that day.
        cmd.Parameters.AddWithValue("@ilk", ilk);
        cmd.Parameters.AddWithValue("@son", son);

        await using var rd = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await rd.ReadAsync(ct).ConfigureAwait(false))
        {
            var dict = new Dictionary<string, object?>();
            for (var i = 0; i < rd.FieldCount; i++)
            {
                // DateTime values are turned into invariant text. For example, 5 March 2024
                // 14:07:09 becomes "2024-03-05 14:07:09". The milliseconds are dropped, and so is
                // any time-zone information.
                var v = rd.IsDBNull(i) ? null : rd.GetValue(i);
                // DateTime → ISO string.
                if (v is DateTime dt) v = dt.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                dict[rd.GetName(i)] = v;
            }
            rows.Add(dict);
        }
        return rows;
    }
}
