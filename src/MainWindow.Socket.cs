/*
 * Runs the cloud WebSocket connection for the core-owning process. StartWebSocketClient puts
 * WebSocketLoopAsync on the thread pool; the loop reads the server address, connects, and hands
 * the socket to ReceiveLoopAsync until it closes or fails, then waits with a growing back-off and
 * reconnects. Each pass through the loop's finally block clears IsAuthenticated, records a failure
 * time for CheckNetworkQuality, and aborts the socket. Complete text messages are handed to
 * ProcessWebSocketMessageAsync without being awaited. Auth and update-check frames go out through
 * SendJsonAsync.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace alvatix
{
    /// <summary>
    /// Bulut sunucusuna WebSocket istemcisi: adres ALVATIX_WS_URL ortam ayarından okunur, gelen her
    /// mesaj bütün olarak ProcessWebSocketMessageAsync'e verilir, kopunca yeniden bağlanılır.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>Bulut sunucusunun adresini taşıyan ortam ayarı (ws:// ya da wss://).</summary>
        public const string WsUrlSetting = "ALVATIX_WS_URL";

        /// <summary>Soket açık mı?</summary>
        public bool IsConnected => _ws?.State == WebSocketState.Open;

        /// <summary>Sunucu lisansı doğruladı mı (auth_success); auth_error ve kopmada false olur.</summary>
        public bool IsAuthenticated { get; set; }

        /// <summary>Kimlikli istek gönderip aynı id'li yanıtı bekler; süre dolarsa TimeoutException.</summary>
        public Task<string> SendRequestAsync(object obj, int timeoutMs = 15000)
            => SendWebSocketRequestAsync(obj, timeoutMs);

        /// <summary>Menülerin yeniden gönderilmesi için lisans doğrulaması yenilenir (yanıt menüleri taşır);
        /// çekirdek başka süreçteyse istek pipe ile ona iletilir.</summary>
        public Task TriggerMenuRefreshAsync()
        {
            if (OwnsCore) return SendAuthToSocketAsync(_appCts.Token);
            // This is not an async method, so a failed pipe send throws at the call itself rather
            // than inside the returned task; a missing client counts as a failure.
            if (_ipcClient?.SendCommand("lisansDogrula") != true) throw new InvalidOperationException("Entegrasyon servisine ulaşılamadı.");
            return Task.CompletedTask;
        }

        private void StartWebSocketClient()
        {
            // Task.Run keeps the connection loop off the UI thread.
            _ = Task.Run(() => WebSocketLoopAsync(_appCts.Token));
        }

        private static Uri? ReadServerUri()
        {
            var raw = Environment.GetEnvironmentVariable(WsUrlSetting)?.Trim();
            if (string.IsNullOrEmpty(raw)) return null;
            if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)) return null;
            return uri.Scheme == "ws" || uri.Scheme == "wss" ? uri : null;
        }

        /// <summary>Bağlan, mesajları al, kopunca artan bekleme ile (en çok 30 sn) yeniden bağlan.</summary>
        private async Task WebSocketLoopAsync(CancellationToken token)
        {
            var uri = ReadServerUri();
            // Without a valid address the loop ends for the rest of the app's lifetime and never
            // retries.
            if (uri == null)
            {
                UpdateWebSocketStatus($"Bağlı değil: sunucu adresi ({WsUrlSetting}) ayarlanmamış", false);
                AddLog($"[WS !!] Sunucu adresi yok: {WsUrlSetting} ortam ayarı boş ya da ws://, wss:// adresi değil.");
                return;
            }

            int deneme = 0;
            while (!token.IsCancellationRequested)
            {
                // A new ClientWebSocket is created for each attempt, because a ClientWebSocket
                // cannot connect a second time.
                var ws = new ClientWebSocket();
                ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
                try
                {
                    UpdateWebSocketStatus("Sunucuya bağlanılıyor…", false);
                    await ws.ConnectAsync(uri, token).ConfigureAwait(false);
                    _ws = ws;
                    // A successful connection resets the back-off, so the next drop waits only 2 s
                    // again.
                    deneme = 0;
                    AddLog($"[WS] Sunucuya bağlanıldı: {uri.Host}");
                    UpdateWebSocketStatus("Bağlandı — kimlik doğrulaması bekleniyor", true);
                    await ReceiveLoopAsync(ws, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Cancellation of the app token exits quietly, while any other error is logged
                    // and leads to a retry.
                    break;
                }
                catch (Exception ex)
                {
                    AddLog($"[WS !!] Bağlantı hatası: {ex.Message}");
                }
                finally
                {
                    // Runs on every exit from the attempt, including a normal close, so each drop
                    // marks the network unstable for NetBadWindowSec.
                    IsAuthenticated = false;
                    _lastNetFailureUtc = DateTime.UtcNow;
                    try { ws.Abort(); } catch { }
                    ws.Dispose();
                }

                if (token.IsCancellationRequested) break;
                // Trace: attempts 0 to 4 give 2, 4, 8, 16 and then 32, capped at 30. The shift
                // stops at 4, so every later wait is 30 s.
                int bekle = Math.Min(30, 2 << Math.Min(deneme++, 4));
                UpdateWebSocketStatus($"Bağlantı yok — {bekle} sn sonra yeniden denenecek", false);
                try { await Task.Delay(TimeSpan.FromSeconds(bekle), token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// Parçalı gelen her mesajı birleştirip işlemeye verir, bitmesini beklemeden sonrakini okur
        /// (hatalarını ProcessWebSocketMessageAsync loglar). Bir mesajın ilk parçasından sonra kalanı
        /// CerceveZamanAsimi içinde gelmezse bağlantı bozuk sayılır.
        /// </summary>
        private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken token)
        {
            // Messages larger than 16 KB arrive across several reads and are collected in the
            // stream.
            var buffer = new byte[16 * 1024];
            while (ws.State == WebSocketState.Open && !token.IsCancellationRequested)
            {
                // A new stream and token source for each message make the partial-message timeout
                // apply per message.
                using var mesaj = new MemoryStream();
                using var cerceveCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                WebSocketReceiveResult result;
                bool ilkParca = true;
                do
                {
                    try
                    {
                        // The first read waits only on the app token; the timeout is armed after
                        // the first chunk, so an idle connection is not dropped.
                        result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), cerceveCts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!token.IsCancellationRequested)
                    {
                        // A cancellation not caused by the app token can only come from the timer;
                        // the resulting TimeoutException reaches WebSocketLoopAsync, which logs it
                        // and reconnects.
                        throw new TimeoutException($"Mesajın kalanı {CerceveZamanAsimi.TotalSeconds:0} sn içinde gelmedi.");
                    }
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        AddLog($"[WS] Sunucu bağlantıyı kapattı: {result.CloseStatus} {result.CloseStatusDescription}");
                        // The server's close is acknowledged, and any error doing so is ignored.
                        // Returning ends the receive loop, so the outer loop reconnects.
                        try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false); }
                        catch { }
                        return;
                    }
                    mesaj.Write(buffer, 0, result.Count);
                    if (ilkParca) { cerceveCts.CancelAfter(CerceveZamanAsimi); ilkParca = false; }
                }
                while (!result.EndOfMessage);

                // Binary messages are read in full and then discarded, and they are not counted as
                // received packets.
                if (result.MessageType != WebSocketMessageType.Text) continue;
                Interlocked.Increment(ref _packetsReceived);
                // GetBuffer avoids a copy; the stream length limits decoding to the bytes actually
                // written.
                string text = Encoding.UTF8.GetString(mesaj.GetBuffer(), 0, (int)mesaj.Length);
                // Not awaited, so the next message is read at once and several messages may be
                // processed at the same time.
                _ = ProcessWebSocketMessageAsync(text, token);
            }
        }

        /// <summary>Verilen (yoksa kayıtlı) lisans anahtarıyla auth ve identify çerçevelerini gönderir.</summary>
        private async Task SendAuthToSocketAsync(CancellationToken token, string? licenseKey = null)
        {
            // A key passed by the caller takes precedence over the stored one.
            licenseKey ??= GetStoredLicenseKey();
            if (string.IsNullOrEmpty(licenseKey))
            {
                AddLog("[Auth] Lisans anahtarı kayıtlı değil — kimlik doğrulaması gönderilmedi.");
                UpdateLicenseStatus("Lisans bulunamadı.", false);
                return;
            }
            // The auth frame is fully sent before identify starts.
            await SendJsonAsync(new { type = "auth", licenseKey }, token).ConfigureAwait(false);
            await IdentifyAsExeAsync(licenseKey).ConfigureAwait(false);
        }

        /// <summary>Güncelleme denetimini gönderir; yanıta kadar geçen süre gecikme olarak ölçülür.</summary>
        private async Task SendPingCheckUpdate(CancellationToken token)
        {
            // The timestamp and pending flag are set before sending, so a fast reply cannot arrive
            // before they exist.
            _pingSentTick = System.Diagnostics.Stopwatch.GetTimestamp();
            _pingPending = true;
            await SendJsonAsync(new { type = "check_update", currentVersion = CurrentAppVersion }, token).ConfigureAwait(false);
        }
    }
}
