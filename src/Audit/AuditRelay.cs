/*
 * Routes audit records raised in this process into AuditLog when it is enabled, otherwise through
 * a sender callback attached from outside, and keeps records that neither accepts in a bounded
 * in-memory queue. Report stamps and normalises each record, and Security and Diagnostic are
 * fixed-kind shortcuts into it. The sender reference is read and written under _gate, but it is
 * copied out first, so the callback never runs while the lock is held. AttachSender replays the
 * queue in order through Flush.
 */
using System;
using System.Collections.Concurrent;

namespace alvatix.Audit;

/// <summary>Arayüz sürecinden gelen denetim olayları.</summary>
public static class AuditRelay
{
    /// <summary>
    /// At most 500 undelivered records are held; when a 501st is queued, the oldest one is dropped.
    /// </summary>
    private const int PendingLimit = 500;
    private static readonly ConcurrentQueue<AuditRecord> _pending = new();
    private static readonly object _gate = new();
    private static Func<AuditRecord, bool>? _sender;

    /// <summary>Üretici bu arayüz sürecine bağlı mı?</summary>
    public static bool HasSender { get { lock (_gate) return _sender != null; } }

    public static void Report(AuditKind kind, string actor, string action, string? detail = null)
    {
        Deliver(new AuditRecord
        {
            TimeUtc = DateTime.UtcNow,
            Kind = kind,
            Actor = string.IsNullOrWhiteSpace(actor) ? "bilinmiyor" : actor.Trim(),
            Action = action,
            Detail = detail,
            Source = "arayuz",
            Machine = Environment.MachineName
        });
    }

    public static void Security(string actor, string action, string? detail = null)
        => Report(AuditKind.Security, actor, action, detail);

    internal static void Diagnostic(string level, string message)
        => Report(AuditKind.System, "sistem", message, "seviye=" + level);

    private static void Deliver(AuditRecord record)
    {
        if (AuditLog.Enabled)
        {
            AuditLog.Submit(record);
            return;
        }
        Func<AuditRecord, bool>? sender;
        lock (_gate) sender = _sender;
        // A sender that returns false counts as not delivered, so the record is queued instead.
        if (sender != null && sender(record)) return;
        _pending.Enqueue(record);
        while (_pending.Count > PendingLimit) _pending.TryDequeue(out _);
    }

    public static void AttachSender(Func<AuditRecord, bool> sender)
    {
        lock (_gate) _sender = sender;
        Flush();
    }

    public static void DetachSender() { lock (_gate) _sender = null; }

    public static void Flush()
    {
        Func<AuditRecord, bool>? sender;
        lock (_gate) sender = _sender;
        if (sender == null && !AuditLog.Enabled) return;
        // The record is peeked first and dequeued only after it is accepted, so a rejected record
        // stays at the head and the later records keep their order for the next Flush.
        while (_pending.TryPeek(out var record))
        {
            bool delivered = AuditLog.Enabled ? SubmitLocally(record)
                : sender != null && sender(record);
            if (!delivered) break;
            _pending.TryDequeue(out _);
        }
    }

    private static bool SubmitLocally(AuditRecord record)
    {
        AuditLog.Submit(record);
        return true;
    }
}
