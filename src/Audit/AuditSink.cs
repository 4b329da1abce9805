/*
 * Serilog sink that forwards ordinary log events as diagnostic audit records, through AuditLog
 * when it is enabled or else through the relay when a sender is attached. Events whose template
 * starts with "[Denetim]" are the audit code's own messages, and they never re-enter the audit
 * path. Those events, and any event when neither route is available, are written to a size-capped
 * bootstrap text file instead. Any exception inside Emit is swallowed.
 */
using System;
using System.IO;
using System.Text;
using Serilog.Core;
using Serilog.Events;

namespace alvatix.Audit;

/// <summary>
/// Uygulama günlüğündeki olayları denetim kaydına yönlendirir;
/// denetim kaydı kullanılamıyorsa olayları başlangıç günlüğüne yazar.
/// </summary>
internal sealed class AuditSink : ILogEventSink
{
    private const string AuditPrefix = "[Denetim]";
    /// <summary>
    /// Past 512 KiB (524,288 bytes) the file is renamed to a single ".1" backup that replaces the
    /// older one. The size is checked before appending, so the file can run slightly over the cap.
    /// </summary>
    private const long BootstrapMaxBytes = 512 * 1024;
    private static readonly object _bootstrapGate = new();
    private static string BootstrapPath => Path.Combine(AppPaths.LogsDir, "baslangic.log");

    public void Emit(LogEvent logEvent)
    {
        try
        {
            bool auditRecord = logEvent.MessageTemplate.Text.StartsWith(AuditPrefix, StringComparison.Ordinal);
            string line = Render(logEvent);
            if (!auditRecord)
            {
                if (AuditLog.Enabled) { AuditLog.Diagnostic(logEvent.Level.ToString(), line); return; }
                if (AuditRelay.HasSender) { AuditRelay.Diagnostic(logEvent.Level.ToString(), line); return; }
            }
            WriteBootstrap($"{logEvent.Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{logEvent.Level}] {line}");
        }
        catch { /* günlük yazmak ana akışı engellememeli */ }
    }

    private static string Render(LogEvent logEvent)
    {
        var sb = new StringBuilder(logEvent.RenderMessage());
        // Only the exception's type name and message are added after " | "; the stack trace is
        // left out.
        if (logEvent.Exception is { } ex)
            sb.Append(" | ").Append(ex.GetType().Name).Append(": ").Append(ex.Message);
        return sb.ToString();
    }

    private static void WriteBootstrap(string line)
    {
        lock (_bootstrapGate)
        {
            try
            {
                string file = BootstrapPath;
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                var info = new FileInfo(file);
                if (info.Exists && info.Length > BootstrapMaxBytes)
                {
                    string backup = file + ".1";
                    // Each step is tried on its own, so a failed rename only means the line is
                    // appended to the oversized file.
                    try { File.Delete(backup); } catch { }
                    try { File.Move(file, backup); } catch { }
                }
                File.AppendAllText(file, line + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }
    }
}
