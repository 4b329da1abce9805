/*
 * Stores per-user notifications in a SQL Server table. EnsureNotificationTablesExistAsync creates
 * the table only when it is absent. BildirimEkleAsync writes one unread row for each platform it
 * is given. Both methods open their own connection from the string kept since construction, so the
 * table must exist before the first insert succeeds.
 */
using Microsoft.Data.SqlClient;

namespace alvatix;

/// <summary>
/// Kullanıcı bildirimleri (CALDEVAN_bildirimler): her platform için bir satır; okunmamış olarak
/// eklenir.
/// </summary>
public class NotificationService
{
    private readonly string _connectionString;

    public NotificationService(string connectionString)
    {
        _connectionString = connectionString;
    }

    public async Task EnsureNotificationTablesExistAsync()
    {
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);
        // The OBJECT_ID check lets this run on every start: an existing table and its rows are
        // left untouched.
        await using var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.CALDEVAN_bildirimler','U') IS NULL
    CREATE TABLE dbo.CALDEVAN_bildirimler (
        id INT IDENTITY(1,1) PRIMARY KEY, kullanici_id INT NOT NULL,
        title NVARCHAR(255) NULL, message NVARCHAR(MAX) NULL, [page] NVARCHAR(255) NULL,
        platform NVARCHAR(20) NOT NULL DEFAULT 'web', okundu BIT NOT NULL DEFAULT 0,
        create_date DATETIME NOT NULL DEFAULT GETDATE());", conn);
        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    /// <summary>Bildirimi verilen her platform için ayrı satır olarak ekler.</summary>
    public async Task BildirimEkleAsync(int kullaniciId, string title, string message, string page, string[] platforms)
    {
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);
        // All inserts share one open connection but no transaction, so a failure on a later
        // platform leaves the rows already written for earlier ones. An empty array opens the
        // connection and inserts nothing.
        foreach (var platform in platforms)
        {
            await using var cmd = new SqlCommand(@"
INSERT INTO CALDEVAN_bildirimler (kullanici_id, title, message, [page], platform, okundu, create_date)
VALUES (@kid, @title, @message, @page, @platform, 0, GETDATE())", conn);
            cmd.Parameters.AddWithValue("@kid", kullaniciId);
            // A null title, message or page is stored as an empty string, not as a database NULL.
            cmd.Parameters.AddWithValue("@title", title ?? "");
            cmd.Parameters.AddWithValue("@message", message ?? "");
            cmd.Parameters.AddWithValue("@page", page ?? "");
            cmd.Parameters.AddWithValue("@platform", platform);
            await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
    }
}
