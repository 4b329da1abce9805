/*
 * Collects audit events from callers and log lines into one bounded in-memory queue, and a single
 * background thread drains it into an AuditWriter, flushing at least every two seconds. Start must
 * run first, because every write path returns early while Enabled is false. Stop enqueues a last
 * record, closes the queue, waits for the thread to drain it and then disposes the writer. Query
 * and VerifyAll read the day files listed by AuditPaths through AuditReader: newest first for
 * queries, oldest first for the cross-file chain check. Start and Stop share one lock, while
 * writers touch only the thread-safe queue and an interlocked drop counter.
 */
namespace alvatix.Audit;

using System.Collections.Concurrent;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

/// <summary>
/// Denetim kaydının uygulama tarafındaki yüzü: BAŞLATMA, DURDURMA, KUYRUK ve DIŞA AÇILAN 
/// sorgulama / bütünlük işlemleri. Yazma yalnızca <see cref="AuditWriter"/>'ın bildiği — dış kod 
/// dosya biçimine dokunmuyor.
///
/// Kullanıcı hareketleri ile sistem olayları AYNI kuyruktan akıyor.
/// </summary>
public static class AuditLog
{
    /// <summary>Kuyruğun üst sınırı — dolarsa yeni kayıtlar düşürülüp sayılır.</summary>
    private const int QueueLimit = 20_000;

    /// <summary>Zincirin diske yansıma aralığı (en kötü pencere).</summary>
    private const int FlushIntervalMs = 2_000;

    /// <summary>Sorguda bellek taşmasın diye üst sınır.</summary>
    private const int DefaultQueryLimit = 5_000;

    /// <summary>Saklama süresi (gün) — on yıl.</summary>
    private const int RetentionDays = 3650;
    /// <summary>
    /// Gates every write path; it is changed only inside Start and Stop, under _startGate.
    /// </summary>
    public static bool Enabled { get; private set; }
    /// <summary>
    /// True only when HardenDirectory reported the SYSTEM-only lock as fully applied; otherwise
    /// logging still runs with a partial lock.
    /// </summary>
    public static bool Locked { get; private set; }
    /// <summary>
    /// Readable state text, rewritten by Start, Stop and a failed start.
    /// </summary>
    public static string Status { get; private set; } = "Denetim kaydı başlatılmadı";
    public static string SourceName =>
        Program.IsServiceMode ? "servis" : "arayuz";
    /// <summary>
    /// Any address-like token; a match also makes FromLogLine treat the line as a user event and
    /// use the address as the actor.
    /// </summary>
    private static readonly Regex EmailRx = new(
        @"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}", RegexOptions.Compiled);
    /// <summary>
    /// Matches four dot-separated groups of one to three digits, with no range check on each group.
    /// </summary>
    private static readonly Regex IpRx = new(
        @"\b(?:\d{1,3}\.){3}\d{1,3}\b", RegexOptions.Compiled);
    /// <summary>
    /// Lazily captures the text between the person emoji and the next middle dot, trimmed of
    /// surrounding spaces.
    /// </summary>
    private static readonly Regex TagRx = new(
        @"👤\s*(.+?)\s*·", RegexOptions.Compiled);
    /// <summary>
    /// Bounded to QueueLimit so a burst cannot grow memory without limit; it is replaced with a
    /// fresh instance when Start follows a Stop.
    /// </summary>
    private static BlockingCollection<AuditRecord> _queue = NewQueue();
    private static readonly object _startGate = new();
    private static Thread? _worker;
    private static AuditWriter? _writer;
    /// <summary>
    /// Count of records refused by a full queue since the last successful add; Write reads and
    /// resets it.
    /// </summary>
    private static long _dropped;

    /// <summary>
    /// The ConcurrentQueue backing keeps the worker taking records in first-in, first-out order.
    /// </summary>
    private static BlockingCollection<AuditRecord> NewQueue() =>
        new(new ConcurrentQueue<AuditRecord>(), QueueLimit);

    // ---------------------------------------------------------------- yaşam döngüsü

