/*
 * Handles a mobile client's logout request by marking its session token inactive in each
 * configured company database, then replying over the socket. The token and socket id come from
 * the incoming JSON. The database host, user, encrypted password and database list come from the
 * stored config. Each database gets its own connection and update, and the reply is sent after all
 * of them.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Data.SqlClient;
using Serilog;
using alvatix.Config;

namespace alvatix
{
    public partial class MainWindow : Window
    {
        private async Task HandleMobileLogoutAsync(JsonElement root)
        {
            // Missing or null fields become empty strings, so the update below still runs, using
            // an empty token.
            string token = root.TryGetProperty("session_token", out var t) ? t.GetString() ?? "" : "";
            string socketId = root.TryGetProperty("mobile_socket_id", out var s) ? s.GetString() ?? "" : "";
            AddLog($"[Mob] Çıkış isteği alındı (Socket: {socketId})");

            try
            {
                string? configJson = ConfigVault.ReadText("db_config.json");
                // When no stored config exists, no database is touched, but the logout response is
                // still sent.
                if (configJson != null)
                {
                    using var doc = JsonDocument.Parse(configJson);
                    string server = doc.RootElement.GetProperty("Host").GetString() ?? "localhost";
                    string user = doc.RootElement.GetProperty("User").GetString() ?? "";
                    string pass = SecurityHelper.DecryptPassword(doc.RootElement.GetProperty("Pass").GetString() ?? "");

                    var dbList = new List<string>();
                    // A "Companies" array takes precedence over a single "Db" value; if neither is
                    // present, the list stays empty and the loop does nothing.
                    if (doc.RootElement.TryGetProperty("Companies", out var compsArr) && compsArr.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var c in compsArr.EnumerateArray()) dbList.Add(c.GetString() ?? "");
                    }
                    else if (doc.RootElement.TryGetProperty("Db", out var dbEl))
                    {
                        dbList.Add(dbEl.GetString() ?? "");
                    }

                    foreach (var companyDb in dbList)
                    {
                        // A try block for each database means an unreachable database is only
                        // logged, and the remaining databases are still updated.
                        try
                        {
                            string connStr = CreateConnectionString(server, companyDb, user, pass);
                            using var conn = new SqlConnection(connStr);
                            await conn.OpenAsync();
                            string q = "UPDATE CALDEVAN_tokens SET durum = 0 WHERE token = @token";
                            using var cmd = new SqlCommand(q, conn);
                            cmd.Parameters.AddWithValue("@token", token);
                            await cmd.ExecuteNonQueryAsync();
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex, "Oturum token'ı pasifleştirilemedi (db={Db})", companyDb);
                        }
                    }
                }
            }
            catch (Exception ex) { AddLog($"[Mob] Logout Error: {ex.Message}"); }

            // The reply carries success = true whatever happened above; failures appear only in
            // the logs.
            await SendJsonAsync(new { type = "mobile_logout_response", mobile_socket_id = socketId, success = true }, CancellationToken.None);
            AddLog($"[Mob] Çıkış Başarılı");
        }
    }
}
