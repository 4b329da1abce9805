/*
 * Stores invoice design text in one SQL Server table and creates that table and its columns on
 * first use. Every public method first calls EnsureTableAsync. That method runs the schema step
 * behind a one-slot semaphore, and after it succeeds a volatile flag skips the step.
 * ResolveDizaynAsync looks for a customer-specific row for the invoice type, then for a
 * customer-less 'mikro' row, and returns null if it finds neither. InsertGenelAsync writes
 * customer-less rows and UpsertOzelAsync writes customer-specific ones, while GetListAsync and
 * DeleteAsync list rows and remove them by id, all on the connection the caller passes in.
 */
using Microsoft.Data.SqlClient;

namespace alvatix;


/// <summary>
/// Dizayn store. Tablo: CALDEVAN_ebelge_dizayn.
/// Lookup zinciri:
///   1) (cari_kod, fatura_turu)     → cari-spesifik dizayn
///   2) (NULL/'' cari, fatura_turu, entegrator='mikro') → mikro default
/// </summary>
public static class EbelgeDizaynStore
{
    /// <summary>
    /// The table is created with only id, and each entry here is then added if it is missing, so a
    /// new entry reaches an existing table the next time the schema step runs in a process. Tip is
    /// pasted into the ALTER text exactly as written.
    /// </summary>
    private static readonly (string Ad, string Tip)[] Columns =
    {
        ("entegrator",  "NVARCHAR(20) NOT NULL DEFAULT 'mikro'"),
        ("fatura_turu", "NVARCHAR(20) NOT NULL DEFAULT 'efatura'"),
        ("cari_kod",    "NVARCHAR(50) NULL"),
        ("varsayilan",  "BIT NOT NULL DEFAULT 0"),
        ("dizayn",      "NVARCHAR(MAX) NULL"),
        ("created_at",  "DATETIME NOT NULL DEFAULT GETDATE()"),
    };

    /// <summary>
    /// The flag is read without the semaphore on the fast path, and volatile makes a completed run
    /// visible to other threads.
    /// </summary>
    private static volatile bool _ensured;
    // Concurrent EnsureTableAsync çağrılarını serialize et — aksi halde paralel
    // CREATE/ALTER TABLE deadlock'u. SemaphoreSlim(1,1) basit mutex.
    private static readonly System.Threading.SemaphoreSlim _ensureGate = new(1, 1);

    public static async System.Threading.Tasks.Task EnsureTableAsync(
        SqlConnection conn, System.Threading.CancellationToken ct = default)
    {
        // Once the schema step has succeeded, later calls return here without touching the
        // semaphore.
        if (_ensured) return;
        // +20s — ilk kurulum yavaş olabilir ama sonsuz bekleme olmasın.
        if (!await _ensureGate.WaitAsync(TimeSpan.FromSeconds(20), ct).ConfigureAwait(false))
        {
            // If the gate cannot be taken within 20s, the method returns without setting the flag,
            // and the caller goes on to its own query.
            Serilog.Log.Warning("EnsureTableAsync: semafor 20s içinde alınamadı — DDL atlandı, tablo zaten var sayılıp devam ediliyor. [{Kaynak}]",
                "EbelgeDizaynStore");
            return;
        }
        try
        {
            if (_ensured) return; // başka caller tamamladıysa short-circuit
            // The linked source lets either the caller's token or the 15s limit below stop the
            // schema commands.
            using var ddlCts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
            ddlCts.CancelAfter(TimeSpan.FromSeconds(15));
            try
            {
                await EnsureTableCoreAsync(conn, ddlCts.Token).ConfigureAwait(false);
            }
            catch (System.OperationCanceledException) when (ddlCts.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                // The filter swallows only the internal 15s timeout. Cancellation by the caller,
                // and any SQL error, propagate after the finally block has released the gate.
                Serilog.Log.Warning("EnsureTableAsync: DDL 15s içinde tamamlanamadı — bu turda atlanıyor, tablo zaten var sayılıyor. [{Kaynak}]",
                    "EbelgeDizaynStore");
                return; // _ensured=false kalsın — bir sonraki turda tekrar denensin
            }
            // The flag is set only after every command in EnsureTableCoreAsync has completed.
            _ensured = true;
        }
        finally
        {
            // The gate is released on every path after it was acquired, including the early
            // returns inside the try.
            _ensureGate.Release();
        }
    }