    public static bool Start()
    {
        // Serialises Start against Stop, so a restart cannot swap _queue or _writer while Stop is
        // still joining the old worker.
        lock (_startGate)
        {
            // A second call while running is a no-op that reports success.
            if (Enabled) return true;
            try
            {
                // A false result is not fatal: Locked only selects the status text and the kilit
                // value written in the first record.
                Locked = SecureAcl.HardenDirectory(AuditPaths.Dir, AclPolicy.SystemOnly);
                // Existing files are re-locked on the thread pool without waiting, so Start does
                // not block on a large directory.
                if (Locked)
                    Task.Run(() => SecureAcl.ReapplyFileAcls(AuditPaths.Dir));   // var olan dosyalar da kilide girsin
                // A BlockingCollection never accepts adds again once CompleteAdding has run, so a
                // start after Stop needs a new queue.
                if (_queue.IsAddingCompleted) _queue = NewQueue();   // durdurulduktan sonra yeniden başlatma
                var writer = new AuditWriter();
                // The worker receives these locals rather than reading the static fields, so it
                // keeps draining the queue and writer it started with even if a later restart
                // replaces them.
                var queue = _queue;
                _writer = writer;
                // Background, so it does not keep the process alive at exit; its scheduling
                // priority is lowered below normal.
                _worker = new Thread(() => WorkerLoop(writer, queue))
                {
                    Name = "AlvaTix Denetim",
                    IsBackground = true,
                    Priority = ThreadPriority.BelowNormal
                };
                _worker.Start();
                // Must be set before the Security call below, because Write discards everything
                // while Enabled is false.
                Enabled = true;
                Status = Locked
                    ? "Denetim kaydı açık — klasör yalnızca SYSTEM'e açık"
                    : "Denetim kaydı açık — klasör kilidi kısmi (süreç SYSTEM değil)";
                Serilog.Log.Information("[Denetim] {Status}", Status);
                Security("sistem", "Denetim kaydı başlatıldı",
                    "kilit=" + (Locked ? "katı" : "kısmi") + "; süreç=" + SourceName);
                // Retention cleanup runs only here, once per successful start.
                PruneOldFiles();
                return true;
            }
            catch (Exception ex)
            {
                // Any exception leaves the log disabled, so later writes become silent no-ops
                // instead of failing.
                Enabled = false;
                Status = "Denetim kaydı BAŞLATILAMADI: " + ex.Message;
                Serilog.Log.Error(ex, "[Denetim] Başlatılamadı");
                return false;
            }
        }
    }

    public static void Stop()
    {
        lock (_startGate)
        {
            if (!Enabled) return;
            // Logged while still enabled, because Write would discard it afterwards; it is the
            // last record the worker takes.
            Security("sistem", "Denetim kaydı durduruldu");
            Enabled = false;
            // From here on, TryAdd in Write and Submit throws InvalidOperationException, which
            // both catch, so callers racing with Stop simply lose their record.
            try { _queue.CompleteAdding(); } catch { }
            // Waits until the worker has drained the queue, so the writer is disposed only after
            // its last append and flush.
            try { _worker?.Join(); } catch { }
            _writer?.Dispose();
            _writer = null;
            Status = "Denetim kaydı kapalı";
        }
    }

    /// <summary>
    /// Each pass waits up to FlushIntervalMs for one record, so an idle log still wakes up to
    /// flush. For example, with one record every 500 ms, the flush happens on the pass where 2,000
    /// ms have passed since the previous flush.
    /// </summary>
    private static void WorkerLoop(AuditWriter writer, BlockingCollection<AuditRecord> queue)
    {
        long lastFlush = Environment.TickCount64;
        bool done;
        do
        {
            AuditRecord? record;
            bool taken;
            // An InvalidOperationException from TryTake ends the loop; the flush after the loop
            // still runs.
            try { taken = queue.TryTake(out record, FlushIntervalMs); }
            catch (InvalidOperationException) { break; }
            if (taken && record != null) writer.Append(record);
            // The loop ends only when adding is completed and the queue is empty, so everything
            // enqueued before Stop gets written.
            done = queue.IsAddingCompleted && queue.Count == 0;
            // Flushes on shutdown or once the interval has elapsed, however many records arrived
            // in between.
            if (done || Environment.TickCount64 - lastFlush >= FlushIntervalMs)
            {
                writer.Flush(true);
                lastFlush = Environment.TickCount64;
            }
        } while (!done);
        // This final flush also covers the break path above.
        writer.Flush(true);
    }

