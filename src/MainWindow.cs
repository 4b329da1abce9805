using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Xml.XPath;
using System.Xml.Xsl;
using QRCoder;
using Microsoft.Data.SqlClient;
namespace alvatix
{
public partial class MainWindow : Window, IComponentConnector
{
		/// <summary>
		/// Handles one incoming socket message. It first hands a reply to the request waiting on
		/// its id. Otherwise it routes the message by its "type" (or "tip") value, or, when neither
		/// key exists, by the presence of "cmd", "evrakTipi" or "stoklar"+"cariKod". After the
		/// switch it scans the same message for menus, default views, users and company
		/// permissions. Branches that return early skip that scan. Parse and handler exceptions are
		/// only logged, so the caller's receive loop keeps running.
		/// </summary>
		private async Task ProcessWebSocketMessageAsync(string message, System.Threading.CancellationToken token)
		{
			if (string.IsNullOrWhiteSpace(message)) return;
			
			// Only the first 150 characters are logged, and "..." is appended even to short
			// messages. A 400-character message logs characters 0–149 plus "...".
			AddLog("[WS <<] Data: " + message.Substring(0, Math.Min(message.Length, 150)) + "...");
			
			string reqId = null;
			try {
				using (JsonDocument doc = JsonDocument.Parse(message))
				{
					JsonElement root = doc.RootElement;
					// Eşitleme parçaları geliş sırasıyla kuyruğa yazılır; öteki mesajlar alma döngüsünü bekletmeden işlenir.
					bool esitlemeParcasi = (root.TryGetProperty("type", out var turEl) || root.TryGetProperty("tip", out turEl))
						&& turEl.ValueKind == JsonValueKind.String && turEl.GetString()!.ToLowerInvariant() is "veri-esitle" or "veri_esitle";
					// Task.Yield hands control back to the caller at once, and the rest of the
					// method runs later on the scheduler. Sync parts skip it, so they reach the
					// queue write synchronously before the caller reads the next message.
					if (!esitlemeParcasi) await Task.Yield();

					if (root.TryGetProperty("id", out JsonElement idEl))
					{
						// A numeric id is taken as its raw JSON text, so 42 becomes "42" and can
						// match a pending key stored as text.
						reqId = idEl.ValueKind == JsonValueKind.String ? idEl.GetString() : idEl.ToString();
						
						// AWAIT BEKLEYEN API CEVABI MI?
						if (!string.IsNullOrEmpty(reqId) && _pendingRequests.TryRemove(reqId, out var tcs))
						{
							AddLog("[WS <<] Matched response for ID: " + reqId);
							// The entry was removed before completing it, so a second reply with
							// the same id finds no waiter and falls through to normal routing.
							// Returning here also skips the menu and user scans below.
							tcs.SetResult(message);
							return; // Await'e verildiyse is orada biter!
						}
						else if (!string.IsNullOrEmpty(reqId) && reqId.StartsWith("req_"))
						{
							// Ids with the "req_" prefix that have no waiter are only logged. The
							// message still continues through the routing below.
							AddLog("[WS ??] Unmatched response ID: " + reqId);
						}
					}

					JsonElement typeEl = default;
					bool hasType = false;
					if (root.TryGetProperty("type", out typeEl)) hasType = true;
					else if (root.TryGetProperty("tip", out typeEl)) hasType = true;

					// Messages without a type are handled by payload shape only. Every branch here
					// returns, so none of them reaches the menu, user or permission scans at the
					// end.
					if (!hasType) {
						// INCOMING CMD OR BUSINESS REQUEST HANDLING
						if (root.TryGetProperty("cmd", out JsonElement cmdDirEl))
						{
							await HandleCmdAsync(cmdDirEl.GetString(), reqId, token);
							return;
						}
						else if (root.TryGetProperty("evrakTipi", out JsonElement reqEvrak))
						{
							string tipi = reqEvrak.GetString() ?? "";
							string actionStr = root.TryGetProperty("action", out JsonElement actEl) ? actEl.GetString() ?? "" : "";
							// When there is no "payload" key, the whole message is used as the
							// payload.
							var payload = root.TryGetProperty("payload", out JsonElement pEl) ? pEl : root;
							await HandleBusinessRequestAsync(reqId, tipi, actionStr, payload, token);
							return;
						}
						else if (root.TryGetProperty("stoklar", out JsonElement _) && root.TryGetProperty("cariKod", out JsonElement _))
						{
							string actionStr = "kaydet";
							if (root.TryGetProperty("action", out JsonElement actEl)) actionStr = actEl.GetString() ?? "kaydet";
							// A bare document with "stoklar" and "cariKod" is treated as an order
							// ("siparis"), with action "kaydet" unless the message names another
							// one.
							await HandleBusinessRequestAsync(reqId, "siparis", actionStr, root, token);
							return;
						}
						return;
					}
					
					// Lowercasing lets "Welcome" and "welcome" match the same case. A non-string
					// type value makes GetString throw, which ends in the generic catch and is
					// logged.
					string type = typeEl.GetString()?.ToLowerInvariant() ?? "";
					
					switch (type)
					{
						case "welcome":
							await SendAuthToSocketAsync(token);
							break;

					case "mobile_auth_request":
					case "global_login":
						AddLog("[Mob] Giriş isteği geldi: " + (root.TryGetProperty("email", out var _me) ? _me.GetString() : "Bilinmeyen"));
						// Fire-and-forget: the switch does not wait for the mobile login to
						// finish.
						_ = HandleMobileAuth(root);
							break;
							
						case "success":
						case "auth_success":
							IsAuthenticated = true;
							string msg = "Giriş Başarılı";
							if (root.TryGetProperty("message", out JsonElement msgElem)) msg = msgElem.GetString() ?? msg;
							else if (root.TryGetProperty("mesaj", out JsonElement mesajElem)) msg = mesajElem.GetString() ?? msg;
							UpdateLicenseStatus("Lisans aktif", true);
							UpdateWebSocketStatus("Bağlandı", true);
							// The welcome name is only updated when the message has
							// erpSettings.username. Otherwise the current name stays.
							if (root.TryGetProperty("erpSettings", out JsonElement dataEl) && dataEl.TryGetProperty("username", out JsonElement userEl)) SetWelcomeUser(userEl.GetString());

							TryReadLicenseDates(root);
							
							// Lisans / Paket Kaydı (Tüm Bilgilerle)
							var licInfo = LicenseInfo.FromAuthRoot(root);
							// When no license info can be built from the message, the previous
							// _licenseInfo and cache are kept unchanged.
							if (licInfo != null)
							{
								_licenseInfo = licInfo;
								LicenseCache.Save(licInfo);
								
								if (this.OwnsCore) {
									EnsureLicenseUsersAsync();
								}

								// The stored end date is only overwritten when the server sends
								// one. A license without an end date leaves the old value.
								if (licInfo.EndDate.HasValue) _licenseEnd = licInfo.EndDate.Value;
								// Invoke blocks this thread until the UI thread has redrawn the
								// license, user and package cards.
								this.Dispatcher.Invoke(() => { RenderLicenseCard(); RenderUserCard(); RenderPackageCard(); });
							}
							
							// The active-user limit is re-read on every successful auth, even when
							// no license info was built above.
							_maxActiveUsers = ReadMaxActiveUsers(root);
							UpdateUserRoutingAsync();
							_ = alvatix.Sozlesmeler.BekleyenleriGonderAsync(this);

							UpdateUpdateStatus("Güncellemeler Denetleniyor...");
							// Because of ConfigureAwait(false), the code after this await,
							// including the menu and user scans, continues on a thread-pool thread
							// rather than the UI thread.
							await SendPingCheckUpdate(token).ConfigureAwait(false);
							break;

					case "license_updated":
					case "refresh_menus":
						// These notifications are answered by sending the auth message again
						// rather than by reading any data from this message.
						await SendAuthToSocketAsync(token);
						break;
							
						case "auth_error":
							IsAuthenticated = false;
							// When the "message" key is missing, the text shown is "Hata".
							string errAuth = root.TryGetProperty("message", out JsonElement msgAuthErr) ? msgAuthErr.GetString() ?? "Hata" : "Hata";
							UpdateLicenseStatus("HATA: " + errAuth, false);
							UpdateWebSocketStatus("✗ Kimlik Doğrulama Başarısız", false);
							break;
							
						case "check_update":
							// Source-level latency measurement
							if (_pingPending) {
								// Milliseconds = tick difference × 1000 / Frequency, multiplied
								// first so integer division keeps precision. With Frequency
								// 10,000,000 and a difference of 2,500,000 ticks the result is
								// 250. Clearing _pingPending stops a later check_update from
								// overwriting this value without a new ping.
								_latencyMs = (int)((System.Diagnostics.Stopwatch.GetTimestamp() - _pingSentTick) * 1000 / System.Diagnostics.Stopwatch.Frequency);
								_pingPending = false;
							}
							
							// Update info can be nested under "update" or sit directly on the
							// root. Both are passed to the same parser.
							if (root.TryGetProperty("update", out JsonElement updateChkEl) && updateChkEl.ValueKind == JsonValueKind.Object)
							{
								await ProcessUpdateJson(updateChkEl, token);
							}
							else
							{
								await ProcessUpdateJson(root, token); // Fallback: belki root üzerinden geliyordur
							}
							break;

						case "veri-esitle":
						case "veri_esitle":
							// Seri işleme: Channel kuyruğuna atılır, arka plan task sırayla işler
							VeriEsitleKuyrugunuBaslat();
							// Clone is needed because the JsonDocument is disposed at the end of
							// the using block, while the queued element is read later by the
							// background consumer.
							_veriEsitleKuyrugu.Writer.TryWrite((root.Clone(), token));
							break;
							
						case "message":
							if (root.TryGetProperty("message", out JsonElement msgEl)) { var _m = msgEl.GetString(); }
							if (root.TryGetProperty("data", out JsonElement dataEl2))
							{
								string action = "";
								if (dataEl2.TryGetProperty("action", out JsonElement acEl)) action = acEl.GetString() ?? "";
								
								// Data is routed as a business request when its action is one of
								// the two save names, or when it carries "evrakTipi" or "stoklar".
								// Any other data only updates the status text.
								if (action == "satisfaturasi_kaydet" || action == "siparis_kaydet" || dataEl2.TryGetProperty("evrakTipi", out _) || dataEl2.TryGetProperty("stoklar", out _))
								{
									string evrakTipi = "siparis";
									// An explicit evrakTipi wins. Otherwise "satisfaturasi_kaydet"
									// maps to "satisfaturasi", and everything else stays
									// "siparis".
									if (dataEl2.TryGetProperty("evrakTipi", out JsonElement ev)) evrakTipi = ev.GetString() ?? evrakTipi;
									else if (action == "satisfaturasi_kaydet") evrakTipi = "satisfaturasi";
									
									string actionStr = "kaydet";
									// The action is passed through unchanged when present. For
									// example, {"action":"siparis_kaydet","stoklar":[...]} yields
									// type "siparis" with action "siparis_kaydet". The value
									// "kaydet" is used only when the action key is absent.
									if (dataEl2.TryGetProperty("action", out JsonElement actEl)) actionStr = actEl.GetString() ?? actionStr;

									await HandleBusinessRequestAsync(reqId, evrakTipi, actionStr, dataEl2, token);
								}
								else UpdateWebSocketStatus("Komut alındı: " + action, true);
							}
							break;
							
						case "error":
							// A missing message shows "Hata", while a message key holding null
							// shows "Bilinmeyen Hata".
							string errMsg = root.TryGetProperty("message", out JsonElement errEl) ? errEl.GetString() ?? "Bilinmeyen Hata" : "Hata";
							UpdateWebSocketStatus("Sunucu Hatası: " + errMsg, false);
							break;
						case "mobile_session_check":
								await HandleMobileSessionCheckAsync(root);
								break;
					case "mobile_logout_request":
							await HandleMobileLogoutAsync(root);
							break;
					case "business":
							string evrakTipi2 = root.TryGetProperty("evrakTipi", out var etEl) ? etEl.GetString() ?? "" : "";
							string action2 = root.TryGetProperty("action", out var acEl2) ? acEl2.GetString() ?? "" : "";
							// Here evrakTipi and action sit on the root, and the whole root is
							// passed as the payload.
							await HandleBusinessRequestAsync(reqId, evrakTipi2, action2, root, token);
							break;
					case "yetkikaydet":
					case "save_detailed_permissions":
						// Not awaited: the switch moves on while the permissions are still being
						// saved.
						HandleSaveUserDetailedPermissionsAsync(root);
						break;
					case "get_user_params":
					case "delete_user":
					case "get_users":
					case "get_user_permissions":
					case "save_user_full":
					case "copy_user_settings":

						// These types are accepted with no action in this method. They still fall
						// out of the switch into the scans below, so a user list in such a message
						// is synced.
						break;

					default:
						if (root.TryGetProperty("cmd", out JsonElement cmdEl)) {
							await HandleCmdAsync(cmdEl.GetString(), reqId, token);
						}
						else if (root.TryGetProperty("update", out JsonElement updateEl) && updateEl.ValueKind == JsonValueKind.Object) {
							await ProcessUpdateJson(updateEl, token);
						}
						else if (root.TryGetProperty("command", out JsonElement cmdDirectEl) && root.TryGetProperty("download_url", out JsonElement urlEl)) {
							if (cmdDirectEl.GetString() == "update") {
								string downloadUrl = urlEl.GetString() ?? "";
								string targetVer = root.TryGetProperty("target_version", out JsonElement verEl) ? verEl.GetString() ?? CurrentAppVersion : CurrentAppVersion;
								await HandleUpdateCommandAsync(downloadUrl, targetVer, "", false, token);
							}
						}
						break;
					}

				JsonElement menusEl = default;
				bool hasMenus = false;
				// "web_menus" counts only as a non-empty array. Otherwise "menus" is taken in any
				// JSON kind, then "detaylar.menus". For example, web_menus [] together with menus
				// [...] uses menus.
				if (root.TryGetProperty("web_menus", out menusEl) && menusEl.ValueKind == JsonValueKind.Array && menusEl.GetArrayLength() > 0) hasMenus = true;
				else if (root.TryGetProperty("menus", out menusEl)) hasMenus = true;
				else if (root.TryGetProperty("detaylar", out JsonElement dtMenus) && dtMenus.TryGetProperty("menus", out menusEl)) hasMenus = true;

				if (hasMenus)
				{
					// Cloned because the sync is not awaited and may outlive the disposed
					// JsonDocument. The same holds for the views, users and permissions below.
					var el = menusEl.Clone();
					SyncMenuListAsync(el);
				}

				JsonElement viewsEl = default;
						// Default views are only synced when "default_views" is a non-empty array.
						// There is no fallback under "detaylar".
						if (root.TryGetProperty("default_views", out viewsEl) && viewsEl.ValueKind == JsonValueKind.Array && viewsEl.GetArrayLength() > 0)
						{
							var vEl = viewsEl.Clone();
							SyncDefaultVarsayilantableToAllCompaniesAsync(vEl);
						}

						JsonElement usersEl = default;
						bool hasUsers = false;
						if (root.TryGetProperty("users", out usersEl)) hasUsers = true;
						else if (root.TryGetProperty("detaylar", out JsonElement dtUsers) && dtUsers.TryGetProperty("users", out usersEl)) hasUsers = true;

						if (hasUsers)
						{
							var uEl = usersEl.Clone();
							SyncUserListAsync(uEl);
						}
						
						JsonElement firmaYetkileriEl = default;
						bool hasFirmaYetkileri = false;
						if (root.TryGetProperty("firma_yetkileri", out firmaYetkileriEl)) hasFirmaYetkileri = true;
						else if (root.TryGetProperty("detaylar", out JsonElement dtYtk) && dtYtk.TryGetProperty("firma_yetkileri", out firmaYetkileriEl)) hasFirmaYetkileri = true;
						
						if (hasFirmaYetkileri)
						{
							var yEl = firmaYetkileriEl.Clone();
							// The company permission list, from the root or from "detaylar", is
							// what decides which old default tables are cleaned.
							CleanOldDefaultTablesAsync(yEl);
						 }
						
					}
				}
				catch (JsonException jex) {
					// Malformed JSON lands here. Any request waiting on this reply is not
					// completed by this message.
					AddLog("[WS !!] JSON Parse Error: " + jex.Message);
				}
				catch (Exception ex) {
					AddLog("[WS !!] Message Processing Error: " + ex.Message);
				}
			}

