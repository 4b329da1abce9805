/*
 * Keeps the conditional e-Fatura/e-İrsaliye rules in a SQL Server table, with list, upsert, update
 * and delete calls, and turns the active rules into extra Note texts for a document. Every public
 * data method first awaits EnsureTableAsync, which uses the static `_ensured` flag and
 * `_ensureGate` semaphore so the table and column DDL runs at most once per process.
 * EvaluateNotesAsync calls ListAsync and keeps only active rows whose path matches the document
 * type. For each of those it pulls the SQL out of the `%%SQL.` markup with ExtractSql, runs it
 * with the document GUID and collects first-column values.
 */
using System.Globalization;
using Microsoft.Data.SqlClient;
using Serilog;

namespace alvatix;

/// <summary>
/// `CALDEVAN_eislem_kriterleri` tablosundaki e-Fatura/e-İrsaliye koşullu kural satırı.
/// </summary>
public sealed class EislemKriterRow
{
    public int Id;
    /// <summary>
    /// The default of 1 matches the column default and the value ListAsync uses when the column is
    /// NULL.
    /// </summary>
    public int EBelgeTipi = 1; // 3=İrsaliye, diğerleri Fatura olarak değerlendiriliyor
    /// <summary>
    /// Together with EBelgeTipi this is the key InsertAsync matches on. Deger holds the target
    /// path, and Sorgu holds the `%%SQL.` markup.
    /// </summary>
    public int KriterKey;
    public bool Pasif;
    public string Deger = "", Sorgu = "";
}

public static class EislemKriterleriStore
{
    /// <summary>
    /// Volatile so that the unlocked read in EnsureTableAsync sees a write made while another
    /// caller held the semaphore. It is set only after the DDL succeeds, so a timeout leaves it
    /// false and the next call tries again.
    /// </summary>
    static volatile bool _ensured;