    // ---------------------------------------------------------------- yazma

    public static void User(string? actor, string? action, string? detail = null, string? ip = null) =>
        Write(AuditKind.User, actor, action, detail, ip);

    /// <summary>
    /// System events always carry the fixed actor sistem and no IP.
    /// </summary>
    public static void System(string? action, string? detail = null) =>
        Write(AuditKind.System, "sistem", action, detail, null);

    public static void Security(string? actor, string? action, string? detail = null) =>
        Write(AuditKind.Security, actor, action, detail, null);

    /// <summary>
    /// Diagnostic messages are stored as System events, with the level carried in Detail as
    /// seviye=&lt;level&gt;.
    /// </summary>
    internal static void Diagnostic(string level, string? message) =>
        Write(AuditKind.System, "sistem", message, "seviye=" + level, null);

    /// <summary>Dışarıda hazırlanmış kaydı kuyruğa alır; eksik alanları tamamlar.</summary>
    public static void Submit(AuditRecord? record)
    {
        if (!Enabled || record == null) return;
        // A TimeUtc equal to default(DateTime) counts as unset; a time set by the caller is kept.
        if (record.TimeUtc == default) record.TimeUtc = DateTime.UtcNow;
        record.Actor = string.IsNullOrWhiteSpace(record.Actor) ? "bilinmiyor" : record.Actor.Trim();
        record.Action = Trim(record.Action, 500) ?? "";
        record.Detail = Trim(record.Detail, 4000);
        record.Machine ??= Environment.MachineName;
        record.Source ??= SourceName;
        // The false result of TryAdd is ignored, so a record refused by a full queue is not
        // counted in _dropped.
        try { _queue.TryAdd(record); }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Builds a fully stamped record; a null or blank actor becomes bilinmiyor.
    /// </summary>
    private static void Write(AuditKind kind, string? actor, string? action, string? detail, string? ip)
    {
        if (!Enabled) return;
        var record = new AuditRecord
        {
            TimeUtc = DateTime.UtcNow,
            Kind = kind,
            Actor = string.IsNullOrWhiteSpace(actor) ? "bilinmiyor" : actor.Trim(),
            Action = Trim(action, 500)!,
            Detail = Trim(detail, 4000),
            Source = SourceName,
            Machine = Environment.MachineName,
            Ip = ip
        };
        try
        {
            // A full queue refuses the record at once; the refusal is counted and the caller is
            // never blocked.
            if (!_queue.TryAdd(record))
            {
                Interlocked.Increment(ref _dropped);
                return;
            }
            // After a successful add, the accumulated count is taken and reset atomically, then
            // reported as one Security record. For example, three refused writes followed by a
            // success enqueue the new record plus one saying 3 records were dropped.
            long dropped = Interlocked.Exchange(ref _dropped, 0);
            if (dropped > 0)
                _queue.TryAdd(new AuditRecord
                {
                    TimeUtc = DateTime.UtcNow,
                    Kind = AuditKind.Security,
                    Actor = "sistem",
                    Action = "Denetim kuyruğu taştı",
                    Detail = $"{dropped} kayıt yazılamadan düştü.",
                    Source = SourceName,
                    Machine = Environment.MachineName
                });
        }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Returns null and empty input unchanged. Longer text keeps its first max characters plus an
    /// ellipsis, so the result can be max + 1 long; a 600-character action becomes 501 characters.
    /// </summary>
    private static string? Trim(string? value, int max)
    {
        if (string.IsNullOrEmpty(value)) return value;
        return value.Length > max ? value.Substring(0, max) + "…" : value;
    }

    /// <summary>
    /// Günlük satırından <b>Kullanıcı / Sistem</b> olayını çıkarır. Günlük satırı serbest
    /// metin olduğu için kimlik metinden ALINIYOR; kod içinden çağıran yollar (<see cref="User"/>) daha
    /// kesin kaynak. <c>[Mob]</c>, <c>[Auth</c>, <c>[Yönetim</c>, <c>[Giriş</c> önekli ya da e-posta içeren
    /// satırlar kullanıcı olayıdır; kimlik önce e-postadan, yoksa 👤 etiketinden alınır. Satırdaki ilk IP de kayda geçer.
    /// </summary>
    public static void FromLogLine(string? line)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(line)) return;

        // These are ordinal prefix checks, so [Auth also matches any longer tag that starts with
        // it.
        bool isUser =
            line.StartsWith("[Mob]", StringComparison.Ordinal) ||       // kullanıcı oturum akışı
            line.StartsWith("[Auth", StringComparison.Ordinal) ||       // [Auth] + [AuthDiag] — ikisi de giriş yolu
            line.StartsWith("[Yönetim", StringComparison.Ordinal) ||    // [Yönetim 401]
            line.StartsWith("[Giriş", StringComparison.Ordinal);

        // Both regexes run on every line, but the IP is kept only when the line becomes a user
        // event.
        Match mail = EmailRx.Match(line);
        Match ip = IpRx.Match(line);
        if (isUser || mail.Success)
        {
            string actor = "bilinmiyor";
            if (mail.Success) actor = mail.Value;
            else
            {
                var m = TagRx.Match(line);
                if (m.Success) actor = m.Groups[1].Value.Trim();   // "Ad (rol)"
            }
            // The whole line becomes the action, so Write cuts it to 500 characters.
            Write(AuditKind.User, actor, line, null, ip.Success ? ip.Value : null);
        }
        else
            Write(AuditKind.System, "sistem", line, null, null);
    }
    // ---------------------------------------------------------------- sorgu

