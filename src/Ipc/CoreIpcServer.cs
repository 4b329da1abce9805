/*
 * Runs the named-pipe server that the user interface connects to, with one handler task per
 * client. The accept loop creates a fresh pipe instance for every connection. Each client gets an
 * unbounded channel that a single write task drains to the pipe. Log and status broadcasts, the
 * one-second status timer, and replies to audit and config requests all go into these channels
 * through `_clients`. Incoming lines are parsed as `IpcMessage` JSON and dispatched by `Type`, and
 * unknown types are written to the audit log and ignored. `Start` must be called before anything
 * is accepted, and `Dispose` cancels the shared token and completes every channel.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using alvatix.Audit;
using alvatix.Config;
using Serilog;

namespace alvatix.Ipc;

/// <summary>
/// Arayüzle çekirdek arasındaki adlandırılmış pipe kanalı. Arayüz buradan log ve
/// durum alır; denetim sorguları ve ayar istekleri de bu kanaldan yanıtlanır.
/// </summary>
public sealed class CoreIpcServer : IDisposable
{
    /// <summary>Arayüzden gelen durum/log istekleri ("getstatus", "getlog"), "veriEsitle:&lt;firma&gt;" ve "lisansDogrula" komutları;
    /// arayüz bir ayar dosyası yazınca "cfgwrite:&lt;ad&gt;".</summary>
    public event Action<string>? CommandReceived;

    /// <summary>Periyodik durum bildirimi için çağrılan fonksiyon (1 sn).</summary>
    public Func<CoreStatus>? StatusProvider { get; set; }

    private readonly string _pipeName;
    /// <summary>
    /// Shared cancellation source. Each client links its own token to it, so cancelling it in
    /// `Dispose` stops the accept loop and every client's read and write loops.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Maps each connection's Guid to the writer end of its outgoing channel. An entry is added
    /// when a client connects and removed in that client's `finally`, and `Send` walks it to
    /// broadcast.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ChannelWriter<string>> _clients = new();
    /// <summary>
    /// Stays null until `Start` creates it.
    /// </summary>
    private System.Threading.Timer? _statusTimer;

    // Arayüz sonradan açılırsa son logları da görebilsin diye tampon tutulur.
    private readonly ConcurrentQueue<string> _history = new();
    /// <summary>
    /// `BroadcastLog` trims the queue back to this count after every enqueue, so the 301st log line
    /// pushes out the oldest one.
    /// </summary>
    private const int HistoryLimit = 300;

    /// <summary>
    /// Null properties are left out of outgoing messages, so a "log" message carries only `Type`
    /// and `Text`.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public CoreIpcServer(string pipeName = "AlvaTixCore")
    {
        _pipeName = pipeName;
    }

    public void Start()
    {
        // The accept loop runs in the background without being awaited, so `Start` returns at
        // once.
        _ = Task.Run(AcceptLoopAsync);
        // First fires after one second and then every second. Each tick is skipped when no
        // provider is set or no client is connected.
        _statusTimer = new System.Threading.Timer(_ =>
        {
            // The property is read into a local once, so a concurrent set to null between the
            // check and the call cannot throw.
            var provider = StatusProvider;
            if (provider is null || _clients.IsEmpty) return;
            // An exception from the provider or from serialization is only logged at Debug level,
            // and later ticks keep running.
            try { Send(Serialize(new IpcMessage { Type = "status", Status = provider() })); }
            catch (Exception ex) { Log.Debug(ex, "[IPC] Durum yayını başarısız"); }
        }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        Log.Information("[IPC] Sunucu dinlemede: {Pipe}", _pipeName);
    }

    /// <summary>
    /// Pipe'a açık bir erişim listesi atanır: çalışan hesap ve Yöneticiler tam
    /// yetkili, Users grubu okuyup yazabilir. Liste uygulanamazsa varsayılan ACL
    /// ile kurulur.
    /// </summary>
    private NamedPipeServerStream CreateServerStream()
    {
        try
        {
            var security = new PipeSecurity();
            using (var identity = WindowsIdentity.GetCurrent())
            {
                if (identity.User is not null)
                    security.AddAccessRule(new PipeAccessRule(identity.User,
                        PipeAccessRights.FullControl, AccessControlType.Allow));
            }

            // Users get ReadWrite plus Synchronize but not FullControl, so standard accounts can
            // exchange messages on the pipe but cannot change its access list.
            var usersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            security.AddAccessRule(new PipeAccessRule(usersSid,
                PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize, AccessControlType.Allow));

            var adminsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            security.AddAccessRule(new PipeAccessRule(adminsSid,
                PipeAccessRights.FullControl, AccessControlType.Allow));

            // `MaxAllowedServerInstances` lets the loop open another instance for the next client
            // while earlier ones are still connected.
            return NamedPipeServerStreamAcl.Create(
                _pipeName,
                PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                0, 0,
                security);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[IPC] Pipe erişim listesi uygulanamadı, varsayılan ACL kullanılıyor");
            // Fallback without an explicit security descriptor, so the system's default pipe ACL
            // applies.
            return new NamedPipeServerStream(
                _pipeName,
                PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);
        }
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                // A server stream serves only one client, so each pass of the loop creates a new
                // instance.
                pipe = CreateServerStream();
                await pipe.WaitForConnectionAsync(_cts.Token).ConfigureAwait(false);

                // Bağlanan istemci ayrı bir görevde ele alınır; döngü hemen
                // sıradaki bağlantı için yeni bir pipe örneği kurar.
                var accepted = pipe;
                // Clearing the local hands ownership to the handler, so the catch blocks below
                // never dispose a stream that a client task is using.
                pipe = null;
                _ = Task.Run(() => HandleClientAsync(accepted));
            }
            catch (OperationCanceledException)
            {
                pipe?.Dispose();
                break;
            }
            catch (Exception ex)
            {
                pipe?.Dispose();
                Log.Warning(ex, "[IPC] Bağlantı kabul edilemedi, yeniden denenecek");
                // Waits one second before retrying after a failure. Cancellation during this wait
                // ends the loop.
                try { await Task.Delay(1000, _cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>Tek bir istemcinin gönderim kuyruğunu üreten ve servis eden görevler.</summary>
    private async Task HandleClientAsync(NamedPipeServerStream pipe)
    {
        var id = Guid.NewGuid();
        // `SingleReader` holds because only the write task reads. Writers are many: the timer,
        // broadcasts, audit tasks and the read loop. Because the channel is unbounded, `TryWrite`
        // succeeds while it is open, and a slow client's queue simply grows.
        var channel = Channel.CreateUnbounded<string>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false,
        });
        // Cancelled either by `Dispose` through the parent token or by this client's own read or
        // write failure.
        var clientCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);

        // The client is registered before the initial status and history are queued, so it
        // receives broadcasts from this point on.
        _clients[id] = channel.Writer;
        Log.Information("[IPC] İstemci bağlandı: {Id}", id);

        // Yeni bağlanana mevcut durumu ve son logları ver.
        if (StatusProvider is not null)
        {
            try { channel.Writer.TryWrite(Serialize(new IpcMessage { Type = "status", Status = StatusProvider() })); }
            catch (Exception ex) { Log.Debug(ex, "[IPC] Durum gönderilemedi"); }
        }
        // Enumerating a `ConcurrentQueue` works on a snapshot, so concurrent enqueues and trims by
        // `BroadcastLog` do not break this loop.
        foreach (var line in _history)
        {
            channel.Writer.TryWrite(line);
        }

        // StreamWriter tek yazıcı ister; tüm gönderimler aynı kuyruktan geçer,
        // yazımı tek görev yapar.
        var writer = new StreamWriter(pipe, leaveOpen: true);
        // Each line is flushed immediately, so the interface receives it without waiting for the
        // buffer to fill.
        writer.AutoFlush = true;

        var writeTask = Task.Run(async () =>
        {
            try
            {
                // Ends when the channel is completed in `finally` or in `Dispose`, or when the
                // client token is cancelled.
                await foreach (var line in channel.Reader.ReadAllAsync(clientCts.Token).ConfigureAwait(false))
                {
                    await writer.WriteLineAsync(line.AsMemory(), clientCts.Token).ConfigureAwait(false);
                }
            }
            catch { /* İstemci koptu ya da görev iptal edildi. */ }
            finally
            {
                // A failed write cancels the client token, which also ends the read loop below.
                try { clientCts.Cancel(); } catch { /* yoksayıldı */ }
            }
        });

        // İstemci tarafı kapandığında/hata verdiğinde clientCts iptal edilir ve tüm
        // görevler kapanır.
        try
        {
            // The reader owns the pipe (`leaveOpen: false`), while the writer above leaves it
            // open, so only this side closes the stream.
            using var reader = new StreamReader(pipe, leaveOpen: false);
            string? line;
            // `ReadLineAsync` returning null means the client closed its end of the pipe.
            while (!clientCts.IsCancellationRequested && (line = await reader.ReadLineAsync(clientCts.Token).ConfigureAwait(false)) is not null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    // Parsed with default options, so property names must match `IpcMessage`
                    // exactly, since default matching is case-sensitive. A JSON `null` literal
                    // yields null and is skipped.
                    var msg = JsonSerializer.Deserialize<IpcMessage>(line);
                    if (msg is null) continue;
                    // GÜVENLİK: İstemci, çekirdeği yeniden başlatma ya da durdurma gibi
                    // işlemleri çalıştıramaz. Tanınmayan komutlar reddedilir.
                    if (msg.Type == "audit")
                    {
                        // Denetim sorgusu pipe okuma döngüsünü bekletmemek için ayrı
                        // bir görevde yanıtlanır; yanıt tek giden kanaldan geçer.
                        _ = Task.Run(() => AnswerAuditQuery(channel.Writer, msg));
                        continue;
                    }
                    // Config requests run synchronously on the read loop, so the next incoming
                    // line waits until the reply is queued.
                    if (msg.Type == "cfgwrite" || msg.Type == "cfgdel" || msg.Type == "adminpass")
                    {
                        // Ayar yazma/silme ve yönetici şifresi değişimi; yanıt tek
                        // giden kanaldan döner.
                        HandleConfigRequest(pipe, channel.Writer, msg);
                        continue;
                    }
                    if (msg.Type == "auditadd")
                    {
                        // Arayüzün bildirdiği olay, pipe kimliğiyle denetim kaydına yazılır.
                        if (msg.AuditEvent is not null) RecordClientEvent(pipe, msg.AuditEvent);
                        continue;
                    }
                    // Only the exact "lisansDogrula" command or an ordinal "veriEsitle:" prefix
                    // passes, for example "veriEsitle:X". The `== true` comparison makes a null
                    // `Command` fall through.
                    if (msg.Type == "cmd" && (msg.Command == "lisansDogrula" || msg.Command?.StartsWith("veriEsitle:", StringComparison.Ordinal) == true))
                    {
                        // Tanınan arayüz komutları: veri eşitleme isteği ("veriEsitle:<firma>") ve kayıtlı
                        // lisansla yeniden kimlik doğrulama ("lisansDogrula").
                        CommandReceived?.Invoke(msg.Command);
                        continue;
                    }
                    // Any other type, including a "cmd" with an unlisted command, is written as a
                    // security event and gets no reply.
                    if (msg.Type != "getstatus" && msg.Type != "getlog")
                    {
                        AuditLog.Security("arayuz:?",
                            $"Güvenilmeyen pipe komutu REDDEDİLDİ: '{msg.Type}'");
                        continue;
                    }
                    // For "getstatus" and "getlog", the type string itself is the event argument.
                    CommandReceived?.Invoke(msg.Type);
                }
                catch (JsonException ex)
                {
                    // Only malformed JSON is caught here, and the connection stays open. Any other
                    // exception, for example from an event subscriber, reaches the outer catch and
                    // ends the connection.
                    Log.Debug(ex, "[IPC] Geçersiz mesaj alındı: {Id}", id);
                }
            }
        }
        catch (IOException ex)
        {
            Log.Debug(ex, "[IPC] İstemci bağlantısı koptu: {Id}", id);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[IPC] İstemci okuma hatası: {Id}", id);
        }
        finally
        {
            // Removing the client first stops new broadcasts, and completing the channel lets the
            // write task's loop finish. The write task is awaited before the pipe is disposed, so
            // no write touches a closed stream.
            _clients.TryRemove(id, out _);
            channel.Writer.TryComplete();
            try { clientCts.Cancel(); } catch { /* yoksayıldı */ }
            try { await writeTask.ConfigureAwait(false); } catch { /* yazma görevi hata verdiyse kapatılıyor */ }
            pipe.Dispose();
            clientCts.Dispose();
            Log.Information("[IPC] İstemci ayrıldı: {Id}", id);
        }
    }

    /// <summary>
    /// Log lines are kept in history for clients that connect later and are also sent to current
    /// clients.
    /// </summary>
    public void BroadcastLog(string text)
    {
        var line = Serialize(new IpcMessage { Type = "log", Text = text });
        _history.Enqueue(line);
        while (_history.Count > HistoryLimit) _history.TryDequeue(out _);
        Send(line);
    }

    /// <summary>
    /// Unlike log lines, status is not stored and reaches only clients connected right now.
    /// </summary>
    public void BroadcastStatus(CoreStatus status)
    {
        Send(Serialize(new IpcMessage { Type = "status", Status = status }));
    }

    /// <summary>
    /// Arayüzün yaptığı ayar işlemleri (yazma/silme/yönetici şifresi). Her yol
    /// denetim kaydına işlenir; yanıt istemcinin giden kanalına yazılır.
    /// </summary>
    private void HandleConfigRequest(
        NamedPipeServerStream pipe, ChannelWriter<string> writer, IpcMessage request)
    {
        string who;
        // The caller's Windows account name appears only in audit texts. If it cannot be read,
        // "bilinmiyor" is used.
        try { who = pipe.GetImpersonationUserName(); }
        catch { who = "bilinmiyor"; }

        // `RequestId` is echoed back so the interface can match the reply to its request.
        var response = new IpcMessage { Type = "cfgres", RequestId = request.RequestId };

        try
        {
            switch (request.Type)
            {
                case "cfgwrite":
                    // On success the event argument is "cfgwrite:" plus the name exactly as the
                    // client sent it, without any case change.
                    response.ConfigOk = WriteConfig(request, who, out var wError);
                    response.ConfigError = wError;
                    if (response.ConfigOk) CommandReceived?.Invoke("cfgwrite:" + request.ConfigName);
                    break;
                case "cfgdel":
                    response.ConfigOk = DeleteConfig(request, who, out var dError);
                    response.ConfigError = dError;
                    break;
                case "adminpass":
                    // Missing passwords become empty strings, and every false result is reported
                    // as a wrong current password.
                    response.ConfigOk = AdminAuth.ChangePasswordLocally(
                        request.AdminCurrentPassword ?? "", request.AdminNewPassword ?? "");
                    response.ConfigError = response.ConfigOk ? null : "Mevcut şifre hatalı.";
                    AuditLog.Security("arayuz:" + who,
                        response.ConfigOk ? "Yönetici şifresi değiştirildi" : "Yönetici şifre değişimi REDDEDİLDİ", null);
                    break;
            }
        }
        catch (Exception ex)
        {
            // An exception in any branch becomes a failed reply that carries the exception
            // message.
            Log.Error(ex, "[IPC] Ayar isteği uygulanamadı: {Type}", request.Type);
            response.ConfigOk = false;
            response.ConfigError = ex.Message;
        }

        // The reply goes only to the requesting client's channel, not to every client.
        try { writer.TryWrite(Serialize(response)); }
        catch (Exception ex) { Log.Debug(ex, "[IPC] Ayar yanıtı gönderilemedi"); }
    }

    private static bool WriteConfig(IpcMessage request, string who, out string? error)
    {
        error = null;
        var name = request.ConfigName ?? "";
        // The allow-list check ignores case. A missing name becomes an empty string and is checked
        // the same way.
        if (!ConfigVault.WritableNames.Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            error = $"'{name}' bu yolla yazılamaz.";
            AuditLog.Security("arayuz:" + who, "İzin verilmeyen ayar yazma isteği REDDEDİLDİ", name);
            return false;
        }
        // Only null content is rejected here, so an empty string is still passed on to the vault.
        if (request.ConfigContent is null)
        {
            error = "İçerik boş.";
            return false;
        }
        if (!ConfigVault.WriteDirect(name, request.ConfigContent))
        {
            error = "Ayar kasaya yazılamadı.";
            return false;
        }
        // Of the possible outcomes, only the allow-list rejection and success are written to the
        // audit log.
        AuditLog.Security("arayuz:" + who, "Ayar dosyası güncellendi", name);
        return true;
    }

    private static bool DeleteConfig(IpcMessage request, string who, out string? error)
    {
        error = null;
        var name = request.ConfigName ?? "";
        // Uses the same case-insensitive allow-list as writing, and there is no content to check.
        if (!ConfigVault.WritableNames.Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            error = $"'{name}' bu yolla silinemez.";
            AuditLog.Security("arayuz:" + who, "İzin verilmeyen ayar silme isteği REDDEDİLDİ", name);
            return false;
        }
        if (!ConfigVault.DeleteDirect(name))
        {
            error = "Ayar silinemedi.";
            return false;
        }
        AuditLog.Security("arayuz:" + who, "Ayar dosyası silindi", name);
        return true;
    }

    /// <summary>
    /// Arayüzün bildirdiği olayı, kaynağını pipe'taki Windows kimliğiyle
    /// işaretleyerek denetim kaydına verir.
    /// </summary>
    private static void RecordClientEvent(NamedPipeServerStream pipe, AuditRecord record)
    {
        string who;
        try { who = pipe.GetImpersonationUserName(); }
        catch (Exception ex)
        {
            Log.Debug(ex, "[IPC] İstemci kimliği okunamadı");
            who = "bilinmiyor";
        }
        // The source is always overwritten, so a client cannot choose its own source label.
        record.Source = "arayuz:" + who;
        AuditLog.Submit(record);
    }

    private void AnswerAuditQuery(ChannelWriter<string> writer, IpcMessage request)
    {
        var response = new IpcMessage { Type = "auditres", RequestId = request.RequestId };
        try
        {
            // When auditing is disabled, the reply is an empty list plus the current status text
            // instead of an error.
            if (!AuditLog.Enabled)
            {
                response.AuditRecords = new List<AuditRecord>();
                response.AuditStatus = AuditLog.Status;
            }
            else
            {
                // A missing query falls back to a default `AuditQuery`.
                var query = request.AuditQuery ?? new AuditQuery();
                response.AuditRecords = AuditLog.Query(query);
                // When `VerifyIntegrity` is set, the status text is the integrity summary instead
                // of the plain status.
                response.AuditStatus = query.VerifyIntegrity
                    ? AuditLog.IntegritySummary()
                    : AuditLog.Status;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[IPC] Denetim sorgusu yanıtlanamadı");
            response.AuditRecords = new List<AuditRecord>();
            response.AuditStatus = "Denetim kaydı okunamadı: " + ex.Message;
        }
        try { writer.TryWrite(Serialize(response)); }
        catch (Exception ex) { Log.Debug(ex, "[IPC] Denetim yanıtı gönderilemedi"); }
    }

    private static string Serialize(IpcMessage msg)
        => JsonSerializer.Serialize(msg, Json);

    /// <summary>
    /// `TryWrite` returns false without throwing for a channel already completed by a leaving
    /// client, so such clients are skipped silently.
    /// </summary>
    private void Send(string line)
    {
        foreach (var (_, writer) in _clients)
        {
            writer.TryWrite(line);
        }
    }

    public void Dispose()
    {
        // The timer is stopped first so that no status tick writes into channels while they are
        // being completed.
        try { _statusTimer?.Dispose(); } catch { /* yoksayıldı */ }
        try { _cts.Cancel(); } catch { /* yoksayıldı */ }
        // Completing each writer ends that client's write loop. `Dispose` does not wait for client
        // tasks to finish.
        foreach (var (_, writer) in _clients)
        {
            try { writer.TryComplete(); } catch { /* yoksayıldı */ }
        }
        _clients.Clear();
        _cts.Dispose();
    }
}