    /// <summary>
    /// Tablonun ve kolonlarının var olduğundan emin olur — tek seferlik DDL, semafor için 20 sn,
    /// DDL için 15 sn tavanı; süre aşılırsa uyarı yazılıp tablo var sayılarak devam edilir.
    /// </summary>
    public static async Task EnsureTableAsync(SqlConnection conn, CancellationToken ct = default)
    {
        if (_ensured) return;
        // Waits at most 20 s. If the caller's token is cancelled during the wait, WaitAsync throws
        // instead of returning false.
        if (!await _ensureGate.WaitAsync(TimeSpan.FromSeconds(20), ct).ConfigureAwait(false))
        {
            Log.Warning("EnsureTableAsync: semafor 20s içinde alınamadı — DDL atlandı, tablo zaten var sayılıp devam ediliyor. [{Kaynak}]", SrcKaynak);
            return;
        }
        try
        {
            // Checked again because another caller may have finished the DDL while this one was
            // waiting.
            if (_ensured) return;
            using CancellationTokenSource ddlCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked token fires either on the caller's cancellation or after 15 s.
            ddlCts.CancelAfter(TimeSpan.FromSeconds(15));
            try
            {
                await EnsureTableCoreAsync(conn, ddlCts.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when ((ex is OperationCanceledException || ex is SqlException) && ddlCts.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                // The filter lets execution reach here only when the 15 s timer caused the failure
                // and the caller's token did not. Caller cancellation and any other error still
                // propagate.
                Log.Warning("EnsureTableAsync: DDL 15s içinde tamamlanamadı — bu turda atlanıyor, tablo zaten var sayılıyor. [{Kaynak}]", SrcKaynak);
                return;
            }
            _ensured = true;
        }
        finally
        {
            // Runs on every path, including the early returns, so later callers are not left
            // waiting on the gate.
            _ensureGate.Release();
        }
    }

    /// <summary>
    /// Creates the table with only the identity column, then adds any listed column it lacks. An
    /// existing table therefore gains new columns while keeping its rows.
    /// </summary>
    static async Task EnsureTableCoreAsync(SqlConnection conn, CancellationToken ct)
    {
        const string tableSql = @"
                IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'CALDEVAN_eislem_kriterleri')
                BEGIN
                    CREATE TABLE CALDEVAN_eislem_kriterleri (
                        id INT IDENTITY(1,1) PRIMARY KEY
                    );
                END";
        using (SqlCommand cmd = new(tableSql, conn))
        {
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // Eksik kolonlar tek tek ekleniyor
        foreach ((string ad, string defaultSpec) in Columns)
        {
            // Name and type come from the constant Columns array. The sys.columns guard makes a
            // rerun a no-op, and on SQL Server a NOT NULL column with a DEFAULT gets that default
            // filled into existing rows.
            string alterSql = $@"
                    IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID('CALDEVAN_eislem_kriterleri') AND name = '{ad}')
                    BEGIN
                        ALTER TABLE CALDEVAN_eislem_kriterleri ADD [{ad}] {defaultSpec};
                    END";
            using SqlCommand cmd = new(alterSql, conn);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The DDL adds the columns in this order. The SELECT in ListAsync names the columns
    /// explicitly, so it does not depend on column order.
    /// </summary>
    static readonly (string ad, string spec)[] Columns =
    {
        ("eBelgeTipi", "INT NOT NULL DEFAULT 1"),
        ("kriterKey", "INT NOT NULL DEFAULT 0"),
        ("deger", "NVARCHAR(255) NULL"),
        ("sorgu", "NVARCHAR(MAX) NULL"),
        ("pasif", "BIT NOT NULL DEFAULT 0"),
    };

    /// <summary>
    /// Returns passive rows too, ordered by kriterKey and then id, which fixes the order in which
    /// EvaluateNotesAsync emits notes.
    /// </summary>
    public static async Task<List<EislemKriterRow>> ListAsync(SqlConnection conn, int eBelgeTipi, CancellationToken ct = default)
    {
        await EnsureTableAsync(conn, ct).ConfigureAwait(false);
        List<EislemKriterRow> list = new();
        using SqlCommand cmd = new(@"SELECT id, eBelgeTipi, kriterKey, deger, sorgu, pasif FROM CALDEVAN_eislem_kriterleri WHERE eBelgeTipi=@t ORDER BY kriterKey, id", conn);
        cmd.Parameters.AddWithValue("@t", eBelgeTipi);
        using SqlDataReader rd = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await rd.ReadAsync(ct).ConfigureAwait(false))
        {
            // The NULL fallbacks mirror the column defaults: type 1, key 0, empty strings and
            // pasif false.
            list.Add(new EislemKriterRow
            {
                Id = rd.IsDBNull(0) ? 0 : Convert.ToInt32(rd.GetValue(0), CultureInfo.InvariantCulture),
                EBelgeTipi = rd.IsDBNull(1) ? 1 : Convert.ToInt32(rd.GetValue(1), CultureInfo.InvariantCulture),
                KriterKey = rd.IsDBNull(2) ? 0 : Convert.ToInt32(rd.GetValue(2), CultureInfo.InvariantCulture),
                Deger = rd.IsDBNull(3) ? "" : Convert.ToString(rd.GetValue(3), CultureInfo.InvariantCulture) ?? "",
                Sorgu = rd.IsDBNull(4) ? "" : Convert.ToString(rd.GetValue(4), CultureInfo.InvariantCulture) ?? "",
                Pasif = !rd.IsDBNull(5) && Convert.ToBoolean(rd.GetValue(5), CultureInfo.InvariantCulture),
            });
        }
        return list;
    }

    /// <summary>
    /// Works as an upsert on (eBelgeTipi, kriterKey). If a matching row exists, its deger, sorgu
    /// and pasif are overwritten and the first matching id is returned; otherwise a row is inserted
    /// and SCOPE_IDENTITY is returned. For example, calling it twice with type 3 and key 5 returns
    /// the same id both times. A NULL result becomes 0.
    /// </summary>
    public static async Task<int> InsertAsync(SqlConnection conn, int eBelgeTipi, int kriterKey, string deger, string sorgu, bool pasif, CancellationToken ct = default)
    {
        await EnsureTableAsync(conn, ct).ConfigureAwait(false);
        using SqlCommand cmd = new(@"
                IF EXISTS (SELECT 1 FROM CALDEVAN_eislem_kriterleri WHERE eBelgeTipi = @t AND kriterKey = @k)
                BEGIN
                    UPDATE CALDEVAN_eislem_kriterleri SET deger = @deger, sorgu = @sorgu, pasif = @pasif
                    WHERE eBelgeTipi = @t AND kriterKey = @k;
                    SELECT TOP 1 id FROM CALDEVAN_eislem_kriterleri WHERE eBelgeTipi = @t AND kriterKey = @k;
                END
                ELSE
                BEGIN
                    INSERT INTO CALDEVAN_eislem_kriterleri (eBelgeTipi, kriterKey, deger, sorgu, pasif)
                    VALUES (@t, @k, @deger, @sorgu, @pasif);
                    SELECT CAST(SCOPE_IDENTITY() AS INT);
                END", conn);
        cmd.Parameters.AddWithValue("@t", eBelgeTipi);
        cmd.Parameters.AddWithValue("@k", kriterKey);
        cmd.Parameters.AddWithValue("@deger", deger ?? "");
        cmd.Parameters.AddWithValue("@sorgu", sorgu ?? "");
        cmd.Parameters.AddWithValue("@pasif", pasif);
        object? id = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return id == null || id == DBNull.Value ? 0 : Convert.ToInt32(id, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Changes only deger, sorgu and pasif by id, leaving type and key as they are. An unknown id
    /// affects zero rows and raises nothing.
    /// </summary>
    public static async Task UpdateAsync(SqlConnection conn, int id, string deger, string sorgu, bool pasif, CancellationToken ct = default)
    {
        await EnsureTableAsync(conn, ct).ConfigureAwait(false);
        using SqlCommand cmd = new(@"UPDATE CALDEVAN_eislem_kriterleri SET deger=@deger, sorgu=@sorgu, pasif=@pasif WHERE id=@id", conn);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@deger", deger ?? "");
        cmd.Parameters.AddWithValue("@sorgu", sorgu ?? "");
        cmd.Parameters.AddWithValue("@pasif", pasif);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public static async Task DeleteAsync(SqlConnection conn, int id, CancellationToken ct = default)
    {
        await EnsureTableAsync(conn, ct).ConfigureAwait(false);
        using SqlCommand cmd = new(@"DELETE FROM CALDEVAN_eislem_kriterleri WHERE id=@id", conn);
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// `%%SQL.` ... `%%` söz dizimi: `%%SQL.` açılışını arar; yoksa (düz metin veya boş) `null`.
    /// Kapanış `%%` varsa oradan keser, yoksa metnin sonuna kadar alır.
    /// </summary>
    static string? ExtractSql(string sorgu)
    {
        string s = (sorgu ?? "").Trim();
        // The opening is matched case-insensitively, and any text before it is dropped.
        int i = s.IndexOf("%%SQL.", StringComparison.OrdinalIgnoreCase);
        if (i < 0) return null;
        s = s[(i + "%%SQL.".Length)..];
        // LastIndexOf keeps any `%%` inside the query body. For example, `  %%SQL.SELECT x%%  ` is
        // trimmed, loses the 6-character opening to give `SELECT x%%`, and is then cut to `SELECT
        // x`.
        int kapanis = s.LastIndexOf("%%", StringComparison.Ordinal);
        if (kapanis >= 0) s = s[..kapanis];
        s = s.Trim();
        return string.IsNullOrEmpty(s) ? null : s;
    }

    /// <summary>
    /// Kriterleri (e-İrsaliye/e-Fatura) değerlendirip belgenin Note alanına eklenecek ek
    /// metinleri döndürür. Tüm hatalar yalnız uyarı olarak loglanır; gönderim durdurulmaz.
    /// </summary>
    public static async Task<List<string>> EvaluateNotesAsync(SqlConnection conn, int eBelgeTipi, string evrakGuidStr, CancellationToken ct = default)
    {
        // Returned on every path. If the outer catch fires, notes gathered before the failure are
        // still returned.
        List<string> notes = new();
        try
        {
            // A blank GUID means no rule queries run at all.
            if (string.IsNullOrWhiteSpace(evrakGuidStr)) return notes;
            List<EislemKriterRow> kriterler = await ListAsync(conn, eBelgeTipi, ct).ConfigureAwait(false);
            if (kriterler.Count == 0) return notes;

            // Only a rule whose Deger equals this path, ignoring case, is applied. The despatch
            // type gets the DespatchAdvice path, and any other type gets the Invoice path.
            string beklenenYol = eBelgeTipi == (int)EBelgeTipi.Irsaliye ? "DespatchAdvice/Note" : "Invoice/Note";
            foreach (EislemKriterRow satir in kriterler)
            {
                if (satir.Pasif) continue;
                string yol = (satir.Deger ?? "").Trim();
                if (string.IsNullOrEmpty(yol)) continue; // Değer boş = yok sayılıyor
                if (!string.Equals(yol, beklenenYol, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Warning("EislemKriterleri: kriter {Key} yolu '{Yol}' bu fazda uygulanmıyor (yalnız {Beklenen}) — atlandı.", satir.KriterKey, yol, beklenenYol);
                    continue;
                }
                string? sql = ExtractSql(satir.Sorgu);
                if (sql == null)
                {
                    Log.Warning("EislemKriterleri: kriter {Key} sorgusu %%SQL. ... %% biçiminde değil/boş — atlandı.", satir.KriterKey);
                    continue;
                }
                try
                {
                    using SqlCommand cmd = new(sql, conn);
                    // Each rule query is limited to 10 s, so a slow query costs at most that long
                    // before its failure is logged below.
                    cmd.CommandTimeout = 10;
                    // A parsable GUID is bound as uniqueidentifier. Both parameter names carry the
                    // same value, so a rule query may use either.
                    if (Guid.TryParse(evrakGuidStr, out Guid guid))
                    {
                        cmd.Parameters.Add("@CGuid", System.Data.SqlDbType.UniqueIdentifier).Value = guid;
                        cmd.Parameters.Add("@SGuid", System.Data.SqlDbType.UniqueIdentifier).Value = guid;
                    }
                    else
                    {
                        cmd.Parameters.AddWithValue("@CGuid", evrakGuidStr); // Guid değilse metin olarak geçiliyor
                        cmd.Parameters.AddWithValue("@SGuid", evrakGuidStr);
                    }
                    using SqlDataReader rd = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                    int satirSayac = 0;
                    // At most 20 rows are read per rule, and only the first column of each. For
                    // example, rows "A", NULL and " B " yield the notes "A" and "B".
                    while (satirSayac < 20 && await rd.ReadAsync(ct).ConfigureAwait(false))
                    {
                        satirSayac++;
                        if (rd.FieldCount > 0 && !rd.IsDBNull(0))
                        {
                            string deger = Convert.ToString(rd.GetValue(0), CultureInfo.InvariantCulture) ?? "";
                            if (!string.IsNullOrWhiteSpace(deger)) notes.Add(deger.Trim());
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failing rule is only logged, and the loop moves on to the next rule.
                    Log.Warning(ex, "EislemKriterleri: kriter {Key} ({Yol}) sorgusu çalıştırılamadı — atlandı, gönderim devam ediyor.", satir.KriterKey, yol);
                }
            }
        }
        catch (Exception ex)
        {
            // Catches failures outside a single rule query, for example from ListAsync or the
            // table DDL.
            Log.Warning(ex, "EislemKriterleri: kriter değerlendirme genel hatası — ek Note'suz devam ediliyor (eBelgeTipi={Tip}).", eBelgeTipi);
        }
        return notes;
    }

    static readonly SemaphoreSlim _ensureGate = new(1, 1);
    const string SrcKaynak = "EislemKriterleriStore";
}