    public static List<AuditRecord> Query(AuditQuery query)
    {
        var result = new List<AuditRecord>();
        try
        {
            // These dates only pick day files by their names; the exact time bounds are applied
            // per record in Matches.
            DateOnly? from = query.FromLocal is { } fromLocal ? DateOnly.FromDateTime(fromLocal) : null;
            DateOnly? to = query.ToLocal is { } toLocal ? DateOnly.FromDateTime(toLocal) : null;
            // A Max of zero or less falls back to DefaultQueryLimit.
            int max = query.Max > 0 ? query.Max : DefaultQueryLimit;
            // En yeni günden geriye doğru
            var files = AuditPaths.AllFiles()
                .Where(f => (from == null || f.Day >= from) && (to == null || f.Day <= to))
                .Reverse()
                .ToList();
            _writer?.FlushBuffers();   // az önce olanlar da sorguya girsin
            foreach (var (day, path) in files)
            {
                AuditFileContents contents;
                // A file that fails to open is logged and skipped, so one damaged file does not
                // hide results from the others.
                try { contents = AuditReader.Read(path); }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "[Denetim] Dosya okunamadı: {File}", path);
                    continue;
                }
                // A file with a problem still contributes the records decoded before it.
                if (contents.Problem != null)
                    Serilog.Log.Warning("[Denetim] {File}: {Problem}", Path.GetFileName(path), contents.Problem);
                // Dosya içi en yeni → eski; günde kalan son kayıttan geriye dön
                for (int i = contents.Records.Count - 1; i >= 0 && result.Count < max; i--)
                {
                    var r = contents.Records[i];
                    if (Matches(r, query)) result.Add(r);
                }
                // Example: with Max 3 and day files D1 [a,b] and D2 [c,d], D2 yields d and c, D1
                // yields b, the loop stops, and the reversal below returns b, c, d.
                if (result.Count >= max) break;
            }
            result.Reverse();   // sırayla eskiden yeniye
        }
        catch (Exception ex)
        {
            // On an unexpected failure, whatever records were collected are returned instead of an
            // exception.
            Serilog.Log.Error(ex, "[Denetim] Sorgu başarısız");
        }
        return result;
    }

    /// <summary>
    /// Every filter that is set must hold, and null or blank filters are skipped. Actor must equal
    /// the whole string ignoring case, while Contains looks for a substring in Action or Detail.
    /// </summary>
    private static bool Matches(AuditRecord r, AuditQuery q)
    {
        // Compares the record's local time, so FromLocal and ToLocal are read as local times.
        if (q.FromLocal != null && r.TimeLocal < q.FromLocal) return false;
        if (q.ToLocal != null && r.TimeLocal > q.ToLocal) return false;
        if (!string.IsNullOrWhiteSpace(q.Actor) && !string.Equals(r.Actor, q.Actor, StringComparison.OrdinalIgnoreCase))
            return false;
        if (q.Kinds is { Count: > 0 } && !q.Kinds.Contains(r.Kind)) return false;
        if (!string.IsNullOrWhiteSpace(q.Contains))
        {
            bool hit = r.Action.Contains(q.Contains, StringComparison.OrdinalIgnoreCase)
                || (r.Detail?.Contains(q.Contains, StringComparison.OrdinalIgnoreCase) ?? false);
            if (!hit) return false;
        }
        return true;
    }

    /// <summary>Tüm dosyaları eskiden yeniye doğrular; her dosyanın başı bir öncekinin son zincir
    /// değerine bağlanmalı, bağ koparsa arada bir dosya silinmiş ya da değiştirilmiş demektir.</summary>
    public static List<AuditVerifyResult> VerifyAll()
    {
        var results = new List<AuditVerifyResult>();
        string? expectPrev = null;     // önceki dosyanın sonundaki zincir değeri
        foreach (var (_, path) in AuditPaths.AllFiles())
        {
            var info = new AuditVerifyResult { File = Path.GetFileName(path) };
            try
            {
                var contents = AuditReader.Read(path);
                info.RecordCount = contents.Records.Count;
                // The link check runs only when this file read cleanly and a previous chain value
                // exists, so the first file and any file after an unreadable one are not linked.
                info.Problem = contents.Problem;
                // DOSYA↔DOSYA ZİNCİRİ — önceki dosyanın sonu BU dosyanın başı
                if (info.Problem == null && expectPrev != null && contents.Header?.OncekiZincir != expectPrev)
                    info.Problem = "Bir önceki güne bağ kopuk — arada bir dosya silinmiş ya da değiştirilmiş olabilir.";
                info.Ok = info.Problem == null;
                // Updated even when this file had a problem, so the next file is checked against
                // the chain reached here; a file whose key could not be unwrapped leaves this null
                // and skips the next check.
                expectPrev = contents.FinalChain;    // dosya sonu
            }
            catch (Exception ex)
            {
                info.Ok = false;
                info.Problem = ex.Message;
                // A file that throws resets chain tracking, so the following file's link is not
                // checked.
                expectPrev = null;
            }
            results.Add(info);
        }
        return results;
    }

    public static string IntegritySummary()
    {
        // Reads and decrypts every file, so the cost grows with the size of the whole log.
        var results = VerifyAll();
        if (results.Count == 0) return "Bütünlük: doğrulanacak dosya yok.";
        var bad = results.Where(r => !r.Ok).ToList();
        long total = results.Sum(r => r.RecordCount);
        if (bad.Count == 0)
            return $"Bütünlük: TAM — {results.Count} dosya, {total} kayıt, zincir kesintisiz.";
        string list = string.Join(" | ", bad.Select(b => $"{b.File}: {b.Problem}"));
        // Example: three files with one bad gives "BOZUK — 1/3 dosyada sorun." followed by that
        // file's name and problem.
        return $"Bütünlük: BOZUK — {bad.Count}/{results.Count} dosyada sorun. {list}";
    }

    // ------------------------------------------------------- bakım

    /// <summary>Saklama süresi dolan dosyaları siler.</summary>
    private static void PruneOldFiles()
    {
        try
        {
            // The cutoff is today minus 3650 days, and only files whose day is strictly earlier
            // are deleted.
            var cutoff = DateOnly.FromDateTime(DateTime.Today.AddDays(-RetentionDays));
            foreach (var (day, path) in AuditPaths.AllFiles())
            {
                if (day >= cutoff) continue;
                try
                {
                    // A failed deletion is logged and the loop moves on to the next file.
                    File.Delete(path);
                    Serilog.Log.Information("[Denetim] Saklama süresi dolan dosya silindi: {File}", Path.GetFileName(path));
                }
                catch (Exception ex) { Serilog.Log.Warning(ex, "[Denetim] Eski dosya silinemedi: {File}", path); }
            }
        }
        catch (Exception ex) { Serilog.Log.Warning(ex, "[Denetim] Saklama temizliği yapılamadı"); }
    }
}
