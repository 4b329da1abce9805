/*
 * Makes a client-tagged operation run once per client_uid. TryReserveAsync inserts the uid; the
 * table's primary key rejects a second insert, and that rejection is what marks a repeat. A repeat
 * gets back whatever sonuc_json the first run stored through SaveResultAsync. The first run must
 * call SaveResultAsync after finishing, or later repeats get a null result.
 */
using Microsoft.Data.SqlClient;
using System.Collections.Concurrent;

namespace alvatix;

/// <summary>Tekil clientUid ile ayni islem ikinci kez calistirilirsa DB'den gelen onceki sonucu geri verir;
/// boylece cift kayit acilmaz.</summary>
internal static class Idempotency
{
    /// <summary>
    /// client_uid is the primary key, and TryReserveAsync relies on that for duplicate detection.
    /// </summary>
    public static async Task EnsureTableAsync(SqlConnection conn, CancellationToken ct = default)
    {
        const string sql = @"
IF OBJECT_ID('dbo.CALDEVAN_idempotency','U') IS NULL
CREATE TABLE dbo.CALDEVAN_idempotency (
  client_uid NVARCHAR(100) NOT NULL PRIMARY KEY,
  evrak      NVARCHAR(60)  NULL,
  action     NVARCHAR(60)  NULL,
  reqid      NVARCHAR(120) NULL,
  sonuc_json NVARCHAR(MAX) NULL,
  olusturma  DATETIME NOT NULL CONSTRAINT DF_iybidem_ol DEFAULT GETDATE());";
        using var cmd = new SqlCommand(sql, conn);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <returns>(first, json): ilk gelis ise (true, null); aksi halde (false, onceki sonuc).</returns>
    public static async Task<(bool first, string? json)> TryReserveAsync(SqlConnection conn, string uid, string? evrak, string? action, string? reqId, CancellationToken ct = default)
    {
        await EnsureTableAsync(conn, ct).ConfigureAwait(false);
        const string sql = @"INSERT INTO CALDEVAN_idempotency (client_uid, evrak, action, reqid) VALUES (@u,@e,@a,@r)";
        using var ins = new SqlCommand(sql, conn);
        ins.Parameters.AddWithValue("@u", uid);
        ins.Parameters.AddWithValue("@e", (object?)evrak ?? DBNull.Value);
        ins.Parameters.AddWithValue("@a", (object?)action ?? DBNull.Value);
        ins.Parameters.AddWithValue("@r", (object?)reqId ?? DBNull.Value);
        // SQL Server numbers 2627 and 2601 are primary-key and unique-index violations. Only these
        // mean "already reserved"; any other SqlException propagates to the caller.
        try { await ins.ExecuteNonQueryAsync(ct).ConfigureAwait(false); return (true, null); }
        catch (SqlException ex) when (ex.Number == 2627 || ex.Number == 2601) { }
        // Daha onceki kayit var -> onceki sonucu don
        using var sel = new SqlCommand("SELECT sonuc_json FROM CALDEVAN_idempotency WHERE client_uid=@u", conn);
        sel.Parameters.AddWithValue("@u", uid);
        var json = await sel.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return (false, json as string);
    }

    /// <summary>Sonucu ayri, kisa omurlu bir baglanti uzerinden kaydeder; ana baglantiyi etkilemez.</summary>
    public static async Task SaveResultAsync(string connStr, string uid, string frameJson)
    {
        try
        {
            // The update uses its own connection opened from connStr, not the caller's connection.
            using var c = new SqlConnection(connStr);
            await c.OpenAsync().ConfigureAwait(false);
            using var upd = new SqlCommand("UPDATE CALDEVAN_idempotency SET sonuc_json=@j WHERE client_uid=@u", c);
            // A size of -1 binds NVARCHAR(MAX), so a long frameJson is not cut to an inferred
            // length.
            upd.Parameters.Add("@j", System.Data.SqlDbType.NVarChar, -1).Value = frameJson;
            upd.Parameters.AddWithValue("@u", uid);
            // If the uid was never reserved, this updates zero rows and nothing is stored.
            await upd.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
        catch { /* sonuc kaydedilemezse sessizce gec */ }
    }
}
