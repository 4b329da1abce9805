/*
 * Handles a mobile sign-in request and always answers it with one mobile_auth_response message. It
 * reads the credentials and client fields from the request JSON, then loads the database host, the
 * login, the encrypted password and the candidate databases from a stored config. It searches each
 * discovered database in order until one holds a row for the e-mail whose password verifies and
 * whose account is active. On a match it upgrades legacy password storage, replaces the user's
 * token for the platform, and caches the new token in _sessionUserCache. It then gathers
 * permissions, parameters, theme settings, companies, VAT rates and menu data over the same
 * connection. The success flag, the message and these collections are local variables that start
 * with failure defaults and are filled in only along the success path.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace alvatix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Errors from config loading, database discovery and each per-database query are caught
        /// and turned into the reply's message or a log line, so the caller still receives a
        /// response on the failure paths.
        /// </summary>
        private async System.Threading.Tasks.Task HandleMobileAuth(System.Text.Json.JsonElement root)
        {
            // A missing property becomes an empty string. The e-mail and the socket id are
            // trimmed. These reads run before the try block, so a property holding a number or an
            // object makes GetString throw, and the exception leaves the method before any reply
            // is sent.
            string email = (root.TryGetProperty("email", out JsonElement emailProp) ? emailProp.GetString() : "")?.Trim() ?? "";
            // The password is not trimmed, so surrounding spaces are part of it. With no fallback,
            // a JSON null leaves password and lisansKey null, and lisansKey is echoed back
            // unchanged.
            string password = (root.TryGetProperty("password", out JsonElement passwordProp) ? passwordProp.GetString() : "");
            string mobileSocketId = (root.TryGetProperty("mobile_socket_id", out JsonElement socketProp) ? socketProp.GetString() : "")?.Trim() ?? "";
            string lisansKey = (root.TryGetProperty("lisansKey", out JsonElement lisansProp) ? lisansProp.GetString() : "");
            // The platform falls back to "app" whether the property is missing or null. It scopes
            // both the revoking of old tokens and the insert of the new one.
            string platform = (root.TryGetProperty("platform", out JsonElement platformProp) ? platformProp.GetString() : "app") ?? "app";
            string type = (root.TryGetProperty("type", out JsonElement typeProp) ? typeProp.GetString() : "") ?? "";
            AddLog($"[Mob] Giriş isteği alındı: {email} (Platform: {platform}, Tip: {type})");
            bool success = false;
            // This is the wrong-credentials text, so an empty database list or a search with no
            // matching row reports the same result as a bad password.
            string message = "E-posta veya şifre hatalı.";
            string userName = "";
            string userResim = "";
            string token = "";
            string sessionDb = "";
            // On failure the reply carries the current time here together with an empty token.
            DateTime expires = DateTime.Now;
            List<string> List_Yetki_Tokens = new List<string>();
            string config_json = "{}";
            Dictionary<string, string> parametreler = new Dictionary<string, string>();
            string tema_ayarlari = "{}";
            int AppSession_UserId = 0;
            List<object> PbmsList_Firmalar = new List<object>();
            List<string> YetkiListesi = new List<string>();
            List<string> List_Favorite_Menus = new List<string>();
            List<MenuItem> Favorite_Menus = new List<MenuItem>();
            List<object> PbmsList_Kdv = new List<object>();
            string userTema = "";
            // Collects one note per searched database: found with password flags, or the error
            // text. It is also passed to the discovery step.
            List<string> diagnostics = new List<string>();
            try
            {
                // Veritabanı bilgilerini yükle
                string host = "localhost";
                // With no config file, the connection uses localhost with an empty login and an
                // empty password, and configDbs stays empty.
                string user = "";
                string pass = "";
                List<string> configDbs = new List<string>();
                // A null result means there is no stored config. In that case the defaults above
                // are used unchanged.
                string dbConfigContent = alvatix.Config.ConfigVault.ReadText("db_config.json");
                if (dbConfigContent != null)
                {
                    using (var doc = JsonDocument.Parse(dbConfigContent))
                    {
                        if (doc.RootElement.TryGetProperty("Host", out var h)) host = h.GetString() ?? host;
                        if (doc.RootElement.TryGetProperty("User", out var u)) user = u.GetString() ?? "";
                        // The stored password is decrypted before it goes into the connection
                        // string.
                        if (doc.RootElement.TryGetProperty("Pass", out var p)) pass = SecurityHelper.DecryptPassword(p.GetString() ?? "");
                        // A Companies array takes precedence over a single Db entry. Null array
                        // items are added as empty strings.
                        if (doc.RootElement.TryGetProperty("Companies", out var c) && c.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var item in c.EnumerateArray()) configDbs.Add(item.GetString() ?? "");
                        }
                        else if (doc.RootElement.TryGetProperty("Db", out var d))
                        {
                            configDbs.Add(d.GetString() ?? "");
                        }
                    }
                }

                // The first configured database becomes the session database. If it is empty, the
                // database where the user is found is used instead.
                if (configDbs.Count > 0 && !string.IsNullOrWhiteSpace(configDbs[0]))
                    sessionDb = configDbs[0];

                // The returned list fixes the search order. The first database that yields an
                // active, verified user ends the search.
                var searchDbs = await DiscoverUserDatabasesAsync(host, user, pass, configDbs, diagnostics);
                diagnostics.Add($"Host={host} | Aranan DB'ler: " + (searchDbs.Count > 0 ? string.Join(", ", searchDbs) : "(hiçbiri bulunamadı)"));
                AddLog($"[Mob] '{email}' için aranan DB'ler ({host}): {string.Join(", ", searchDbs)}");
                foreach (string currentDb in searchDbs)
                {
                    // Stops the search as soon as one database has authenticated the user.
                    if (success) break;
                    try
                    {
                        // Each database gets its own connection. The using declaration disposes it
                        // at the end of the iteration, including on continue.
                        string connString = CreateConnectionString(host, currentDb, user, pass);
                        using SqlConnection conn = new SqlConnection(connString);
                        await conn.OpenAsync();
                        // sifre_md5 kolonu opsiyonel — yoksa CAST(NULL) ile fallback
                        string sql = SifreMd5KolonuVar(conn)
                            ? "SELECT id, tamad, sifre, durum, sifre_md5 FROM CALDEVAN_kullanicilar WHERE eposta = @email"
                            : "SELECT id, tamad, sifre, durum, CAST(NULL AS NVARCHAR(32)) AS sifre_md5 FROM CALDEVAN_kullanicilar WHERE eposta = @email";
                        using SqlCommand cmd = new SqlCommand(sql, conn);
                        // The e-mail is passed as a parameter rather than being concatenated into
                        // the SQL.
                        cmd.Parameters.AddWithValue("@email", email);
                        using SqlDataReader reader = await cmd.ExecuteReaderAsync();
                        // Only the first row for the e-mail is used. When no row exists, the loop
                        // moves to the next database and the message stays as it was.
                        if (await reader.ReadAsync())
                        {
                            int userId = reader.GetInt32(0);
                            // A NULL name falls back to the e-mail, and this value becomes the
                            // reply's userName.
                            string dbName = (reader.IsDBNull(1) ? email : reader.GetString(1));
                            string dbPass = (reader.IsDBNull(2) ? "" : reader.GetString(2));
                            // A NULL status counts as active, and only an explicit false marks the
                            // account as passive.
                            bool dbDurum = reader.IsDBNull(3) || reader.GetBoolean(3);
                            // Both query variants return five columns, so column 4 is always
                            // present. A NULL value becomes an empty string, which later means
                            // there is nothing to clear.
                            string md5Val = (reader.FieldCount > 4 && !reader.IsDBNull(4)) ? reader.GetString(4) : "";
                            // The reader must be closed before further commands run on this
                            // connection, because a SqlConnection without MARS allows only one
                            // open reader.
                            reader.Close();

                            // The main column is checked first, and the md5 column is tried only
                            // when that check fails. For example, a plain-text sifre that does not
                            // match, together with a matching sifre_md5 value, gives passOk true
                            // and fromMd5 true.
                            bool passOk = SecurityHelper.VerifyUserPassword(password, dbPass);
                            // Eski md5-hash'li kullanicilar: sifre_md5 kolonuyla dogrulanir.
                            bool fromMd5 = false;
                            if (!passOk && SecurityHelper.VerifyMd5Password(password, md5Val))
                            {
                                passOk = true;
                                fromMd5 = true;
                            }
                            // Records only lengths and format flags, never the password values
                            // themselves.
                            diagnostics.Add($"{currentDb}: bulundu sifreLen={dbPass?.Length ?? 0} hashed={SecurityHelper.IsUserPasswordHashed(dbPass)} md5={SecurityHelper.IsMd5Hash(dbPass)} md5Kolon={md5Val.Length > 0} durum={dbDurum} verify={passOk}" + (fromMd5 ? " (md5 kolonundan)" : ""));
                            // The passive message appears only when the password is correct, so a
                            // wrong password on a passive account shows the credentials message.
                            // The continue lets another database with the same e-mail still
                            // succeed.
                            if (!dbDurum && passOk)
                            {
                                message = "Hesabınız pasif durumdadır.";
                                continue;
                            }
                            // A later database can still authenticate the user and overwrite this
                            // message.
                            if (!passOk)
                            {
                                message = "E-posta veya şifre hatalı.";
                                continue;
                            }
                            // Eski format (plain/md5 hex) ise PBKDF2'ye otomatik yükselt (lazy upgrade).
                            // md5 dogrulamasi gectiyse o da bu formatta — ayni sekilde yukselt.
                            // sifre_md5 kolonunda deger varsa yukseltme sirasinda temizlenir.
                            if (fromMd5 || md5Val.Length > 0 || (!SecurityHelper.IsUserPasswordHashed(dbPass)))
                            {
                                // A failed upgrade is only logged. The login still succeeds with
                                // the old stored value left in place.
                                try
                                {
                                    string upHash = SecurityHelper.HashUserPassword(password);
                                    // The md5 column is cleared only when it held a value.
                                    // Otherwise only the main column is rewritten.
                                    string upSql = md5Val.Length > 0
                                        ? "UPDATE CALDEVAN_kullanicilar SET sifre = @h, sifre_md5 = NULL WHERE id = @uid"
                                        : "UPDATE CALDEVAN_kullanicilar SET sifre = @h WHERE id = @uid";
                                    using var upCmd = new SqlCommand(upSql, conn);
                                    upCmd.Parameters.AddWithValue("@h", upHash);
                                    upCmd.Parameters.AddWithValue("@uid", userId);
                                    await upCmd.ExecuteNonQueryAsync();
                                    Serilog.Log.Information("Kullanıcı şifresi PBKDF2'ye yükseltildi (uid={Uid})", userId);
                                }
                                catch (Exception upEx)
                                {
                                    Serilog.Log.Warning(upEx, "Şifre hash yükseltme başarısız (uid={Uid})", userId);
                                }
                            }
                            // From here the login counts as successful. Errors in the remaining
                            // reads are caught separately and leave their lists partly filled.
                            success = true;
                            userName = dbName;
                            // A database set from the config keeps priority over the database
                            // where the user was found.
                            if (string.IsNullOrWhiteSpace(sessionDb)) sessionDb = currentDb;
                            message = "Hoşgeldiniz, " + userName;
                            // A new random GUID token is issued, valid for 365 days from local
                            // time.
                            token = Guid.NewGuid().ToString();
                            expires = DateTime.Now.AddDays(365.0);
                            // All earlier tokens of this user on this platform in this database
                            // are deactivated first. After the insert below, exactly one active
                            // token remains for the pair.
                            using (SqlCommand delCmd = new SqlCommand("UPDATE CALDEVAN_tokens SET durum = 0 WHERE user_id = @uid AND platform = @pl", conn))
                            {
                                delCmd.Parameters.AddWithValue("@uid", userId);
                                delCmd.Parameters.AddWithValue("@pl", platform);
                                await delCmd.ExecuteNonQueryAsync();
                            }
                            AddLog("[Mob] Giriş Başarılı (" + currentDb + "): " + userName);
                            // Kullanıcı yetkilerini oku
                            using (SqlCommand yetkiCmd = new SqlCommand("SELECT yetki_kodu, veri FROM CALDEVAN_yetkiler WHERE kullanici_id = @uid AND durum = 1", conn))
                            {
                                yetkiCmd.Parameters.AddWithValue("@uid", userId);
                                using SqlDataReader yr = await yetkiCmd.ExecuteReaderAsync();
                                // Every row adds its code to the token list. Each non-null veri
                                // overwrites config_json, so the last row read wins.
                                while (await yr.ReadAsync())
                                {
                                    if (!yr.IsDBNull(0)) List_Yetki_Tokens.Add(yr.GetString(0));
                                    if (!yr.IsDBNull(1)) config_json = yr.GetString(1);
                                }
                            }
                            // Kullanıcıya özel parametreleri oku
                            using (SqlCommand paramCmd = new SqlCommand("SELECT param_key, param_value FROM CALDEVAN_parametreler WHERE user_id = @uid", conn))
                            {
                                paramCmd.Parameters.AddWithValue("@uid", userId);
                                using SqlDataReader pr = await paramCmd.ExecuteReaderAsync();
                                while (await pr.ReadAsync())
                                {
                                    // A repeated key keeps the value of its last row.
                                    parametreler[pr.GetString(0)] = pr.IsDBNull(1) ? "" : pr.GetString(1);
                                }
                            }
                            // CALDEVAN_firma_yetkileri'nden global config_json'u da yükle
                            using (SqlCommand gCmd = new SqlCommand("SELECT TOP 1 config_json FROM CALDEVAN_firma_yetkileri ORDER BY id DESC", conn))
                            {
                                // Takes the newest row by id across the whole table, without
                                // filtering by user.
                                object gObj = await gCmd.ExecuteScalarAsync();
                                // The theme settings stay "{}" when there is no row or the value
                                // is NULL.
                                if (gObj != null && gObj != DBNull.Value) tema_ayarlari = gObj.ToString() ?? "{}";
                            }
                            // The token is written with active status 1, and the platform value
                            // matches the one used in the deactivation above.
                            using (SqlCommand tokCmd = new SqlCommand("INSERT INTO CALDEVAN_tokens (user_id, token, expires, platform, durum) VALUES (@uid, @token, @exp, @pl, 1)", conn))
                            {
                                tokCmd.Parameters.AddWithValue("@uid", userId);
                                tokCmd.Parameters.AddWithValue("@token", token);
                                tokCmd.Parameters.AddWithValue("@exp", expires);
                                tokCmd.Parameters.AddWithValue("@pl", platform);
                                await tokCmd.ExecuteNonQueryAsync();
                            }
                            // Sonraki API isteklerinin kullanıcıyı bulabilmesi için oturum cache'e yaz.
                            _sessionUserCache[token] = !string.IsNullOrWhiteSpace(email) ? email : userName;
                            // Only a successful login sets a user id, so a failed reply carries 0.
                            AppSession_UserId = userId;

                            // Kullanıcının bağlı olduğu şirketleri oku (CALDEVAN_kullanici_firmalar)
                            try
                            {
                                // Each linked company database name fills the vkn, name and db
                                // fields alike. Any error is swallowed and leaves the list as read
                                // so far.
                                using var firmCmd = new SqlCommand("SELECT firma_db FROM CALDEVAN_kullanici_firmalar WHERE kullanici_id=@uid ORDER BY id", conn);
                                firmCmd.Parameters.AddWithValue("@uid", userId);
                                using var firmRdr = await firmCmd.ExecuteReaderAsync();
                                while (await firmRdr.ReadAsync())
                                {
                                    string fdb = firmRdr.GetString(0);
                                    PbmsList_Firmalar.Add(new { vkn = fdb, name = fdb, db = fdb });
                                }
                            }
                            catch { }

                            // Kullanıcı logo/tema bilgileri (CALDEVAN_kullanicilar.resim, tema)
                            try
                            {
                                // Reads the same user row a second time for the picture and the
                                // theme. Both fields become empty strings when NULL.
                                using var logoCmd = new SqlCommand("SELECT resim, tema FROM CALDEVAN_kullanicilar WHERE id = @uid", conn);
                                logoCmd.Parameters.AddWithValue("@uid", userId);
                                using var logoRdr = await logoCmd.ExecuteReaderAsync();
                                if (await logoRdr.ReadAsync())
                                {
                                    string logo = logoRdr.IsDBNull(0) ? "" : logoRdr.GetString(0);
                                    string tema = logoRdr.IsDBNull(1) ? "" : logoRdr.GetString(1);
                                    userResim = logo;
                                    userTema = tema;
                                }
                            }
                            catch { }

                            // KDV oranlarını çek (dbo.fn_VergiYuzde SQL fonksiyonu ile)
                            try
                            {
                                // The loop runs for @sayac from 0 to 10 inclusive, producing 11
                                // rows. Each row pairs a number with the rate and the name that
                                // the two scalar functions return for it.
                                string kdv_sql = "SET NOCOUNT ON; DECLARE @sayac INT = 0; DECLARE @veri TABLE (VNo INT, Yuzde FLOAT, VergiAdi NVARCHAR(100)); WHILE @sayac <= 10 BEGIN INSERT INTO @veri (VNo, Yuzde, VergiAdi) SELECT @sayac, dbo.fn_VergiYuzde(@sayac), dbo.fn_VergiIsim(@sayac); SET @sayac = @sayac + 1; END SELECT * FROM @veri;";
                                using var kdvCmd = new SqlCommand(kdv_sql, conn);
                                using var kdvRdr = await kdvCmd.ExecuteReaderAsync();
                                while (await kdvRdr.ReadAsync())
                                {
                                    int vNo = kdvRdr.IsDBNull(0) ? 0 : kdvRdr.GetInt32(0);
                                    double yuzde = kdvRdr.IsDBNull(1) ? 0 : Convert.ToDouble(kdvRdr.GetValue(1));
                                    string isim = kdvRdr.IsDBNull(2) ? "" : kdvRdr.GetString(2);
                                    // 0. ve boş olmayan kayıtları dahil et
                                    if (vNo == 0 || !string.IsNullOrEmpty(isim))
                                    {
                                        // The rate is turned into a multiplier, so a rate of 20
                                        // gives 1.2 and a rate of 0 gives 1.0. Number 0 is always
                                        // kept and is labelled with a fixed name.
                                        PbmsList_Kdv.Add(new { 
                                            PbmsKdv = 1.0 + (yuzde / 100.0), 
                                            PbmsKdvIsmi = vNo == 0 ? "TANIMSIZ" : isim,
                                            PbmsKdvNo = vNo,
                                            PbmsKdvYuzde = yuzde
                                        });
                                    }
                                }
                            }
                            catch (Exception kdvEx) { AddLog("[Mob] KDV alınamadı: " + kdvEx.Message); }

                            // An error in the first menu query ends the whole menu block. The two
                            // later queries have their own catches, so one failing does not stop
                            // the other.
                            try
                            {
                                // 1) İzinli ana menü keyleri (parent dahil)
                                List_Favorite_Menus.Clear();
                                // Despite its name, List_Favorite_Menus receives every active menu
                                // key of the user, not only the favourites.
                                using (SqlCommand mCmd = new SqlCommand("SELECT menu_key FROM CALDEVAN_menu_yetkileri WHERE kullanici_id = @uid AND aktif = 1", conn))
                                {
                                    mCmd.Parameters.AddWithValue("@uid", userId);
                                    using SqlDataReader mr = await mCmd.ExecuteReaderAsync();
                                    while (await mr.ReadAsync()) if (!mr.IsDBNull(0)) List_Favorite_Menus.Add(mr.GetString(0));
                                }
                                // 2) Favori olarak işaretli menü keyleri (alt menü toggle için)
                                YetkiListesi.Clear();
                                // YetkiListesi holds only the favourite-marked keys and is sent as
                                // AppSession_Yetkiler.
                                try
                                {
                                    using SqlCommand fCmd = new SqlCommand("SELECT menu_key FROM CALDEVAN_menu_yetkileri WHERE kullanici_id = @uid AND aktif = 1 AND ISNULL(favoriler,0) = 1", conn);
                                    fCmd.Parameters.AddWithValue("@uid", userId);
                                    using SqlDataReader fr = await fCmd.ExecuteReaderAsync();
                                    while (await fr.ReadAsync()) if (!fr.IsDBNull(0)) YetkiListesi.Add(fr.GetString(0));
                                }
                                catch (Exception fEx) { AddLog("[Mob] Favori anahtarları okunamadı: " + fEx.Message); }

                                // 3) Favori olarak işaretli menülerin detayları
                                Favorite_Menus.Clear();
                                try
                                {
                                    // The numeric menu id is cast to text to match menu_key. Only
                                    // visible web menu rows are returned, ordered by sira.
                                    string favBulkSql = @"SELECT m.id, m.menu_link, m.menu_adi, m.menu_ust_id, m.menu_icon, m.icon_renk, m.has_sub, m.lang
                                                  FROM CALDEVAN_menu_20222 m
                                                  INNER JOIN CALDEVAN_menu_yetkileri y ON CAST(m.id AS NVARCHAR(100)) = y.menu_key AND y.aktif = 1 AND ISNULL(y.favoriler,0) = 1
                                                  WHERE y.kullanici_id = @uid AND m.platform = 'web' AND m.gorunum = 1
                                                  ORDER BY m.sira";
                                    using SqlCommand favBulkCmd = new SqlCommand(favBulkSql, conn);
                                    favBulkCmd.Parameters.AddWithValue("@uid", userId);
                                    using SqlDataReader fbr = await favBulkCmd.ExecuteReaderAsync();
                                    while (await fbr.ReadAsync())
                                    {
                                        // An empty lang value gives a default MenuLang. A parse
                                        // failure jumps to the catch, keeping the items already
                                        // added and skipping the rest.
                                        string lRaw = fbr["lang"]?.ToString();
                                        // Favorite is fixed at 1 because the join already filters
                                        // on the favourite flag.
                                        Favorite_Menus.Add(new MenuItem
                                        {
                                            Id = Convert.ToInt32(fbr["id"]),
                                            FatherId = fbr["menu_ust_id"] == DBNull.Value ? 0 : Convert.ToInt32(fbr["menu_ust_id"]),
                                            MenuName = fbr["menu_adi"]?.ToString(),
                                            Icon = fbr["menu_icon"]?.ToString(),
                                            IconColor = fbr["icon_renk"]?.ToString(),
                                            Path = string.IsNullOrEmpty(fbr["menu_link"]?.ToString()) ? null : fbr["menu_link"]?.ToString(),
                                            Favorite = 1,
                                            Lang = string.IsNullOrEmpty(lRaw) ? new MenuLang() : System.Text.Json.JsonSerializer.Deserialize<MenuLang>(lRaw)
                                        });
                                    }
                                }
                                catch (Exception favEx) { AddLog("[Mob] Favori menüler (bulk) okunamadı: " + favEx.Message); }

                                // With no permissions, the log tells apart an empty menu table
                                // from a user who has no assignments. If the count query fails,
                                // tanimliMenu stays 0 and the message reports the table as empty.
                                if (List_Favorite_Menus.Count == 0)
                                {
                                    int tanimliMenu = 0;
                                    try
                                    {
                                        using SqlCommand cCmd = new SqlCommand("SELECT COUNT(*) FROM CALDEVAN_menu", conn);
                                        object r = await cCmd.ExecuteScalarAsync();
                                        tanimliMenu = Convert.ToInt32(r);
                                    }
                                    catch { }
                                    AddLog($"[Mob] Menü BOŞ → {userName} (uid={userId}) için CALDEVAN_menu_yetkileri'nde kayıt yok. " +
                                           $"CALDEVAN_menu tanımı: {tanimliMenu}. " +
                                           (tanimliMenu == 0
                                               ? "CALDEVAN_menu BOŞ — önce sunucudan web_menus senkronu gerekiyor."
                                               : "Kullanıcı Ayarları → Modül Erişimi'nden bu kullanıcıya menü atayıp kaydedin."));
                                }
                                else
                                {
                                    AddLog($"[Mob] Menü: {List_Favorite_Menus.Count} yetki gönderiliyor (uid={userId}).");
                                }
                            }
                            catch (Exception menuEx) { AddLog("[Mob] Menü izinleri alınamadı: " + menuEx.Message); }
                            // The break ends the database loop right after a successful login.
                            AddLog("[Mob] Giriş Başarılı (" + currentDb + "): " + userName);
                            break;
                        }
                    }
                    catch (Exception qEx)
                    {
                        // The error is noted against this database, and the search moves on to the
                        // next candidate.
                        diagnostics.Add($"{currentDb}: HATA {qEx.Message}");
                        AddLog($"[Mob] {currentDb} sorgu hatası: {qEx.Message}");
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers failures in config reading, JSON parsing, decryption or discovery. The
                // error text replaces the credentials message.
                message = "Hata oluştu: " + ex.Message;
                AddLog("[Giriş İstisnası] " + ex.Message);
            }
            // The reply is sent on every path that reaches here. On failure it carries the
            // defaults set at the top: an empty token, the current time, empty lists and "{}"
            // settings.
            await SendJsonAsync(new
            {
                type = "mobile_auth_response",
                mobile_socket_id = mobileSocketId,
                success = success,
                message = message,
                userName = userName,
                token = token,
                expires = expires,
                lisansKey = lisansKey,
                List_Yetki_Tokens = List_Yetki_Tokens,
                config_json = config_json,
                parametreler = parametreler,
                tema_ayarlari = tema_ayarlari,
                AppSession = new
                {
                    UserId = AppSession_UserId,
                    UserName = userName,
                    AdSoyad = userName,
                    Resim = userResim,
                    Tema = userTema
                },
                sessionDb = sessionDb,
                PbmsList_Firmalar = PbmsList_Firmalar,
                PbmsList_Kdv = PbmsList_Kdv,
                AppSession_Yetkiler = YetkiListesi,
                Favorite_Menus = Favorite_Menus,
                List_Favorite_Menus = List_Favorite_Menus,
                diag_foundDbs = new List<string>()
            });

            // Logs the final outcome with the message that was sent to the client.
            AddLog("[Mob] Cevap: " + (success ? "OK" : "HATA") + " - " + message);
        }
    }
}
