/*
 * Pushes settings and default-view data into every company database listed in db_config.json. Both
 * methods read that list the same way: a "Companies" array is preferred, otherwise a single "Db"
 * name is used, and empty names are skipped. The settings writer has EnsureMenuTableExistsAsync
 * prepare the database before it truncates, while the view sync creates its own table if missing
 * and rewrites it inside one transaction per database. Each database has its own try block, so a
 * failure in one does not stop the loop over the rest.
 */
using QRCoder;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Data.SqlClient;
using alvatix.Config;

namespace alvatix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Writes the settings JSON as the single row of CALDEVAN_firma_yetkileri in every configured
        /// company database. Every exception is swallowed, so a failing database is skipped without
        /// any log entry.
        /// </summary>
        private async Task CleanOldDefaultTablesAsync(JsonElement settingsEl)
        {
            try
            {
                // GetRawText keeps the element's JSON text as received, so the stored value
                // matches the input exactly, whatever its shape.
                string settingsJson = settingsEl.GetRawText();

                var dbNames = new List<string>();
                // A null result leaves dbNames empty, so the loop below writes nothing.
                var json = ConfigVault.ReadText("db_config.json");
                if (json != null)
                    using (JsonDocument doc = JsonDocument.Parse(json))
                    {
                        // "Db" is read only when "Companies" is absent or not an array;
                        // {"Companies":[],"Db":"X"} yields no names. A non-string entry makes
                        // GetString throw, and the outer catch then ends the method before any
                        // database is written.
                        if (doc.RootElement.TryGetProperty("Companies", out var comps) && comps.ValueKind == JsonValueKind.Array)
                            foreach (var c in comps.EnumerateArray()) dbNames.Add(c.GetString() ?? "");
                        else if (doc.RootElement.TryGetProperty("Db", out var d)) dbNames.Add(d.GetString() ?? "");
                    }

                foreach (var dbName in dbNames)
                {
                    if (string.IsNullOrEmpty(dbName)) continue;
                    try
                    {
                        string connStr = CreateConnectionStringForSpecificDb(dbName);
                        // This call gets only the connection string and is awaited before this
                        // method opens its own connection.
                        await EnsureMenuTableExistsAsync(connStr);
                        using SqlConnection conn = new SqlConnection(connStr);
                        await conn.OpenAsync();
                        // Both statements run as one batch without an explicit transaction; when
                        // both succeed the table holds exactly one row with the latest settings.
                        string sql = @"
                            TRUNCATE TABLE CALDEVAN_firma_yetkileri;
                            INSERT INTO CALDEVAN_firma_yetkileri (config_json) VALUES (@json)";
                        using SqlCommand cmd = new SqlCommand(sql, conn);
                        // Passing the JSON as a parameter keeps its quotes and other characters
                        // from being read as SQL.
                        cmd.Parameters.AddWithValue("@json", settingsJson);
                        await cmd.ExecuteNonQueryAsync();
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Replaces every row of CALDEVAN_varsayilantablo with the given views in each company database.
        /// An empty or non-array input returns before any database is touched, so existing rows are
        /// kept.
        /// </summary>
        private async Task SyncDefaultVarsayilantableToAllCompaniesAsync(JsonElement viewsEl)
        {
            // Returning here means an empty array cannot wipe the existing views.
            if (viewsEl.ValueKind != JsonValueKind.Array || viewsEl.GetArrayLength() == 0) return;
            try
            {
                var dbNames = new List<string>();
                var json = ConfigVault.ReadText("db_config.json");
                if (json != null)
                    using (JsonDocument doc = JsonDocument.Parse(json))
                    {
                        if (doc.RootElement.TryGetProperty("Companies", out var comps) && comps.ValueKind == JsonValueKind.Array)
                            foreach (var c in comps.EnumerateArray()) dbNames.Add(c.GetString() ?? "");
                        else if (doc.RootElement.TryGetProperty("Db", out var d)) dbNames.Add(d.GetString() ?? "");
                    }
                // No configured company means there is nothing to sync.
                if (dbNames.Count == 0) return;

                foreach (var dbName in dbNames)
                {
                    if (string.IsNullOrEmpty(dbName)) continue;
                    try
                    {
                        string connStr = CreateConnectionStringForSpecificDb(dbName);
                        using SqlConnection conn = new SqlConnection(connStr);
                        await conn.OpenAsync();

                        // CALDEVAN_varsayilantablo sema kontrol
                        string supSql = @"IF OBJECT_ID('CALDEVAN_varsayilantablo','U') IS NULL
                            CREATE TABLE CALDEVAN_varsayilantablo (id INT PRIMARY KEY, prefix NVARCHAR(500), veri NVARCHAR(MAX));";
                        // Table creation runs before the transaction, so the table stays even when
                        // the later writes are rolled back.
                        using (var supCmd = new SqlCommand(supSql, conn))
                        {
                            await supCmd.ExecuteNonQueryAsync();
                        }

                        using SqlTransaction tx = conn.BeginTransaction();
                        try
                        {
                            // The delete runs inside the transaction, so a rollback restores the
                            // previous rows.
                            using var delCmd = new SqlCommand("DELETE FROM CALDEVAN_varsayilantablo", conn, tx);
                            await delCmd.ExecuteNonQueryAsync();

                            int inserted = 0;
                            foreach (var el in viewsEl.EnumerateArray())
                            {
                                // A numeric id is read with GetInt32, and a string id is parsed:
                                // "7" gives 7, while "abc" or a missing id gives 0 and the entry
                                // is skipped below.
                                int id = el.TryGetProperty("id", out var idEl)
                                    ? (idEl.ValueKind == JsonValueKind.Number ? idEl.GetInt32()
                                       : (int.TryParse(idEl.GetString(), out int p) ? p : 0))
                                    : 0;
                                string prefix = el.TryGetProperty("prefix", out var pEl) ? pEl.GetString() ?? "" : "";
                                // A string veri is stored as its text; an object or array is
                                // stored as raw JSON, so {"a":1} is saved as the text {"a":1}. A
                                // missing veri becomes an empty string.
                                string? veri = el.TryGetProperty("veri", out var vEl)
                                    ? (vEl.ValueKind == JsonValueKind.String ? vEl.GetString() ?? "" : vEl.GetRawText())
                                    : "";
                                // Entries without a usable id or prefix are skipped and are not
                                // counted in inserted.
                                if (id == 0 || string.IsNullOrEmpty(prefix)) continue;

                                using var iCmd = new SqlCommand(
                                    "INSERT INTO CALDEVAN_varsayilantablo (id, prefix, veri) VALUES (@id,@px,@v)", conn, tx);
                                iCmd.Parameters.AddWithValue("@id", id);
                                iCmd.Parameters.AddWithValue("@px", prefix);
                                iCmd.Parameters.AddWithValue("@v", veri ?? (object)DBNull.Value);
                                await iCmd.ExecuteNonQueryAsync();
                                inserted++;
                            }
                            // Commit happens only after every insert has succeeded, so readers
                            // never see a half-written set.
                            tx.Commit();
                            AddLog($"[Sync] {dbName}: {inserted} varsayılan görünüm güncellendi.");
                        }
                        catch (Exception ex)
                        {
                            // Any failed insert, such as a duplicate id hitting the primary key,
                            // undoes the delete too, leaving the earlier views in place.
                            tx.Rollback();
                            AddLog($"[Sync !!] Varsayılan görünüm yazma hatası ({dbName}): {ex.Message}");
                        }
                    }
                    catch (Exception ex) { AddLog($"[Sync !!] Varsayılan görünüm DB hatası ({dbName}): {ex.Message}"); }
                }
            }
            catch (Exception) { }
        }
    }
}
