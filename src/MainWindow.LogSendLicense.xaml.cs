using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Data.SqlClient;
using Serilog;
using alvatix.Config;

namespace alvatix
{
    public partial class MainWindow : Window
    {
        private void AddLog(string msg)
        {
            try
            {
                // Ayırıcıdan sonraki bölüm istek/cevap detayıdır — kayıt pop-up'ında gösterilir.
                int us = msg.IndexOf("\u001F", StringComparison.Ordinal);
                string detay = us >= 0 ? msg.Substring(0, us) : msg;

                // Satır audit log'a aktarılır.
                alvatix.Audit.AuditLog.FromLogLine(detay);

                // Sistem logu tanılama kaydına yazılır.
                if (!IsUserLog(detay)) TeshisLog.Yaz(detay);

                // Her zaman çekirdek sunucusuna aktar
                _ipcServer?.BroadcastLog(msg);

                // BeginInvoke queues the row without blocking a background caller. If
                // Application.Current is null, no row is added, but the audit, diagnostic and IPC
                // steps above have already run.
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    AppendLogRow(msg);
                }));
            }
            catch { /* log eklenemezse susar */ }
        }

        /// <summary>
        /// Runs on the UI thread. The "[Sync]" timestamp is recorded before every early return, so
        /// it keeps updating in service mode and while the log is paused. User logs then go to
        /// their own panel, and everything else is appended to the system panel.
        /// </summary>
        private void AppendLogRow(string msg)
        {
            try
            {
                if (msg.StartsWith("[Sync]", StringComparison.Ordinal))
                    _lastSyncAt = DateTime.Now;

                // Servis modunda ekran yok.
                if (Program.IsServiceMode) return;

                // While paused, the row is simply dropped; nothing is kept here to show later.
                if (_logPaused) return;

                // Kullanıcı logları kendi panelinde gösterilir.
                if (IsUserLog(msg))
                {
                    // Returning here keeps user logs out of the system panel and skips the
                    // trimming and count refresh below.
                    AppendUserLogRow(msg);
                    return;
                }

                var panel  = SystemLogPanel;
                var scroll = SystemLogScroll;
                if (panel is null) return;

                // The one-argument overload stamps DateTime.Now when the dispatcher runs this, not
                // when AddLog was called.
                panel.Items.Add(CreateLogRow(msg));

                // Rows are removed from the front, oldest first, until at most MaxLogRows remain;
                // normally one row goes per append once the limit is reached.
                while (panel.Items.Count > MaxLogRows)
                    panel.Items.RemoveAt(0);

                // Sadece Sistem Logu sekmesi görünürse aşağı kaydır
                if (scroll is not null && scroll.Visibility == Visibility.Visible)
                    scroll.ScrollToEnd();

                UpdateLogCount();
            }
            catch { /* log render hatası sessizce geçilir */ }
        }

        // Kullanıcı logları (mobil/yetki/yönetim/oturum) Sistem Logunda görünmez.
        private static bool IsUserLog(string msg)
            => msg.StartsWith("[Mob]", StringComparison.Ordinal)
            || msg.StartsWith("[Auth", StringComparison.Ordinal)
            || msg.StartsWith("[Yönetim", StringComparison.Ordinal)
            || msg.StartsWith("[Giriş", StringComparison.Ordinal);

        /// <summary>
        /// Live-row overload: the row time is the moment of rendering.
        /// </summary>
        private UIElement CreateLogRow(string msg)
            => CreateLogRow(msg, DateTime.Now);

        /// <summary>Log satırını oluşturur; <paramref name="when"/> satırın gerçek zamanı.</summary>
        private UIElement CreateLogRow(string msg, DateTime when)
        {
            // Ayırıcıdan sonraki bölüm istek/cevap detayıdır.
            string? detay = null;
            // Everything after the first separator becomes the click-through detail. msg keeps
            // only the visible part, so neither the shown text nor the Tag contains the detail.
            int us = msg.IndexOf("\u001F", StringComparison.Ordinal);
            if (us >= 0)
            {
                detay = msg.Substring(us + "\u001F".Length);
                msg = msg.Substring(0, us);
            }

            // Defaults for a message with no recognised prefix: the SYSTEM label in normal weight.
            string kind  = "SYSTEM";
            string color = "#A29BFE";
            string textColor = "#ADBAC7";
            string text  = msg;
            bool bold    = false;

            // Prefixes are tested in order, and the first match sets the label, dot colour, text
            // colour and weight. Only the exact "[Auth]" tag matches here, while IsUserLog also
            // accepts longer "[Auth..." forms, which then render with the default label.
            if (text.StartsWith("[WS <<]")) { kind = "INBOUND"; color = "#00D2FF"; }
            else if (text.StartsWith("[WS >>]")) { kind = "OUTBOUND"; color = "#2ED573"; }
            else if (text.StartsWith("[WS !!]")) { kind = "ERROR"; color = "#FF4757"; textColor = "#FF6B78"; bold = true; }
            else if (text.StartsWith("[Auth]")) { kind = "AUTH"; color = "#FFA502"; }
            else if (text.StartsWith("[Sync]")) { kind = "SYNC"; color = "#ECCC68"; }
            else if (text.StartsWith("[SYSTEM]")) { kind = "SYSTEM"; color = "#A29BFE"; bold = true; }
            else if (text.StartsWith("[Mob]")) { kind = "MOBİL"; color = "#26C6DA"; }
            else if (text.StartsWith("[SOS]"))  { kind = "SOS";  color = "#FF4757"; textColor = "#FF6B78"; bold = true; }
            else if (text.StartsWith("[Ağ]"))   { kind = "AĞ";   color = "#2ED573"; }

            // Parçalanmış yapı için gereksiz etiketleri temizle (kind zaten ayrı bir sütunda)
            string[] tags = { "[WS <<]", "[WS >>]", "[WS !!]", "[Auth]", "[Sync]", "[SYSTEM]", "[Mob]", "[SOS]", "[Ağ]" };
            // Strips the first matching tag plus the leading whitespace, because the kind has its
            // own column. Example: "[Sync] done" is displayed as "done".
            foreach (var tag in tags)
                if (text.StartsWith(tag)) { text = text.Substring(tag.Length).TrimStart(); break; }

            // Only the time of day is shown; the date is not part of the row.
            string ts = when.ToString("HH:mm:ss");

            // Satırın tam metni Tag'de saklanır.
            var row = new Grid { Margin = new Thickness(0, 1, 0, 1), Tag = $"[{when:HH:mm:ss}] {msg}" };
            // Column layout: a fixed 70 for the time, a fixed 85 for the kind badge, and the
            // remaining width for the wrapping message text.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(85) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Zaman
            var timeText = new TextBlock
            {
                Text = ts,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 10,
                Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#5A6478")!,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(timeText, 0);
            row.Children.Add(timeText);

            // Tür Etiketi - DAHA KÜÇÜK
            var kindPanel = new StackPanel { Orientation = Orientation.Horizontal };
            // Small coloured dot in front of the kind label, in the same colour as the label and
            // the badge border.
            kindPanel.Children.Add(new Ellipse
            {
                Width = 5, Height = 5, Margin = new Thickness(0, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)!),
            });
            kindPanel.Children.Add(new TextBlock
            {
                Text = kind, FontSize = 8, FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)!),
            });

            // The badge fill uses the kind colour at 10% opacity, and its border uses the same
            // colour at full strength.
            var tagBorder = new Border
            {
                Background      = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)!) { Opacity = 0.1 },
                BorderBrush     = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)!),
                BorderThickness = new Thickness(0.5),
                CornerRadius    = new CornerRadius(2),
                Padding         = new Thickness(4, 1, 4, 1),
                Margin          = new Thickness(4, 0, 8, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment   = VerticalAlignment.Center,
                Child = kindPanel
            };
            Grid.SetColumn(tagBorder, 1);
            row.Children.Add(tagBorder);

            // Log İçeriği - DAHA KÜÇÜK FONT
            var message = new TextBlock
            {
                Text                = text,
                FontFamily          = new FontFamily("Consolas"),
                FontSize            = 11,
                FontWeight          = bold ? FontWeights.Bold : FontWeights.Normal,
                Foreground          = (SolidColorBrush)new BrushConverter().ConvertFromString(textColor)!,
                TextWrapping        = TextWrapping.Wrap,
                VerticalAlignment   = VerticalAlignment.Center
            };
            // The message column takes the star width, so long text wraps inside the row instead
            // of widening it.
            Grid.SetColumn(message, 2);
            row.Children.Add(message);

            // Satır stili kaynaktan alınır.
            var wrap = new Border
            {
                Style = TryFindResource("LogRow") as Style,
                Tag = row.Tag,
                Child = row,
            };

            // Detay bölümü olan satır tıklanınca detay pop-up'ını açar.
            if (detay != null)
            {
                // Only rows that carry a detail get the hand cursor, the tooltip and the click
                // handler.
                wrap.Cursor  = System.Windows.Input.Cursors.Hand;
                wrap.ToolTip = "İstek detayı için tıklayın";
                // The handler captures these locals, so each row opens its own detail text and
                // time.
                string capturedDetay = detay;
                DateTime capturedWhen = when;
                // The detail opens on left-button release as a modal dialog.
                wrap.MouseLeftButtonUp += (s, e) => ShowLogDetail(capturedDetay, capturedWhen);
            }

            // The outer Border carries the same Tag text as the inner Grid, "[HH:mm:ss] message",
            // so code reading either element gets the full line.
            return wrap;
        }

        /// <summary>
        /// Kayıt detayı pop-up'ı: istek+cevap JSON'u ayrıştırılıp girintili, okunaklı
        /// biçimde (monospace) gösterilir.
        /// </summary>
        private void ShowLogDetail(string detayJson, DateTime when)
        {
            try
            {
                // body starts as the raw text. Only if parsing succeeds is it replaced by indented
                // JSON.
                string body = detayJson;
                try
                {
                    using var doc = JsonDocument.Parse(detayJson);
                    body = JsonSerializer.Serialize(doc.RootElement,
                        new JsonSerializerOptions
                        {
                            WriteIndented = true,
                            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                        });
                }
                catch { /* JSON değilse ham metin olduğu gibi gösterilir */ }

                // The box is read-only so the text can still be selected and copied. NoWrap with
                // both scrollbars keeps the JSON indentation intact.
                var text = new TextBox
                {
                    Text = body,
                    IsReadOnly = true,
                    TextWrapping = TextWrapping.NoWrap,
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 12,
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0F1218")!),
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ADBAC7")!),
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(12),
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                };
                // Owner plus CenterOwner places the dialog over the main window and keeps it above
                // it.
                var win = new Window
                {
                    Title = $"İstek Detayı — {when:HH:mm:ss}",
                    Width = 660,
                    Height = 540,
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0F1218")!),
                    Content = text,
                };
                // ShowDialog blocks the click handler until the dialog is closed.
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                // A failure to open the dialog is only logged at debug level; the user sees
                // nothing.
                Serilog.Log.Debug(ex, "[Log] Detay pop-up açılamadı");
            }
        }

        /// <summary>
        /// Increments the packet counter and logs a masked preview before waiting for the lock. The
        /// count and the log therefore include frames that then fail because the socket is not open
        /// or the wait is cancelled. Errors are logged with "[WS !!]" and rethrown.
        /// </summary>
        private async Task SendRawJsonAsync(string json, CancellationToken token = default)
        {
            try
            {
                Interlocked.Increment(ref _packetsSent);
                // Masks the value of any "licenseKey" string property, so {"licenseKey":"ABCD"} is
                // logged as {"licenseKey":"***"}. Only the logged copy changes; the json that is
                // sent keeps the key.
                string logJson = Regex.Replace(json, "(\"licenseKey\"\\s*:\\s*\")[^\"]*", "$1***");
                // The preview is cut at 150 characters, with "..." appended only when the masked
                // text is longer.
                AddLog($"[WS >>] Sending: {logJson.Substring(0, Math.Min(logJson.Length, 150))}{(logJson.Length > 150 ? "..." : "")}");

                // The semaphore allows one SendAsync at a time, because a WebSocket permits only
                // one outstanding send; concurrent callers queue here.
                await _wsSendLock.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    // The socket state is checked after the lock is taken. A closed or missing
                    // socket raises an exception, which is logged and rethrown below.
                    if (_ws == null || _ws.State != WebSocketState.Open)
                        throw new Exception("WebSocket bağlı değil.");

                    var bytes = Encoding.UTF8.GetBytes(json);
                    var segment = new ArraySegment<byte>(bytes);

                    // The whole payload goes out as a single text message, with endOfMessage set
                    // to true.
                    await _ws.SendAsync(segment,
                        WebSocketMessageType.Text,
                        true,
                        token).ConfigureAwait(false);
                }
                finally
                {
                    // Released in finally, so a failed or cancelled send never leaves the lock
                    // held.
                    _wsSendLock.Release();
                }
            }
            catch (Exception ex)
            {
                AddLog($"[WS !!] Mesaj gönderme hatası: {ex.Message}");
                // Rethrown so callers see the failure; SendJsonAsync catches it and logs it.
                throw;
            }
        }

        /// <summary>
        /// Serialization and send failures are logged rather than thrown. If the object cannot be
        /// serialized, a fallback error response is built from its "id" property.
        /// </summary>
        public async Task SendJsonAsync(object obj, CancellationToken token = default)
        {
            string json;
            try
            {
                json = System.Text.Json.JsonSerializer.Serialize(obj);
            }
            catch (Exception ex)
            {
                // Yanıt serileştirilemezse, kimliği okunabiliyorsa hata cevabı gönderilir.
                Serilog.Log.Error(ex, "SendJsonAsync: yanıt serileştirilemedi — fallback hata cevabı deneniyor");
                object? id = null;
                // The id is read through reflection from a public property named exactly "id".
                // Without one, nothing is sent at all.
                try { id = obj?.GetType().GetProperty("id")?.GetValue(obj); } catch { }
                if (id == null) return;
                try
                {
                    // Example: serialization fails with message M, so the frame sent is
                    // {"id":…,"type":"response","status":200,"result":{"status":"error","message":"EXE
                    // yanıtı serileştirilemedi: M"}}. The top-level status stays 200, and the
                    // error sits inside result.
                    json = System.Text.Json.JsonSerializer.Serialize(
                        new { id, type = "response", status = 200,
                              result = new { status = "error", message = "EXE yanıtı serileştirilemedi: " + ex.Message } });
                }
                catch { return; }
            }
            try
            {
                // If this throws, the idempotency step is skipped and the pending entry stays in
                // place.
                await SendRawJsonAsync(json, token);

                // Bekleyen bir mobil komutun yanıtıysa sonuç idempotency kaydına yazılır.
                if (!_idemPending.IsEmpty)
                {
                    try
                    {
                        // Only an object with an id and type "response" clears a pending entry.
                        // TryRemove ensures each entry is saved once, and the stored text is
                        // exactly the json that was sent, including the fallback error frame.
                        var t = obj.GetType();
                        var id = t.GetProperty("id")?.GetValue(obj)?.ToString();
                        var type = t.GetProperty("type")?.GetValue(obj) as string;
                        if (id != null && type == "response" && _idemPending.TryRemove(id, out var p))
                            await Idempotency.SaveResultAsync(p.Item1, p.Item2, json).ConfigureAwait(false);
                    }
                    catch { /* idempotency en iyi çaba */ }
                }
            }
            catch (Exception sendEx)
            {
                // Send errors end here, so callers of SendJsonAsync never see a socket failure.
                Serilog.Log.Error(sendEx, "SendJsonAsync: WebSocket gönderimi başarısız");
            }
        }

        /// <summary>
        /// A blank key is ignored. When this process owns the core, the method waits for the socket
        /// and then sends the authentication frames.
        /// </summary>
        public async Task ForceAuthAsync(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey)) return;

            // Only the first four characters are logged: "ABCDEFGH" becomes "ABCD***". A key of
            // four characters or fewer appears in full before the mask.
            AddLog($"[Auth] Manuel yetkilendirme başlatılıyor: {licenseKey.Substring(0, Math.Min(licenseKey.Length, 4))}***");

            // Soket başka süreçteki çekirdekteyse kayıtlı anahtarla kimlik çerçevelerini o gönderir.
            if (!OwnsCore)
            {
                // The licenseKey argument is not passed over IPC; only the command name is sent.
                // Any result other than true is reported as unreachable.
                AddLog(_ipcClient?.SendCommand("lisansDogrula") == true
                    ? "[Auth] Yetkilendirme isteği entegrasyon servisine iletildi."
                    : "[Auth] Hata: entegrasyon servisine ulaşılamadı.");
                return;
            }

            // WebSocket'in bağlanmasını bekle (Maksimum 45 saniye)
            for (int retry = 0; !IsConnected && retry < 45; retry++)
            {
                // Polls once per second, up to 45 times, about 45 s in all. The delay takes no
                // cancellation token.
                await Task.Delay(1000);
            }

            // Re-checked after the loop, because the loop also ends when the retries run out.
            if (!IsConnected)
            {
                AddLog($"[Auth] Hata: WebSocket bağlantısı kurulamadı (Time-out).");
                return;
            }

            // Uses the application-wide token, so shutdown cancels the authentication send.
            await SendAuthToSocketAsync(_appCts.Token, licenseKey);
        }

        public async Task IdentifyAsExeAsync(string licenseKey)
        {
            AddLog($"[WS >>] Platform olarak tanıtılıyor: exe");
            // The frame carries the full license key; only the log copy in SendRawJsonAsync is
            // masked.
            var idMsg = new { type = "identify", licenseKey, platform = "exe" };
            await SendJsonAsync(idMsg);
        }


        public async Task SendToMobileAsync(string licenseKey, object data)
        {
            AddLog($"[WS >>] Mobil uygulamaya veri gönderiliyor...");
            // data is nested under a "data" property and serialized by its runtime type, since the
            // anonymous property is typed object.
            var msg = new { type = "send_to_mobile", licenseKey, data };
            await SendJsonAsync(msg);
        }

        // Push isteği soket üzerinden iletilir.
        public async Task SendPushToSocketAsync(string licenseKey, int userId, string token, string webtoken, string baslik, string mesaj, object? data = null)
        {
            AddLog($"[WS >>] Push tetiklendi (kullanıcı {userId}) → socket'e iletiliyor.");
            // All push fields are sent as given; data may be null, in which case it is serialized
            // as JSON null.
            var msg = new { type = "send_push", licenseKey, userId, token, webtoken, baslik, mesaj, data };
            await SendJsonAsync(msg);
        }

        /// <summary>
        /// Each call starts its own endless background loop. The first pass runs 30 minutes after
        /// the start, not immediately. Cancelling _appCts ends the delay with
        /// OperationCanceledException and leaves the loop; any other error is ignored, and the next
        /// 30-minute wait begins.
        /// </summary>
        private void StartPeriodicChecks()
        {
            // Arka plan görevi olarak çalıştır, ana thread'i bloklamaz
            _ = Task.Run(async () =>
            {
                var token = _appCts.Token;
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromMinutes(30), token);
                        // Schema upkeep runs on every pass, whatever the socket state.
                        // Re-authentication and the update check need an open socket.
                        await MaintainAllDatabasesAsync();

                        if (_ws != null && _ws.State == WebSocketState.Open)
                        {
                            // Called here without a key argument, unlike ForceAuthAsync.
                            await SendAuthToSocketAsync(token);

                            // The server compares this version; IsVersionLess below handles dotted
                            // version strings.
                            var updateMsg = new { type = "check_update", currentVersion = CurrentAppVersion };
                            await SendJsonAsync(updateMsg, token);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        break; // Uygulama kapatılıyor, döngüden çık
                    }
                    catch (Exception)
                    {
                        // loop error ignored gracefully
                    }
                }
            });
        }

        /// <summary>
        /// Runs on the UI thread through Dispatcher.InvokeAsync, because WPF controls can only be
        /// read there. The anonymous result is boxed as object so it can be serialized later.
        /// </summary>
        private Task<object> GetUiInfoAsync()
            => Dispatcher.InvokeAsync(() =>
            {
                var controls = new List<object>();
                CollectControls(this, "Window", controls);
                return (object)new { title = Title, width = Width, height = Height, controls };
            }).Task;

        private Task<string> GetXamlAsync()
            => Dispatcher.InvokeAsync(() =>
            {
                // XamlWriter.Save can fail on some elements; the error is then returned as an XML
                // comment instead of thrown.
                try { return XamlWriter.Save(this); }
                catch (Exception ex) { return $"<!-- XAML alınamadı: {ex.Message} -->"; }
            }).Task;

        private void SaveLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            // The text is trimmed before checking, so surrounding spaces do not count toward the
            // length.
            string? license = (FindName("LicenseTextBox") as TextBox)?.Text?.Trim();

            if (string.IsNullOrWhiteSpace(license))
            {
                UpdateLicenseStatus("Lisans boş olamaz.", false);
                return;
            }

            // Only the length is checked here: 15 characters are rejected, and 16 or more pass.
            if (license.Length < 16)
            {
                UpdateLicenseStatus("Geçersiz lisans (kısa).", false);
                return;
            }

            try
            {
                // Save first, then update the status, then start authentication. ForceAuthAsync is
                // not awaited, so its exceptions are not seen in this handler.
                SaveLicenseToStore(license);
                UpdateLicenseStatus("Lisans kaydedildi.", true);
                _ = ForceAuthAsync(license);
            }
            catch (Exception ex)
            {
                UpdateLicenseStatus("Lisans kaydedilemedi: " + ex.Message, false);
            }
        }

        private void ClearLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Delete returns false when the service cannot be reached. In that case, the text
                // box keeps its value.
                if (!alvatix.Config.ConfigVault.Delete("license.key", CurrentOperator))
                {
                    UpdateLicenseStatus("Lisans temizlenemedi (servise ulaşılamadı).", false);
                    return;
                }
                // Only the text is cleared; the read-only state and the button visibility are left
                // unchanged.
                if (FindName("LicenseTextBox") is TextBox tb) tb.Text = "";
                UpdateLicenseStatus("Lisans temizlendi.", true);
            }
            catch (Exception ex)
            {
                UpdateLicenseStatus("Lisans temizlenemedi: " + ex.Message, false);
            }
        }

        private void LoadLicenseFromStore()
        {
            try
            {
                // The value is trimmed, so a whitespace-only entry counts as no license.
                string? license = alvatix.Config.ConfigVault.ReadText("license.key")?.Trim();

                if (!string.IsNullOrEmpty(license))
                {
                    // With a stored license, the box is filled and made read-only, and both the
                    // save and clear buttons are hidden here.
                    if (FindName("LicenseTextBox") is TextBox tb)
                    {
                        tb.Text = license;
                        tb.IsReadOnly = true;
                    }
                    if (FindName("BtnSaveLicense") is Button btnSave) btnSave.Visibility = Visibility.Collapsed;
                    if (FindName("BtnClearLicense") is Button btnClear) btnClear.Visibility = Visibility.Collapsed;
                    UpdateLicenseStatus("Lisans yüklendi.", true);
                }
                else
                {
                    UpdateLicenseStatus("Lisans bulunamadı.", false);
                }
            }
            catch (Exception ex)
            {
                UpdateLicenseStatus("Lisans yüklenirken hata: " + ex.Message, false);
            }
        }

        private void SaveLicenseToStore(string license)
        {
            // Lisans yalnız şifreli kasada saklanır.
            // Başarısız olursa kullanıcıya bildir.
            if (!alvatix.Config.ConfigVault.WriteText("license.key", license, CurrentOperator, true))
                throw new InvalidOperationException("Lisans şifreli kasaya yazılamadı — entegrasyon servisine ulaşılamıyor.");
        }

        private string? GetStoredLicenseKey()
        {
            try
            {
                // Returns null for a missing value, a blank value or any read error; read errors
                // are logged as warnings.
                string? license = alvatix.Config.ConfigVault.ReadText("license.key")?.Trim();
                return string.IsNullOrEmpty(license) ? null : license;
            }
            catch (Exception ex) { Serilog.Log.Warning(ex, "lisans okunamadı"); }

            return null;
        }

        private void UpdateLicenseStatus(string message, bool ok)
        {
            // Dispatcher.Invoke runs synchronously, so the status fields are set before this
            // returns. Unlike the socket and update variants, exceptions are not caught here.
            Dispatcher.Invoke(() =>
            {
                _licenseActive = ok;
                _licenseMessage = message;
                if (LicenseStatusText != null)
                {
                    LicenseStatusText.Text = message;
                    LicenseStatusText.Foreground = ThemeBrush(ok ? "SuccessBrush" : "DangerBrush");
                }
                if (LicenseDot != null)
                {
                    LicenseDot.Fill = ThemeBrush(ok ? "SuccessBrush" : "DangerBrush");
                }
                // Runs after the fields change, so the card is redrawn with the new status.
                RenderLicenseCard();
            });
        }

        private void UpdateWebSocketStatus(string message, bool ok)
        {
            try
            {
                // A failure uses the warning brush rather than the danger brush. Any dispatcher
                // error is swallowed.
                Dispatcher.Invoke(() =>
                {
                    _socketMessage = message;
                    _socketOk = ok;
                    if (WebSocketStatusText != null)
                    {
                        WebSocketStatusText.Text = message;
                        WebSocketStatusText.Foreground = ThemeBrush(ok ? "SuccessBrush" : "WarningBrush");
                    }
                    if (WsDot != null)
                    {
                        WsDot.Fill = ThemeBrush(ok ? "SuccessBrush" : "WarningBrush");
                    }
                    if (HeroSubText != null)
                    {
                        // The header subtitle switches between the connected and the waiting text,
                        // based only on ok.
                        HeroSubText.Text = ok ? "PriteZo entegrasyonu aktif olarak çalışıyor." : "PriteZo entegrasyonu bağlantı bekliyor.";
                    }
                });
            }
            catch { /* expected failure swallowed */ }
        }

        private void UpdateUpdateStatus(string message)
        {
            try
            {
                // The text is stored even when UpdateStatusText is null, so it can be shown later
                // from _updateMessage.
                Dispatcher.Invoke(() =>
                {
                    _updateMessage = message;
                    if (UpdateStatusText != null)
                    {
                        UpdateStatusText.Text = message;
                    }
                });
            }
            catch { /* expected failure swallowed */ }
        }

        internal async Task MaintainAllDatabasesAsync()
        {
            try
            {
                // No stored config means nothing to maintain. Host, User and Pass are required: a
                // missing property makes GetProperty throw, which ends the whole pass in the
                // catch.
                string? json = ConfigVault.ReadText("db_config.json");
                if (json == null) return;

                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                string host = root.GetProperty("Host").GetString() ?? "";
                string user = root.GetProperty("User").GetString() ?? "";
                // Şifre şifreli saklanır; bağlantı için çözülür.
                string pass = SecurityHelper.DecryptPassword(root.GetProperty("Pass").GetString() ?? "");

                // Companies must be an array of database names, processed one after another. A
                // non-string element makes GetString throw and stops the remaining databases for
                // this pass.
                if (root.TryGetProperty("Companies", out var compsElement) && compsElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (var compEl in compsElement.EnumerateArray())
                    {
                        string dbName = compEl.GetString() ?? "";
                        if (!string.IsNullOrEmpty(dbName))
                        {
                            // Per-database errors are swallowed inside
                            // MaintainDatabaseSchemaAsync, so one failing database does not block
                            // the others.
                            string connStr = CreateConnectionString(host, dbName, user, pass);
                            await MaintainDatabaseSchemaAsync(connStr, dbName);
                        }
                    }
                }
            }
            catch (Exception) { /* bakım başarısız — sonraki döngüde yeniden denenir */ }
        }

        /// <summary>
        /// The script creates the four tables only when they are missing and adds missing token
        /// columns, so it can run on every cycle. SemaOnarim then runs on the same open connection.
        /// </summary>
        private async Task MaintainDatabaseSchemaAsync(string connStr, string dbName)
        {
            try
            {
                using (var conn = new SqlConnection(connStr))
                {
                    await conn.OpenAsync();
                    string sql = @"
                    -- 1. Kullanıcılar Tablosu
                    IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_kullanicilar' AND xtype='U')
                    CREATE TABLE CALDEVAN_kullanicilar (
                        id INT IDENTITY(1,1) PRIMARY KEY,
                        tamad NVARCHAR(255),
                        eposta NVARCHAR(255) UNIQUE,
                        sifre NVARCHAR(255),
                        telefon NVARCHAR(50),
                        durum BIT DEFAULT 1,
                        yetki NVARCHAR(50),
                        departman NVARCHAR(50),
                        personel_kodu NVARCHAR(50),
                        eposta_sifre NVARCHAR(255),
                        program_id INT,
                        ust_sorumlu INT,
                        tema NVARCHAR(50),
                        created_at DATETIME DEFAULT GETDATE()
                    );

                    -- 2. Menü Yetkileri Tablosu
                    IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_menu_yetkileri' AND xtype='U')
                    CREATE TABLE CALDEVAN_menu_yetkileri (
                        id INT IDENTITY(1,1) PRIMARY KEY,
                        kullanici_id INT,
                        menu_key NVARCHAR(255),
                        firma_id INT,
                        aktif BIT DEFAULT 1
                    );

                    -- 3. Parametreler Tablosu
                    IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_parametreler' AND xtype='U')
                    CREATE TABLE CALDEVAN_parametreler (
                        id INT IDENTITY(1,1) PRIMARY KEY,
                        user_id INT,
                        firma_id INT,
                        param_key NVARCHAR(255),
                        param_value NVARCHAR(MAX)
                    );
                    
                    -- 4. Mobil Token Tablosu
                    IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_tokens' AND xtype='U')
                    BEGIN
                        CREATE TABLE CALDEVAN_tokens (
                            id INT IDENTITY(1,1) PRIMARY KEY,
                            user_id INT,
                            token NVARCHAR(MAX),
                            expires DATETIME,
                            platform NVARCHAR(50),
                            durum BIT DEFAULT 1,
                            created_at DATETIME DEFAULT GETDATE()
                        );
                    END
                    
                    -- Kolon Kontrolleri (Tablo varsa bile yeni kolon eklemek için)
                    IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID('CALDEVAN_tokens') AND name = 'user_id') ALTER TABLE CALDEVAN_tokens ADD user_id INT;
                    IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID('CALDEVAN_tokens') AND name = 'token') ALTER TABLE CALDEVAN_tokens ADD token NVARCHAR(MAX);
                    IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID('CALDEVAN_tokens') AND name = 'expires') ALTER TABLE CALDEVAN_tokens ADD expires DATETIME;
                    IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID('CALDEVAN_tokens') AND name = 'platform') ALTER TABLE CALDEVAN_tokens ADD platform NVARCHAR(50);
                    IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID('CALDEVAN_tokens') AND name = 'durum') ALTER TABLE CALDEVAN_tokens ADD durum BIT DEFAULT 1;
                    IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID('CALDEVAN_tokens') AND name = 'created_at') ALTER TABLE CALDEVAN_tokens ADD created_at DATETIME DEFAULT GETDATE();
                ";
                    using (var cmd = new SqlCommand(sql, conn))
                    {
                        // The whole script is sent as one batch; a failure stops it, and
                        // SemaOnarim is skipped for this database.
                        await cmd.ExecuteNonQueryAsync();
                    }

                    // Ek şema onarımı.
                    await SemaOnarim.CalistirAsync(conn).ConfigureAwait(false);
                }
            }
            catch (Exception) { /* şema bakımı başarısız — sonraki döngüde yeniden denenir */ }
        }


        private static bool IsVersionLess(string a, string b)
        {
            // A null string parses as "", which becomes the single segment [0].
            static int[] Parse(string s)
                => (s ?? "").Split('.').Select(p => int.TryParse(p.Trim(), out var n) ? n : 0).ToArray();

            var va = Parse(a);
            var vb = Parse(b);

            int max = Math.Max(va.Length, vb.Length);
            for (int i = 0; i < max; i++)
            {
                int x = i < va.Length ? va[i] : 0;
                int y = i < vb.Length ? vb[i] : 0;
                // The first differing segment decides the result; later segments are ignored.
                if (x != y) return x < y;
            }
            // Equal versions are not "less", so false is returned.
            return false;
        }

        /// <summary>
        /// Resolved through AppPaths on every access, not cached.
        /// </summary>
        private static string UpdateAttemptFile => AppPaths.File("update-attempt.txt");
    }
}
