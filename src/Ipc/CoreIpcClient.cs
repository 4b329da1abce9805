/*
 * Keeps a line-based JSON connection to a local named pipe. Start launches a background loop that
 * connects, reads one message per line and routes it through Dispatch to the log, status or
 * audit-reply handlers, then retries two seconds after each drop or failed attempt. The senders
 * share the writer field, which is non-null only while a connection is up, and lock on that writer
 * so lines from concurrent callers don't interleave. QueryAuditAsync pairs each request with its
 * reply through a completion slot keyed by a fresh id, and the loop cancels every outstanding slot
 * when a connection ends. Dispose cancels the shared token, which stops both the connect wait and
 * the reader.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace alvatix.Ipc;

/// <summary>
/// Hizmete adlandırılmış kanal üzerinden bağlanan istemci: gelen satırları olaylara çevirir, giden komutları JSON olarak yollar.
/// Hizmet kapalıysa arka planda bağlanmayı sürdürür.
/// </summary>
public sealed class CoreIpcClient : IDisposable
{
    /// <summary>
    /// Null properties are left out of outgoing messages, so each message carries only the fields
    /// its type sets.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly string _pipeName;
    /// <summary>
    /// Cancelled only by Dispose; it ends the connect wait, the line reads, the retry delay and the
    /// outer loop.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Set when a connection opens and cleared in the loop's finally block; senders copy it to a
    /// local first, so clearing it mid-send can't null their reference.
    /// </summary>
    private StreamWriter? _writer;

    /// <summary>İstek başına yanıt slotu — "auditres" yanıtı gelince tamamlanır.</summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<IpcMessage>> _pendingAudit = new();

    public event Action<string>? LogReceived;
    public event Action<CoreStatus>? StatusReceived;
    public event Action<bool>? ConnectionChanged;

    public CoreIpcClient(string pipeName = "AlvaTixCore")
    {
        _pipeName = pipeName;
    }

    /// <summary>Arka plan bağlantı döngüsünü başlatır.</summary>
    public void Start()
    {
        // The returned task is discarded, so failures show up only through logging and
        // ConnectionChanged; each call starts its own loop.
        _ = Task.Run(ConnectLoopAsync);
    }

    private async Task ConnectLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                // Identification level lets the server learn the caller's identity but not act as
                // it. The stream is disposed at the end of each pass, before the retry delay.
                await using var pipe = new NamedPipeClientStream(
                    ".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous,
                    System.Security.Principal.TokenImpersonationLevel.Identification);
                // Waits with no timeout until the server end accepts or the token is cancelled.
                await pipe.ConnectAsync(_cts.Token).ConfigureAwait(false);

                // AutoFlush sends each WriteLine down the pipe at once, so every message reaches
                // the server as soon as it is written.
                _writer = new StreamWriter(pipe) { AutoFlush = true };
                ConnectionChanged?.Invoke(true);
                Serilog.Log.Information("[IPC] Servise bağlanıldı");

                var reader = new StreamReader(pipe);
                while (!_cts.IsCancellationRequested)
                {
                    var line = await reader.ReadLineAsync(_cts.Token).ConfigureAwait(false);
                    // Null means the server closed its end; leaving here runs the finally block
                    // and then the retry delay.
                    if (line is null) break;
                    Dispatch(line);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation of the shared token ends the loop instead of retrying.
                break;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a broken pipe, a read error or an exception thrown by
                // a handler during Dispatch, is logged at debug level and followed by a reconnect.
                Serilog.Log.Debug(ex, "[IPC] Servise bağlanılamadı, yeniden denenecek");
            }
            finally
            {
                _writer = null;
                // Keys are snapshotted, then each slot is removed and cancelled; a waiting
                // QueryAuditAsync then returns its no-reply message, and a late reply finds no
                // slot to complete.
                var pending = _pendingAudit.Keys.ToArray();
                foreach (var id in pending)
                {
                    if (_pendingAudit.TryRemove(id, out var slot))
                        slot.TrySetCanceled();
                }
                // Raised on every exit from the try, including after a connect that never
                // announced true, so listeners can get false several times in a row.
                ConnectionChanged?.Invoke(false);
            }

            try { await Task.Delay(2000, _cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Runs on the loop's task for each line, and handlers are called synchronously, so a slow
    /// handler holds up reading of the next line.
    /// </summary>
    private void Dispatch(string line)
    {
        try
        {
            var msg = JsonSerializer.Deserialize<IpcMessage>(line, Json);
            if (msg is null) return;

            // Unknown types, and log or status messages without their payload, fall through and
            // are ignored.
            switch (msg.Type)
            {
                case "log" when msg.Text is not null:
                    LogReceived?.Invoke(msg.Text);
                    break;
                case "status" when msg.Status is not null:
                    StatusReceived?.Invoke(msg.Status);
                    break;
                case "auditres":
                    // A reply whose id has no slot, because it already timed out or was cancelled,
                    // is dropped; removing before completing lets each slot finish at most once.
                    if (msg.RequestId is not null && _pendingAudit.TryRemove(msg.RequestId, out var slot))
                        slot.TrySetResult(msg);
                    break;
            }
        }
        catch (JsonException ex)
        {
            Serilog.Log.Warning(ex, "[IPC] Servisten bozuk mesaj geldi");
        }
    }

    /// <summary>
    /// Hizmetin denetim kaydına bir olay gönderir.
    /// </summary>
    public bool SendAuditRecord(alvatix.Audit.AuditRecord record)
    {
        var w = _writer;
        if (w is null) return false;
        try
        {
            var satir = JsonSerializer.Serialize(new IpcMessage { Type = "auditadd", AuditEvent = record }, Json);
            // Locking on the writer instance serialises lines from all senders on the same
            // connection; a write to a closed pipe lands in the catch.
            lock (w) w.WriteLine(satir);
            return true;
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "[IPC] Denetim olayı gönderilemedi");
            return false;
        }
    }

    /// <summary>
    /// Denetim kaydı sorgusu: istek gönderip yanıt slotunu bekler; bağlantı düşer ya da zaman aşımı olursa
    /// boş liste ve nedeni döner.
    /// </summary>
    public async Task<(List<alvatix.Audit.AuditRecord> Records, string? Status)> QueryAuditAsync(alvatix.Audit.AuditQuery query, TimeSpan? timeout = null)
    {
        var w = _writer;
        if (w is null) return (new(), "Servise bağlı değil");

        // The id goes out with the request and comes back in the reply, where Dispatch uses it to
        // find this slot.
        var id = Guid.NewGuid().ToString("N");
        // Asynchronous continuations keep the rest of this method from running on the pipe-reading
        // task when Dispatch completes the slot.
        var slot = new TaskCompletionSource<IpcMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before writing, so a reply that arrives immediately still finds its slot.
        _pendingAudit[id] = slot;
        try
        {
            var satir = JsonSerializer.Serialize(
                new IpcMessage { Type = "audit", RequestId = id, AuditQuery = query }, Json);
            lock (w) w.WriteLine(satir);

            // Default wait is 30 seconds, counted from after the write; when it elapses the
            // registration cancels the slot, which surfaces as the exception caught below.
            using var cts = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(30));
            using (cts.Token.Register(() => slot.TrySetCanceled()))
            {
                var reply = await slot.Task.ConfigureAwait(false);
                // A missing record list becomes an empty one; the service's status text passes
                // through and may be null.
                return (reply.AuditRecords ?? new(), reply.AuditStatus);
            }
        }
        catch (OperationCanceledException)
        {
            // Reached both on timeout and when the connection loop cancels the slot on a drop, so
            // both cases report the same text.
            return (new(), "Servis zamanında yanıt vermedi");
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[IPC] Denetim kaydı istenemedi");
            return (new(), "Denetim kaydı istenemedi: " + ex.Message);
        }
        finally
        {
            // Removes the slot on every path, including a failed write or a timeout where Dispatch
            // never removed it.
            _pendingAudit.TryRemove(id, out _);
        }
    }

    /// <summary>Hizmete bir komut yollar.</summary>
    public bool SendCommand(string command)
    {
        var w = _writer;
        if (w is null) return false;
        try
        {
            // Same framing as the other messages: one JSON object per line, here with type cmd.
            var satir = JsonSerializer.Serialize(new IpcMessage { Type = "cmd", Command = command }, Json);
            lock (w) w.WriteLine(satir);
            return true;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[IPC] Komut gönderilemedi: {Command}", command);
            return false;
        }
    }

    /// <summary>
    /// Only cancels the token; the pipe is released by the loop's using declaration as it unwinds.
    /// </summary>
    public void Dispose()
    {
        try { _cts.Cancel(); } catch { /* kapanışta disposed olmuş olabilir */ }
        _cts.Dispose();
    }
}