			/// <summary>
			/// Decides whether an update applies and how to start it. "available" decides when
			/// present, and only JSON true counts, so the string "true" means no update. Without
			/// "available", the mere presence of "latest_version" means an update is available.
			/// </summary>
			private async Task ProcessUpdateJson(JsonElement updateEl, System.Threading.CancellationToken token)
			{
				bool updAvail = false;
				if (updateEl.TryGetProperty("available", out JsonElement availEl))
					updAvail = availEl.ValueKind == JsonValueKind.True;
				else if (updateEl.TryGetProperty("latest_version", out _))
					updAvail = true; 

				if (updAvail)
				{
					string downloadUrl = "";
					if (updateEl.TryGetProperty("download_url", out JsonElement urlEl))
						downloadUrl = urlEl.GetString() ?? "";
						
					string targetVer = CurrentAppVersion;
					if (updateEl.TryGetProperty("latest_version", out JsonElement verEl))
						targetVer = verEl.GetString() ?? targetVer;
						
					string notes = "";
					if (updateEl.TryGetProperty("notes", out JsonElement notEl))
						notes = notEl.GetString() ?? "";

					bool force = false;
					if (updateEl.TryGetProperty("force", out JsonElement forceEl))
					{
						// Force accepts JSON true, any non-zero integer, or the strings "1" and
						// "true" in any case. For example, 2 → forced, "yes" → not forced, and 1.5
						// → not forced because TryGetInt32 fails.
						force = forceEl.ValueKind == JsonValueKind.True || 
								(forceEl.ValueKind == JsonValueKind.Number && forceEl.TryGetInt32(out int fInt) && fInt != 0) || 
								(forceEl.ValueKind == JsonValueKind.String && (forceEl.GetString() == "1" || string.Equals(forceEl.GetString(), "true", StringComparison.OrdinalIgnoreCase)));
					}
					
					// Sürüm zorunluluğu kontrolü (min_version / exe_min_version): 
					// Sunucudan gelen minimum sürüm şartı mevcut sürümle karşılaştırılır. 
					// Eğer mevcut sürüm bu eşiğin altındaysa, bu zorunlu bir güncelleme olarak işlenir.
					string minVersionReq = "";
					// "min_version" takes precedence over "exe_min_version", and only string
					// values are read.
					if (updateEl.TryGetProperty("min_version", out JsonElement minVerEl) && minVerEl.ValueKind == JsonValueKind.String)
						minVersionReq = minVerEl.GetString() ?? "";
					else if (updateEl.TryGetProperty("exe_min_version", out JsonElement exeMinVerEl) && exeMinVerEl.ValueKind == JsonValueKind.String)
						minVersionReq = exeMinVerEl.GetString() ?? "";

					if (!string.IsNullOrEmpty(minVersionReq))
					{
						// A minimum-version requirement can only raise force to true. It never
						// clears a force flag sent by the server.
						if (IsVersionLess(CurrentAppVersion, minVersionReq))
						{
							force = true;
						}
					}
						
					// With no download URL, the status shows up to date only when the target
					// equals the running version. Any other target leaves the status untouched.
					if (!string.IsNullOrEmpty(downloadUrl))
					{
						await HandleUpdateCommandAsync(downloadUrl, targetVer, notes, force, token);
					}
					else if (string.Equals(CurrentAppVersion, targetVer, StringComparison.OrdinalIgnoreCase))
					{
						UpdateUpdateStatus("Sürümünüz Güncel");
					}
				}
				else
				{
					UpdateUpdateStatus("Sürümünüz Güncel");
				}
			}		private async Task HandleCmdAsync(string cmd, string reqId, System.Threading.CancellationToken token)
		{
			if (string.IsNullOrEmpty(cmd)) return;
			cmd = cmd.ToLowerInvariant();

			if (cmd == "ui") {
				object info = await GetUiInfoAsync().ConfigureAwait(false);
				await SendJsonAsync(new { type = "ui", data = info }, token).ConfigureAwait(false);
			}
			else if (cmd == "xaml") {
				string xamlContent = await GetXamlAsync().ConfigureAwait(false);
				await SendJsonAsync(new { type = "xaml", data = xamlContent }, token).ConfigureAwait(false);
			}
			else {
				await SendJsonAsync(new { type = "error", message = "Unknown cmd: " + cmd }, token).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Stores a license key sent over the socket and replies with an auth_response carrying the
		/// request id: 400 for a bad key, 200 on save, 500 with the exception text on failure.
		/// </summary>
		private async Task HandleAuthMessageAsync(string reqId, string licenseKey, System.Threading.CancellationToken token)
		{
			try
			{
				UpdateWebSocketStatus("Cihaz Kimliği Doğrulanıyor...", false);
				
				// Bağlantının kurulmasını bekle
				for (int retry = 0; !IsConnected && retry < 45; retry++) await Task.Delay(1000);
				
				// Keys shorter than 8 characters are rejected. For example, "abc" gets status 400
				// and nothing is saved.
				if (string.IsNullOrWhiteSpace(licenseKey) || licenseKey.Length < 8)
				{
					await SendJsonAsync(new { id = reqId, type = "auth_response", status = 400, success = false, message = "Invalid licenseKey" }, token).ConfigureAwait(false);
					return;
				}

				SaveLicenseToStore(licenseKey);
				UpdateLicenseStatus("Lisans yüklendi (WebSocket).", true);
				await SendJsonAsync(new { id = reqId, type = "auth_response", status = 200, success = true, message = "Lisans kaydedildi" }, token).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				await SendJsonAsync(new { id = reqId, type = "auth_response", status = 500, success = false, message = ex.Message }, token).ConfigureAwait(false);
			}
		}

	/// <summary>
	/// Deserializes the payload with the shared MikroJson options and passes it to the V16 service
	/// for the company's connection string. The service result is returned as is, and a JSON null
	/// payload or any exception becomes a success=false object.
	/// </summary>
	private async Task<object> CreateSalesDispatchAsync(JsonElement payload, string companyCode, System.Threading.CancellationToken token)
	{
		try
		{
			string conn = CreateConnectionString(companyCode);
			var options = MikroJson.Deserialize;
			var req = JsonSerializer.Deserialize<SalesInvoiceRequest>(payload.GetRawText(), options);
			if (req == null) return new { success = false, message = "Geçersiz veri formatı." };
			var service = new MikroV16Service(conn);
			return await service.SaveSalesDispatchAsync(req);
		}
		catch (Exception ex)
		{
			return new { success = false, message = ex.Message };
		}
	}

		/// <summary>
		/// Reads the config JSON from the newest row, meaning the highest id. It returns null for
		/// no row, a NULL column or any error, and callers cannot tell these cases apart.
		/// </summary>
		private async Task<string> GetCompanyConfigJsonAsync(string companyCode = null)
		{
			try
			{
				string conn = CreateConnectionString(companyCode);
				using (SqlConnection connection = new SqlConnection(conn))
				{
					await connection.OpenAsync();
					string sql = "SELECT TOP 1 config_json FROM CALDEVAN_firma_yetkileri ORDER BY id DESC";
					using (SqlCommand command = new SqlCommand(sql, connection))
					{
						var scalar = await command.ExecuteScalarAsync();
						return scalar?.ToString();
					}
				}
			}
			catch { return null; }
		}

	/// <summary>
	/// Builds the V2 API body from the company config and the payload, POSTs it, and returns a
	/// success/failure object. All exceptions are turned into a failure message instead of being
	/// thrown.
	/// </summary>
	private async Task<object> PostToMikroApiV2Async(JsonElement payload, string evrakTipi, string companyCode, System.Threading.CancellationToken token)
	{
		try
		{
			// Veritabanından firma yapılandırmasını çekerek MikroApi V2 parametrelerini belirle
			string configJson = await GetCompanyConfigJsonAsync(companyCode);
			string apiKey = "";
			string firmaKodu = "";
			string kullaniciKodu = "";
			string hashCode = "";
			// Precedence for the working year: the current year, then the payload's numeric
			// CalismaYili/calismaYili, then the config's calismaYili (number or numeric string),
			// which overrides both.
			int calismaYili = DateTime.Now.Year;
			
			// Payload içindeki calismaYili parametresi de kontrol edilir
			if (payload.ValueKind == JsonValueKind.Object)
			{
				// "CalismaYili" is tried first. If it exists but is not a number, the lowercase
				// key is not consulted and the default remains.
				if (payload.TryGetProperty("CalismaYili", out JsonElement cyEl) || payload.TryGetProperty("calismaYili", out cyEl))
				{
					if (cyEl.ValueKind == JsonValueKind.Number) calismaYili = cyEl.GetInt32();
				}
			}
			
			if (!string.IsNullOrEmpty(configJson))
			{
				// Invalid config JSON throws here and is reported through the outer catch as a
				// connection error.
				using (JsonDocument doc = JsonDocument.Parse(configJson))
				{
					JsonElement root = doc.RootElement;
					if (root.TryGetProperty("MikroApi", out JsonElement apiEl))
					{
						if (apiEl.TryGetProperty("apiKey", out JsonElement keyEl)) apiKey = keyEl.GetString() ?? "";
						if (apiEl.TryGetProperty("firmaKodu", out JsonElement fEl)) firmaKodu = fEl.GetString() ?? "";
						if (apiEl.TryGetProperty("kullaniciKodu", out JsonElement kEl)) kullaniciKodu = kEl.GetString() ?? "";
						if (apiEl.TryGetProperty("sifre", out JsonElement pEl)) 
						{
							// The password is hashed at the moment of each call, so the result
							// depends on the time the request is built.
							string rawSifre = pEl.GetString() ?? "";
							// MikroApi v2: Sifre = HASH(GECERLI TARIH SIFRE)
							hashCode = GenerateMikroHash(rawSifre);
						}
						
						// calismaYili ayarı (MikroApi:calismaYili)
						if (apiEl.TryGetProperty("calismaYili", out JsonElement cyApiEl))
						{
							if (cyApiEl.ValueKind == JsonValueKind.Number) calismaYili = cyApiEl.GetInt32();
							else if (cyApiEl.ValueKind == JsonValueKind.String && int.TryParse(cyApiEl.GetString(), out int parsedCY)) calismaYili = parsedCY;
						}
					}
				}
			}

			object evraklar;

			// Sipariş / fatura modelini Mikro API evrak formatına dönüştür
			if (payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("stoklar", out var stoklarEl))
			{
				var mikroSatirlar = new List<object>();
				if (payload.TryGetProperty("stoklar", out var sEl) && sEl.ValueKind == JsonValueKind.Array)
				{
					int satirSira = 0;
					string evrakSeri = payload.TryGetProperty("evrakSeri", out var esEl) ? esEl.GetString() ?? "" : "";
					// A non-numeric evrakNo becomes 0. A fractional or out-of-range number makes
					// GetInt32 throw, which ends in the outer catch.
					int evrakNo = payload.TryGetProperty("evrakNo", out var enEl) ? (enEl.ValueKind == JsonValueKind.Number ? enEl.GetInt32() : 0) : 0;
					string cariKod = payload.TryGetProperty("cariKod", out var ccEl) ? ccEl.GetString() ?? "" : "";
					string sipTarih = payload.TryGetProperty("sipTarih", out var stEl) ? stEl.GetString() ?? "" : DateTime.Now.ToString("yyyy-MM-dd");
					string teslimTarih = payload.TryGetProperty("teslimTarih", out var tEl) ? tEl.GetString() ?? "" : DateTime.Now.ToString("yyyy-MM-dd");
					int depoKodu = payload.TryGetProperty("depoKodu", out var dEl) ? (dEl.ValueKind == JsonValueKind.Number ? dEl.GetInt32() : 0) : 0;
					
					// One line per stock row, with Sira counting from 0, so two rows get 0 and 1.
					// Header values are repeated on every line. A row-level numeric "depo"
					// overrides depoKodu, and KarmaKoli is 1 only for rows whose "cinsi" is
					// exactly "Hizmet".
					foreach (var s in sEl.EnumerateArray())
					{
						mikroSatirlar.Add(new {
							StokKod = s.TryGetProperty("stokKod", out var se) ? se.GetString() : "",
							Miktar = s.TryGetProperty("adet", out var ae) ? (ae.ValueKind == JsonValueKind.Number ? ae.GetDouble() : 0.0) : 0.0,
							Fiyat = s.TryGetProperty("birimFiyat", out var fe) ? (fe.ValueKind == JsonValueKind.Number ? fe.GetDouble() : 0.0) : 0.0,
							Sira = satirSira++,
							SiparisSeri = evrakSeri,
							SiparisSira = evrakNo,
							CariKodu = cariKod,
							SiparisTarih = sipTarih,
							TeslimTarih = teslimTarih,
							Depo = s.TryGetProperty("depo", out var de) ? (de.ValueKind == JsonValueKind.Number ? de.GetInt32() : depoKodu) : depoKodu,
							KdvPrntr = s.TryGetProperty("kdvPrntr", out var ke) ? (ke.ValueKind == JsonValueKind.Number ? ke.GetInt32() : 0) : 0,
							Doviz = payload.TryGetProperty("doviz", out var doe) ? (doe.ValueKind == JsonValueKind.Number ? doe.GetInt32() : 0) : 0,
							DovizKuru = payload.TryGetProperty("dovizKuru", out var dke) ? (dke.ValueKind == JsonValueKind.Number ? dke.GetDouble() : 1.0) : 1.0,
							OdemePlanNo = payload.TryGetProperty("odemePlani", out var ope) ? (ope.ValueKind == JsonValueKind.Number ? ope.GetInt32() : 0) : 0,
							KarmaKoli = s.TryGetProperty("cinsi", out var cin) && cin.GetString() == "Hizmet" ? 1 : 0,
							Notu = s.TryGetProperty("aciklama", out var ace) ? ace.GetString() : "",
							Iskonto = s.TryGetProperty("iskonto", out var iske) ? (iske.ValueKind == JsonValueKind.Number ? iske.GetDouble() : 0.0) : 0.0,
							Iskonto2 = s.TryGetProperty("iskonto2", out var iske2) ? (iske2.ValueKind == JsonValueKind.Number ? iske2.GetDouble() : 0.0) : 0.0,
							Iskonto3 = s.TryGetProperty("iskonto3", out var iske3) ? (iske3.ValueKind == JsonValueKind.Number ? iske3.GetDouble() : 0.0) : 0.0,
							Iskonto4 = s.TryGetProperty("iskonto4", out var iske4) ? (iske4.ValueKind == JsonValueKind.Number ? iske4.GetDouble() : 0.0) : 0.0,
							Iskonto5 = s.TryGetProperty("iskonto5", out var iske5) ? (iske5.ValueKind == JsonValueKind.Number ? iske5.GetDouble() : 0.0) : 0.0,
							Iskonto6 = s.TryGetProperty("iskonto6", out var iske6) ? (iske6.ValueKind == JsonValueKind.Number ? iske6.GetDouble() : 0.0) : 0.0,
							ProjeKodu = s.TryGetProperty("proje", out var pe) ? pe.GetString() :
										  (payload.TryGetProperty("projeKodu", out var ppe) ? ppe.GetString() : ""),
							SormegKodu = payload.TryGetProperty("sormKodu", out var pse) ? pse.GetString() : "",
							OdemeBelgeNo = payload.TryGetProperty("belgeNo", out var pbe) ? pbe.GetString() : "",
							guid = s.TryGetProperty("guid", out var ge) ? ge.GetString() : "00000000-0000-0000-0000-000000000000"
						});
					}
				}

				// Açıklamalar Listesi
				var mikroAciklamalar = new List<object>();
				if (payload.TryGetProperty("aciklamalarData", out var aciklamalarEl) && aciklamalarEl.ValueKind == JsonValueKind.Object)
				{
					// Every non-empty string value becomes one description entry in property
					// order. A numeric value makes GetString throw and fails the whole request
					// through the outer catch.
					foreach (JsonProperty prop in aciklamalarEl.EnumerateObject())
					{
						var val = prop.Value;
						string text = val.GetString();
						if (!string.IsNullOrEmpty(text))
						{
							mikroAciklamalar.Add(new {
								Aciklama_ = text
							});
						}
					}
				}

				// The stock branch always produces a one-element document array.
				evraklar = new[] { new { EvrakAciklamalari = mikroAciklamalar, EvrakSatirlari = mikroSatirlar } };
			}
			else
			{
				// Eğer zaten doğrudan Array/evraklar gelmişse
				evraklar = payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("evraklar", out var evArr) ? evArr : payload;
			}

			var mikroPayloadObj = new
			{
				Mikro = new
				{
					ApiKey = apiKey,
					CalismaYili = calismaYili,
					FirmaKodu = firmaKodu,
					KullaniciKodu = kullaniciKodu,
					Sifre = hashCode,
					Evraklar = evraklar
				}
			};

			// Mikro POST metodu: firma ayarlarındaki API testinin adresine (kayıtlı ayar, yoksa localhost:8094)
			string endpoint = alvatix.Mikro.MikroBaglantiAyari.ApiAdresi().TabanAdres + "/Api/apiMethods/" + (evrakTipi == "siparis" ? "SiparisKaydetV2" : "FaturaKaydetV2");
			// The endpoint above sends "siparis" to SiparisKaydetV2 and every other type to
			// FaturaKaydetV2. These options set no naming policy, so properties go out exactly as
			// declared, including the lowercase "guid" and "Aciklama_".
			var cleanOptions = new JsonSerializerOptions { WriteIndented = true };
			var content = new StringContent(JsonSerializer.Serialize(mikroPayloadObj, cleanOptions), Encoding.UTF8, "application/json");

			// Cancellation or a network failure throws here and becomes the connection-error
			// result.
			var response = await _httpClient.PostAsync(endpoint, content, token);
			string respBody = await response.Content.ReadAsStringAsync();
			if (response.IsSuccessStatusCode)
			{
				// A non-JSON success body is returned raw under "body" instead of "data".
				try { return new { success = true, status = (int)response.StatusCode, data = JsonSerializer.Deserialize<JsonElement>(respBody) }; } 
				catch { return new { success = true, body = respBody }; }
			}
			// On a non-success status, the raw response body is returned as "error" along with the
			// numeric status.
			return new { success = false, status = (int)response.StatusCode, error = respBody };
		}
		catch (Exception ex)
		{
			return new { success = false, message = "Mikro API Bağlantı Hatası: " + ex.Message };
		}
	}

	/// <summary>
	/// Delegates to the shared hash routine with the local current time, so two calls made at
	/// different moments can give different values.
	/// </summary>
	private string GenerateMikroHash(string rawPass)
		// MikroApi v2 formülü: HASH(GuncelTarih SIFRE)
		=> alvatix.Mikro.MikroApiClient.SifreHash(rawPass, DateTime.Now);
	}
}
