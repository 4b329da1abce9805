/*
 * Copies a server-sent menu list and user list into every company database listed in
 * db_config.json. For each database it first makes sure the schema exists, then upserts the rows,
 * then prunes. Menu rows whose keys are absent from the payload are deleted. For users, duplicate
 * e-mails are collapsed, but users missing from the payload are kept. A failure in one database is
 * swallowed inside the loop, so the remaining databases still sync. A config or parsing failure
 * silently ends the whole sync.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.SqlClient;
using alvatix.Config;

namespace alvatix
{
    public partial class MainWindow : Window
    {
        #region 2. KULLANICI YÖNETİMİ (SERVER TABANLI)
        /// <summary>
        /// menusEl may be an array of objects or a comma-separated string. Any other kind adds no
        /// keys, so the mirroring step below deletes every menu row in each database.
        /// </summary>
        private async Task SyncMenuListAsync(JsonElement menusEl)
        {
            try {
                string? raw = ConfigVault.ReadText("db_config.json");
                List<string> companyDbs = new List<string>();
                if (raw != null) {
                    using var doc = JsonDocument.Parse(raw);
                    // A Companies array wins and Db is then ignored. Null entries become empty
                    // strings and are skipped in the loop.
                    if (doc.RootElement.TryGetProperty("Companies", out var cEl) && cEl.ValueKind == JsonValueKind.Array) foreach(var c in cEl.EnumerateArray()) companyDbs.Add(c.GetString() ?? "");
                    else if (doc.RootElement.TryGetProperty("Db", out var db)) companyDbs.Add(db.GetString() ?? "");
                }

                // With no usable config, no database is touched.
                if (companyDbs.Count == 0) return;

                foreach(var currentDb in companyDbs)
                {
                    if (string.IsNullOrEmpty(currentDb)) continue;
                    try
                    {
                        // EnsureMenuTableExistsAsync opens its own connection and swallows its
                        // errors, so a missing table only surfaces later as an upsert or delete
                        // failure.
                        string connStr = CreateConnectionStringForSpecificDb(currentDb);
                        await EnsureMenuTableExistsAsync(connStr);
                        using var cn = new SqlConnection(connStr);
                        await cn.OpenAsync();
                        
                        List<string> validKeys = new List<string>();
                        int insertedCount = 0;

                        if (menusEl.ValueKind == JsonValueKind.Array) 
                        {
                            // Each field accepts several alias names, checked in order, and the
                            // first one present wins. A key or parent value that is neither a
                            // number nor a string (for example true) makes GetString throw. That
                            // abandons the rest of this database, including the delete step.
                            foreach (var it in menusEl.EnumerateArray())
                            {
                                string menuKey = "";
                                if (it.TryGetProperty("id", out var pId)) {
                                    if (pId.ValueKind != JsonValueKind.Number) menuKey = pId.GetString() ?? "";
                                    else menuKey = pId.GetInt32().ToString();
                                } else if (it.TryGetProperty("key", out var pKey)) menuKey = pKey.GetString() ?? "";
                                else if (it.TryGetProperty("menu_key", out var pMKey)) menuKey = pMKey.GetString() ?? "";

                                string menuAdi = "";
                                if (it.TryGetProperty("menu_adi", out var pName)) menuAdi = pName.GetString() ?? "";
                                else if (it.TryGetProperty("name", out var pName2)) menuAdi = pName2.GetString() ?? "";
                                else if (it.TryGetProperty("menu_name", out var pName3)) menuAdi = pName3.GetString() ?? "";

                                string parentId = "";
                                if (it.TryGetProperty("parent_id", out var pPid)) {
                                    if (pPid.ValueKind != JsonValueKind.Number) parentId = pPid.GetString() ?? "";
                                    else parentId = pPid.GetInt32().ToString();
                                } else if (it.TryGetProperty("parent", out var pPar)) parentId = pPar.GetString() ?? "";
                                else if (it.TryGetProperty("ust_id", out var pUst)) {
                                    if (pUst.ValueKind != JsonValueKind.Number) parentId = pUst.GetString() ?? "";
                                    else parentId = pUst.GetInt32().ToString();
                                } else if (it.TryGetProperty("pid", out var pPidVal)) {
                                    if (pPidVal.ValueKind != JsonValueKind.Number) parentId = pPidVal.GetString() ?? "";
                                    else parentId = pPidVal.GetInt32().ToString();
                                }

                                int sıra = 0;
                                // GetIntFlexible accepts numeric strings, so "3" and 3 both give
                                // 3. An unreadable value gives 0.
                                if (it.TryGetProperty("sira", out var pSira)) sıra = GetIntFlexible(pSira);
                                else if (it.TryGetProperty("order", out var pOrder)) sıra = GetIntFlexible(pOrder);
                                else if (it.TryGetProperty("order_no", out var pOrderNo)) sıra = GetIntFlexible(pOrderNo);

                                string icon = it.TryGetProperty("icon", out var pIcon) ? pIcon.GetString() ?? "" : "";
                                
                                string path = "";
                                if (it.TryGetProperty("path", out var pPath)) path = pPath.GetString() ?? "";
                                else if (it.TryGetProperty("link", out var pLink)) path = pLink.GetString() ?? "";
                                else if (it.TryGetProperty("route", out var pRoute)) path = pRoute.GetString() ?? "";

                                // Items without a key are neither upserted nor added to validKeys.
                                if (string.IsNullOrEmpty(menuKey)) continue;
                                validKeys.Add(menuKey);
                                if (await UpsertMenuAsync(cn, menuKey, menuAdi, parentId, sıra, icon, path)) insertedCount++;
                            }
                        }
                        else if (menusEl.ValueKind == JsonValueKind.String)
                        {
                            string rawMenusObj = menusEl.GetString() ?? "";
                            // Each name becomes a key. For example, " Satış Raporu " is trimmed,
                            // spaces become underscores, it is lowercased and Turkish letters are
                            // folded, giving "satis_raporu". Order numbers run 0, 1, 2… over the
                            // non-empty names.
                            string[] arr = rawMenusObj.Split(new[]{','}, StringSplitOptions.RemoveEmptyEntries);
                            int sira = 0;
                            foreach (var m in arr) {
                                string name = m.Trim();
                                if (string.IsNullOrEmpty(name)) continue;
                                string key = name.Replace(" ", "_").ToLowerInvariant().Replace("ş", "s").Replace("ı", "i").Replace("ç", "c").Replace("ö", "o").Replace("ü", "u").Replace("ğ", "g");
                                validKeys.Add(key);
                                // Parent, icon and path are blank for string-form menus, and an
                                // existing row with the same key is overwritten with those blanks.
                                if (await UpsertMenuAsync(cn, key, name, "", sira++, "", "")) insertedCount++;
                            }
                        }

                        // STRICT MIRRORING
                        string delQuery;
                        List<string> keyParams = new List<string>();
                        if (validKeys.Count > 0) {
                            // One parameter per kept key, @k0 to @kN. SQL Server accepts at most
                            // 2100 parameters per request, so a list that long makes the delete
                            // throw. The per-database catch then skips it.
                            for (int i = 0; i < validKeys.Count; i++) keyParams.Add("@k" + i);
                            delQuery = $"DELETE FROM CALDEVAN_menu WHERE menu_key NOT IN ({string.Join(",", keyParams)})";
                        } else {
                            // An empty key list removes every menu row.
                            delQuery = "DELETE FROM CALDEVAN_menu";
                        }

                        using (var cmd = new SqlCommand(delQuery, cn)) {
                             for (int i = 0; i < keyParams.Count; i++) cmd.Parameters.AddWithValue(keyParams[i], validKeys[i]);
                             await cmd.ExecuteNonQueryAsync();
                        }
                    }
                    catch (Exception) { }
                }
            } catch (Exception) { }
        }

        private async Task SyncUserListAsync(JsonElement usersEl)
        {
            // A non-array payload returns here, before UpdateUserRoutingAsync runs at the end.
            if (usersEl.ValueKind != JsonValueKind.Array) return;
            try {
                string? raw = ConfigVault.ReadText("db_config.json");
                List<string> companyDbs = new List<string>();
                if (raw != null) {
                    using var doc = JsonDocument.Parse(raw);
                    if (doc.RootElement.TryGetProperty("Companies", out var cEl) && cEl.ValueKind == JsonValueKind.Array) foreach(var c in cEl.EnumerateArray()) companyDbs.Add(c.GetString() ?? "");
                    else if (doc.RootElement.TryGetProperty("Db", out var db)) companyDbs.Add(db.GetString() ?? "");
                }

                // The licence quota is applied once, so every database receives the same active
                // and inactive split.
                List<SyncUser> activeUsers = BuildLicensedUserList(usersEl);

                foreach(var currentDb in companyDbs)
                {
                    if (string.IsNullOrEmpty(currentDb)) continue;
                    try
                    {
                        string connStr = CreateConnectionStringForSpecificDb(currentDb);
                        await EnsureUsersTableExistsAsync(connStr);
                        // The user tables and default table views are ensured before this method
                        // opens its own connection.
                        await EnsureDefaultTableViewsExistAsync(connStr);
                        
                        using var cn = new SqlConnection(connStr);
                        await cn.OpenAsync();

                        foreach (var serverUser in activeUsers)
                        {
                            // A user who is active on the server but beyond the licence quota is
                            // still written, with durum 0.
                            int durum = serverUser.EffectiveActive ? 1 : 0;
                            // Only a value that looks like an MD5 hash goes to sifre_md5. An empty
                            // serverMd5 leaves the stored MD5 unchanged on update.
                            string serverMd5 = SecurityHelper.IsMd5Hash(serverUser.Sifre) ? serverUser.Sifre : "";
                            // A plain password is stored salted (PBKDF2), hashed once for all databases; the
                            // server's MD5 stays as it came until the user's first sign-in upgrades it.
                            if (serverMd5 == "" && !SecurityHelper.IsUserPasswordHashed(serverUser.Sifre))
                                serverUser.Sifre = await Task.Run(() => SecurityHelper.HashUserPassword(serverUser.Sifre));
                            
                            // An existing row never has its sifre column changed here. The
                            // password is written only when a new row is inserted, and an empty
                            // MD5 is stored as NULL on insert.
                            string upsertQuery = @"
                                IF EXISTS (SELECT 1 FROM CALDEVAN_kullanicilar WHERE eposta = @eposta)
                                    UPDATE CALDEVAN_kullanicilar
                                       SET tamad=@tamad, telefon=@tel, durum=@durum,
                                           sifre_md5 = CASE WHEN @sifremd5 = '' THEN sifre_md5 ELSE @sifremd5 END
                                     WHERE eposta=@eposta
                                ELSE
                                    INSERT INTO CALDEVAN_kullanicilar (tamad, eposta, sifre, sifre_md5, telefon, durum)
                                    VALUES (@tamad, @eposta, @sifre, NULLIF(@sifremd5,''), @tel, @durum)";

                            using (var cmd = new SqlCommand(upsertQuery, cn)) {
                                cmd.Parameters.AddWithValue("@tamad", serverUser.TamAd);
                                cmd.Parameters.AddWithValue("@eposta", serverUser.Eposta);
                                cmd.Parameters.AddWithValue("@sifre", serverUser.Sifre);
                                cmd.Parameters.AddWithValue("@sifremd5", serverMd5);
                                cmd.Parameters.AddWithValue("@tel", serverUser.Tel);
                                cmd.Parameters.AddWithValue("@durum", durum);
                                await cmd.ExecuteNonQueryAsync();
                            }
                        }

                        // Remove duplicate emails, keep the newest ID
                        string delDupQuery = @"
                            DELETE FROM CALDEVAN_kullanicilar 
                            WHERE id NOT IN (
                                SELECT MAX(id) 
                                FROM CALDEVAN_kullanicilar 
                                GROUP BY eposta
                            )";
                        // This runs after all upserts, so it also prunes duplicates that existed
                        // before this sync. It keeps the row with the highest id for each eposta.
                        using (var cmd = new SqlCommand(delDupQuery, cn)) {
                             await cmd.ExecuteNonQueryAsync();
                        }
                    }
                    catch (Exception) { }
                }
            } catch (Exception) { }
            // This runs even when the config could not be read or every database failed. The call
            // is not awaited here.
            UpdateUserRoutingAsync();
        }
        #endregion
    }
}
