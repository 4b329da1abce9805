/*
 * Checks session tokens against the configured databases and exchanges JSON messages with the
 * server for the main window. IsSessionValidAsync and UpdateUserRoutingAsync both read the
 * database list from db_config.json, preferring a Companies array over a single Db entry. Each
 * then visits the databases in turn and skips any that fail to open or query.
 * SendWebSocketRequestAsync tags each outgoing message with a fresh id and parks a completion
 * source under that id in _pendingRequests, so the reply can be matched to the waiting caller;
 * every answered request also refreshes _latencyMs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using HttpClient = System.Net.Http.HttpClient;
using HttpMethod = System.Net.Http.HttpMethod;
using StringContent = System.Net.Http.StringContent;
using System.Windows.Markup;
using alvatix.Config;
using Microsoft.Win32;
using Microsoft.Data.SqlClient;
using QRCoder;
using PuppeteerSharp;
using System.Net.WebSockets;
using System.Net.Http;

namespace alvatix
{
    public partial class MainWindow : Window
    {
        private async Task<bool> IsSessionValidAsync(string sessionToken, string platform)
        {
            // A null or empty token returns false before any logging or database work.
            if (string.IsNullOrEmpty(sessionToken)) return false;
            // Only the first five characters are logged; a token of three characters is shown
            // whole.
            AddLog($"[DEBUG] IsSessionValidAsync başladı (Token: {sessionToken.Substring(0, Math.Min(5, sessionToken.Length))}...)");
            try
            {
                // Check the token in each configured database
                var dbsToTry = new List<string>();
                // These defaults remain when the config is missing or lacks a key. A null config
                // leaves dbsToTry empty, so the loop never runs and the method returns false.
                string host1 = "localhost", user1 = "", pass1 = "";
                string cfg = ConfigVault.ReadText("db_config.json");
                if (cfg != null)
                {
                    using var doc = JsonDocument.Parse(cfg);
                    if (doc.RootElement.TryGetProperty("Host", out var hE)) host1 = hE.GetString() ?? host1;
                    if (doc.RootElement.TryGetProperty("User", out var uE)) user1 = uE.GetString() ?? "";
                    // The stored password is decrypted before it goes into the connection string.
                    if (doc.RootElement.TryGetProperty("Pass", out var pE)) pass1 = SecurityHelper.DecryptPassword(pE.GetString() ?? "");
                     
                    // When Companies exists but is not an array, the Db entry is used instead.
                    if (doc.RootElement.TryGetProperty("Companies", out var comps) && comps.ValueKind == JsonValueKind.Array)
                    {
                        // Null entries become empty strings and are still tried.
                        foreach (var c in comps.EnumerateArray()) dbsToTry.Add(c.GetString() ?? "");
                    }
                    else if (doc.RootElement.TryGetProperty("Db", out var dbE))
                    {
                        dbsToTry.Add(dbE.GetString() ?? "");
                    }
                }

                foreach (var db in dbsToTry)
                {
                    try 
                    {
                        string conn = CreateConnectionString(host1, db, user1, pass1);
                        using var connection = new SqlConnection(conn);
                        await connection.OpenAsync();
                        string sql = "SELECT durum, expires FROM CALDEVAN_tokens WHERE token = @st AND platform = @pl";
                        using var cmd = new SqlCommand(sql, connection);
                        cmd.Parameters.AddWithValue("@st", sessionToken);
                        cmd.Parameters.AddWithValue("@pl", platform);
                        using var reader = await cmd.ExecuteReaderAsync();
                        // Only the first matching row is read; further rows for the same token in
                        // this database are ignored.
                        if (await reader.ReadAsync())
                        {
                            bool durum = reader.GetBoolean(0);
                            DateTime expires = reader.GetDateTime(1);
                            // Both values are copied into locals before the reader is closed.
                            reader.Close();
                            if (!durum) { AddLog($"[Auth] Token bulundu ama PASİF ({db})"); continue; }
                            // The expiry is compared with the local clock. For example, an expiry
                            // of 09:00 checked at 09:30 moves the search on to the next database.
                            if (expires < DateTime.Now) { AddLog($"[Auth] Token SÜRESİ DOLMUŞ: {expires} ({db})"); continue; }
                            AddLog($"[Auth] Token GEÇERLİ ({db})");
                            return true;
                        }
                    }
                    catch (Exception) { continue; }
                }
                AddLog("[Auth] Token hiçbir veritabanında bulunamadı.");
                return false;
            }
            catch (Exception ex) { AddLog($"[Auth Check] Genel hata: {ex.Message}"); return false; }
        }
        /// <summary>
        /// WebSocket üzerinden kimlikli bir istek gönderir ve cevabını bekler.
        /// Bu fonksiyon, _pendingRequests sözlüğünü kullanarak asenkron bir request-response mekanizması sağlar.
        /// Zaman aşımı sağlamak amacıyla, response için tanımlanan task'ın beklemesi için bir de Delay task'ı kullanır.
        /// </summary>
        async Task<string> SendWebSocketRequestAsync(object obj, int timeoutMs = 15000)
        {
            // The "N" format yields 32 hex digits, so the Substring(0, 5) calls in the logs cannot
            // fail.
            var id = Guid.NewGuid().ToString("N");
            var tcs = new TaskCompletionSource<string>();
            // The source is registered before sending, so a reply that arrives before the wait
            // begins still finds it.
            _pendingRequests[id] = tcs;

            try
            {
                // The object goes through a round-trip to JSON so that its properties can be
                // copied after the id. If it does not serialize to a JSON object, EnumerateObject
                // throws and the catch below removes the pending entry.
                string jsonObj = JsonSerializer.Serialize(obj);
                using var doc = JsonDocument.Parse(jsonObj);
                var root = doc.RootElement;

                using var ms = new MemoryStream();
                using (var writer = new Utf8JsonWriter(ms))
                {
                    writer.WriteStartObject();
                    writer.WriteString("id", id);
                    foreach (var prop in root.EnumerateObject())
                    {
                        prop.WriteTo(writer);
                    }
                    writer.WriteEndObject();
                }
                string msg = Encoding.UTF8.GetString(ms.ToArray());
                
                AddLog($"[WS >>] Request ({id.Substring(0, 5)}...): {jsonObj.Substring(0, Math.Min(jsonObj.Length, 100))}...");
                await SendRawJsonAsync(msg);

                // The stopwatch starts after the send completes, so the latency covers only the
                // wait for the reply.
                var stopwatch = Stopwatch.StartNew();
                var timeoutTask = Task.Delay(timeoutMs);
                // Because of ConfigureAwait(false), the rest of the method, including AddLog and
                // the _latencyMs write, may run on a thread-pool thread instead of the UI thread.
                var completedTask = await Task.WhenAny(tcs.Task, timeoutTask).ConfigureAwait(false);

                if (completedTask == tcs.Task)
                {
                    // Awaiting the finished task returns its string, or rethrows if the source was
                    // faulted or cancelled.
                    string result = await tcs.Task;
                    stopwatch.Stop();
                    _latencyMs = (int)stopwatch.ElapsedMilliseconds; // Update latency from the response wait
                    AddLog($"[WS <<] Response Received for {id.Substring(0, 5)}...");
                    return result;
                }
                else
                {
                    // After this removal, a late reply finds no source for its id.
                    _pendingRequests.TryRemove(id, out _);
                    AddLog($"[WS !!] Timeout for {id.Substring(0, 5)} after {timeoutMs}ms");
                    throw new TimeoutException($"WebSocket isteği zaman aşımına uğradı ({timeoutMs}ms).");
                }
            }
            catch (Exception) 
            {
                // This also runs for the TimeoutException thrown above; the second TryRemove
                // simply returns false.
                _pendingRequests.TryRemove(id, out _);
                throw;
            }
        }
        /// <summary>
        /// Yapılandırmadaki tüm veritabanlarında CALDEVAN_kullanicilar tablosundaki aktif kullanıcıların
        /// e-posta adreslerini toplar ve 'update_user_routing' mesajı ile sunucuya bildirir.
        /// </summary>
        private async Task UpdateUserRoutingAsync()
        {
            try
            {
                var allEmails = new HashSet<string>();
                var dbsToTry = new List<string>();
                
                // 1. Read from config
                string cfg = ConfigVault.ReadText("db_config.json");
                if (cfg != null)
                {
                    using var doc = JsonDocument.Parse(cfg);
                    if (doc.RootElement.TryGetProperty("Companies", out var comps) && comps.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var c in comps.EnumerateArray()) dbsToTry.Add(c.GetString() ?? "");
                    }
                    else if (doc.RootElement.TryGetProperty("Db", out var dbE))
                    {
                        dbsToTry.Add(dbE.GetString() ?? "");
                    }
                }

                // 2. Query each DB for user emails
                foreach (var db in dbsToTry)
                {
                    // Empty names from null or blank config entries are skipped here.
                    if (string.IsNullOrEmpty(db)) continue;
                    try 
                    {
                        // Credentials come from CreateConnectionStringForSpecificDb, not from the
                        // Host, User or Pass values of the config.
                        string conn = CreateConnectionStringForSpecificDb(db);
                        using var connection = new SqlConnection(conn);
                        await connection.OpenAsync();
                        string sql = "SELECT DISTINCT eposta FROM CALDEVAN_kullanicilar WHERE durum = 1 AND eposta IS NOT NULL AND eposta != ''";
                        using var cmd = new SqlCommand(sql, connection);
                        using var reader = await cmd.ExecuteReaderAsync();
                        while (await reader.ReadAsync())
                        {
                            var email = reader.GetString(0).Trim().ToLowerInvariant();
                            if (!string.IsNullOrEmpty(email)) allEmails.Add(email);
                        }
                    }
                    catch { /* Skip if table doesn't exist or other error */ }
                }

                // When no address is found, nothing is sent and _routedUserCount keeps its
                // previous value.
                if (allEmails.Count > 0)
                {
                    // Send to server
                    await SendJsonAsync(new
                    {
                        type = "update_user_routing",
                        emails = allEmails.ToList()
                    });
                    _routedUserCount = allEmails.Count;
                    AddLog($"[Sync] {allEmails.Count} kullanıcı yönlendirmesi sunucuya bildirildi.");
                }
            }
            catch (Exception ex) 
            {
                // Errors from config parsing or from the send land here; errors for a single
                // database were already swallowed inside the loop.
                AddLog($"[Sync !!] Routing update error: {ex.Message}");
            }
        }
    }
}