    /// <summary>
    /// Each statement is guarded by IF NOT EXISTS, so a rerun after a timed-out or failed attempt
    /// only adds what is still missing.
    /// </summary>
    private static async System.Threading.Tasks.Task EnsureTableCoreAsync(
        SqlConnection conn, System.Threading.CancellationToken ct)
    {
        const string sql = @"
                IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'CALDEVAN_ebelge_dizayn')
                BEGIN
                    CREATE TABLE CALDEVAN_ebelge_dizayn (
                        id INT IDENTITY(1,1) PRIMARY KEY
                    );
                END";
        using (var cmd = new SqlCommand(sql, conn))
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

        foreach (var (ad, tip) in Columns)
        {
            // The column name and type come only from the fixed Columns array, never from method
            // arguments.
            string sqlAdd = $@"
                    IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID('CALDEVAN_ebelge_dizayn') AND name = '{ad}')
                    BEGIN
                        ALTER TABLE CALDEVAN_ebelge_dizayn ADD [{ad}] {tip};
                    END";
            using var cmdAdd = new SqlCommand(sqlAdd, conn);
            await cmdAdd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
    }


    /// <summary>
    /// Cari-spesifik dizayn var mı? fatura_turu belirleyici.
    /// Yoksa mikro default aranır; o da yoksa NULL döner.
    /// </summary>
    public static async System.Threading.Tasks.Task<string?> ResolveDizaynAsync(
        SqlConnection conn,
        string? cariKod,
        string faturaTuru = "efatura",
        System.Threading.CancellationToken ct = default)
    {
        await EnsureTableAsync(conn, ct).ConfigureAwait(false);
        using (var cmd = new SqlCommand(
            "SELECT TOP 1 dizayn FROM CALDEVAN_ebelge_dizayn WHERE cari_kod=@cariKod AND fatura_turu=@ft", conn))
        {
            // A null cariKod becomes an empty string. This query then matches rows stored with
            // cari_kod '' but not rows with NULL, because '=' never matches NULL.
            cmd.Parameters.AddWithValue("@cariKod", cariKod ?? "");
            cmd.Parameters.AddWithValue("@ft", faturaTuru);
            var v = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            // A matching row whose dizayn is NULL counts as no match, and the lookup falls through
            // to the customer-less query.
            if (v != null && v != DBNull.Value) return v.ToString();
        }
        // mikro default (entegrator='mikro' filtresi — nes rowları karışmasın)
        using (var cmd = new SqlCommand(
            @"SELECT TOP 1 dizayn FROM CALDEVAN_ebelge_dizayn
                    WHERE (cari_kod IS NULL OR cari_kod='') AND fatura_turu=@ft AND entegrator='mikro'
                    ORDER BY varsayilan DESC, id ASC", conn))
        {
            // Rows are ordered with the flagged row first, then by lowest id. For example, with
            // rows id 3 (varsayilan 0) and id 7 (varsayilan 1), 7 is returned; with no flagged
            // row, 3 is returned.
            cmd.Parameters.AddWithValue("@ft", faturaTuru);
            var v = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            if (v != null && v != DBNull.Value) return v.ToString();
        }
        return null;
    }

    /// <summary>Admin endpoint'leri için — id dahil tüm alanlar (dizayn içeriği yerine uzunluğu).</summary>
    public static async System.Threading.Tasks.Task<System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object?>>>
        GetListAsync(SqlConnection conn, System.Threading.CancellationToken ct = default)
    {
        await EnsureTableAsync(conn, ct).ConfigureAwait(false);
        var list = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object?>>();
        // LEN returns the length of the design text instead of the text itself, so a NULL dizayn
        // gives a null dizayn_uzunluk. Rows come back newest id first.
        const string sql = @"SELECT id, entegrator, fatura_turu, cari_kod, varsayilan, created_at, LEN(dizayn) AS dizayn_uzunluk FROM CALDEVAN_ebelge_dizayn ORDER BY id DESC";
        using var cmd = new SqlCommand(sql, conn);
        using var rd = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await rd.ReadAsync(ct).ConfigureAwait(false))
        {
            var row = new System.Collections.Generic.Dictionary<string, object?>();
            for (int i = 0; i < rd.FieldCount; i++)
                row[rd.GetName(i)] = rd.IsDBNull(i) ? null : rd.GetValue(i);
            list.Add(row);
        }
        return list;
    }

    /// <summary>Basit INSERT (varsayilan=true ise mevcut varsayilan flag'i temizlenir). entegrator 'mikro' olarak yazılır.</summary>
    public static async System.Threading.Tasks.Task InsertGenelAsync(
        SqlConnection conn,
        string dizaynIcerik,
        string faturaTuru,
        bool varsayilan,
        System.Threading.CancellationToken ct = default)
    {
        await EnsureTableAsync(conn, ct).ConfigureAwait(false);
        // Clearing the flag on the other customer-less 'mikro' rows of the same type makes the new
        // row the one the fallback lookup returns first.
        if (varsayilan)
        {
            using (var upd = new SqlCommand(
                "UPDATE CALDEVAN_ebelge_dizayn SET varsayilan=0 " +
                "WHERE (cari_kod IS NULL OR cari_kod='') AND fatura_turu=@ft AND entegrator='mikro'", conn))
            {
                upd.Parameters.AddWithValue("@ft", faturaTuru);
                await upd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
        }
        // cari_kod is always NULL and entegrator is always 'mikro', so ResolveDizaynAsync can only
        // find this row through its second query.
        using var cmd = new SqlCommand(
            @"INSERT INTO CALDEVAN_ebelge_dizayn (entegrator, fatura_turu, cari_kod, varsayilan, dizayn, created_at)
                VALUES ('mikro', @ft, NULL, @vars, @dizayn, GETDATE())", conn);
        cmd.Parameters.AddWithValue("@ft", faturaTuru);
        cmd.Parameters.AddWithValue("@vars", varsayilan);
        cmd.Parameters.AddWithValue("@dizayn", dizaynIcerik);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Cari özel — varsa UPDATE, yoksa INSERT.</summary>
    public static async System.Threading.Tasks.Task UpsertOzelAsync(
        SqlConnection conn,
        string cariKod,
        string faturaTuru,
        string dizaynIcerik,
        System.Threading.CancellationToken ct = default)
    {
        await EnsureTableAsync(conn, ct).ConfigureAwait(false);
        int? existingId = null;
        // This lookup has no entegrator filter, so a row for the same customer and invoice type
        // with any entegrator value is updated.
        using (var sel = new SqlCommand(
            "SELECT TOP 1 id FROM CALDEVAN_ebelge_dizayn WHERE cari_kod=@cariKod AND fatura_turu=@ft", conn))
        {
            sel.Parameters.AddWithValue("@cariKod", cariKod);
            sel.Parameters.AddWithValue("@ft", faturaTuru);
            var v = await sel.ExecuteScalarAsync(ct).ConfigureAwait(false);
            if (v != null && v != DBNull.Value) existingId = System.Convert.ToInt32(v);
        }
        // Only the dizayn column of the existing row changes, and its varsayilan and created_at
        // stay as they were.
        if (existingId != null)
        {
            using var upd = new SqlCommand(
                "UPDATE CALDEVAN_ebelge_dizayn SET dizayn=@dizayn WHERE id=@id", conn);
            upd.Parameters.AddWithValue("@dizayn", dizaynIcerik);
            upd.Parameters.AddWithValue("@id", existingId.Value);
            await upd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        else
        {
            // A new customer row always gets varsayilan 0 and entegrator 'mikro'. If cariKod is an
            // empty string, the fallback query also treats this row as customer-less.
            using var ins = new SqlCommand(
                @"INSERT INTO CALDEVAN_ebelge_dizayn (entegrator, fatura_turu, cari_kod, varsayilan, dizayn, created_at)
                    VALUES ('mikro', @ft, @cariKod, 0, @dizayn, GETDATE())", conn);
            ins.Parameters.AddWithValue("@ft", faturaTuru);
            ins.Parameters.AddWithValue("@cariKod", cariKod);
            ins.Parameters.AddWithValue("@dizayn", dizaynIcerik);
            await ins.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Deleting an id that does not exist affects zero rows and raises no error.
    /// </summary>
    public static async System.Threading.Tasks.Task DeleteAsync(
        SqlConnection conn, int id, System.Threading.CancellationToken ct = default)
    {
        await EnsureTableAsync(conn, ct).ConfigureAwait(false);
        using var cmd = new SqlCommand("DELETE FROM CALDEVAN_ebelge_dizayn WHERE id=@id", conn);
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
}
