/*
 * Writes audit records into one encrypted, chained file per local day. Every append passes the
 * previous chain value to AuditFile and keeps the value it returns. Append opens the right file
 * through EnsureOpen. EnsureOpen either resumes an existing file, after verifying every record and
 * comparing the count with the saved state, or quarantines that file and starts a new one. A new
 * file gets a fresh content key and links to the last saved chain. The file name, sequence and
 * chain are saved as DPAPI-protected state when records change and the writer flushes or closes.
 * Public members take _gate.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Serilog;

namespace alvatix.Audit;

/// <summary>
/// Denetim dosyasını yönetir:
/// dosya açar, zincirini sürdürür, kayıt ekler, devralırken bütünlüğü doğrular.
/// </summary>
internal sealed class AuditWriter : IDisposable
{
    private readonly object _gate = new();
    private FileStream? _stream;
    private AesGcm? _gcm;
    /// <summary>
    /// Chain value after the last written record. It starts as the value WriteHeader returns, feeds
    /// each AppendRecord and is reset to empty on close.
    /// </summary>
    private byte[] _chain = Array.Empty<byte>();
    /// <summary>
    /// Count of records in the open file; the next record gets _seq + 1, so the first record is
    /// number 1.
    /// </summary>
    private long _seq;
    private DateOnly _day;
    /// <summary>
    /// Set by each append so that Flush and CloseStream rewrite the state file only when something
    /// changed.
    /// </summary>
    private bool _stateDirty;
    /// <summary>
    /// Set when an existing file failed verification. StartNewFile writes it as the first security
    /// record of the replacement file.
    /// </summary>
    private string? _pendingTamperNote;

    /// <summary>Açık dosyanın tarihi; dosya hiç açılmadıysa null.</summary>
    public DateOnly? CurrentDay => _stream != null ? _day : null;

    /// <summary>Son yazma denemesinde oluşan hata; teşhis için.</summary>
    public string? LastError { get; private set; }

    /// <summary>Kaydı yazarak zinciri ilerletir. False dönerse kayıt kalıcı sayılmayabilir (günlüğe de düşülür).</summary>
    public bool Append(AuditRecord record)
    {
        lock (_gate)
        {
            try
            {
                // The day comes from the record's local time, not UTC. Before the first open, _day
                // is DateOnly.MinValue, so the comparison below never raises it.
                var day = DateOnly.FromDateTime(record.TimeUtc.ToLocalTime());
                // A late record stamped on an earlier day goes into the current day's file.
                if (day < _day) day = _day;
                EnsureOpen(day);
                if (_stream == null || _gcm == null) return false;
                // _seq moves only after AppendRecord returns, so a failed write does not use up a
                // number.
                record.Seq = _seq + 1;
                _chain = AuditFile.AppendRecord(_stream, _gcm, record.Seq, _chain, AuditFile.Serialize(record));
                _seq = record.Seq;
                _stateDirty = true;
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                Log.Error(ex, "[Denetim] Kayıt yazılamadı");
                // Closing resets the state. The next Append reopens the day's file through
                // TryResume, which verifies it again and truncates a trailing write reported as
                // incomplete.
                CloseStream();
                return false;
            }
        }
    }

    /// <summary>
    /// toDisk is passed to FileStream.Flush, where true also forces the operating system buffers to
    /// disk. The state file is saved only when records changed since the last save.
    /// </summary>
    public void Flush(bool toDisk = false)
    {
        lock (_gate)
        {
            try
            {
                _stream?.Flush(toDisk);
                if (_stateDirty) { SaveState(); _stateDirty = false; }
            }
            catch (Exception ex) { Log.Warning(ex, "[Denetim] Tampon diske yazılamadı"); }
        }
    }

    /// <summary>
    /// Pushes only the stream's buffer, with no state save; a failure is logged at Debug level
    /// only.
    /// </summary>
    public void FlushBuffers()
    {
        lock (_gate)
        {
            try { _stream?.Flush(); }
            catch (Exception ex) { Log.Debug(ex, "[Denetim] Tampon boşaltılamadı"); }
        }
    }

    // ---- Dosya açma / devralma ------------------------------------------

    private void EnsureOpen(DateOnly day)
    {
        // An open file for the same day is reused. A change of day closes the old file, saving its
        // state, before the new one opens.
        if (_stream != null && _day == day) return;
        CloseStream();
        _day = day;
        string path = AuditPaths.FileFor(day);
        if (File.Exists(path))
        {
            if (TryResume(path)) return;
            _pendingTamperNote = Quarantine(path);
            // After a successful quarantine the original name is free, so this loop does not run.
            // If the move failed, alternates 2 to 99 are tried; if all of them exist, CreateNew
            // below throws, and Append returns false.
            for (int i = 2; File.Exists(path) && i < 100; i++)
                path = AuditPaths.AlternateFileFor(day, i);   // Aynı gün için yeni numaralı dosya
        }
        StartNewFile(path);
    }

    private void StartNewFile(string path)
    {
        byte[] contentKey = AuditProtection.NewFileKey();
        var header = new AuditFileHeader
        {
            Olusturma = DateTime.UtcNow.ToString("O"),
            OncekiZincir = PreviousDayChain(),
            YerelSarim = AuditProtection.WrapLocal(contentKey),
            UreticiSarim = AuditProtection.WrapForVendor(contentKey)
        };
        // The check runs before the file is created, so no file is left that no key can open.
        if (header.YerelSarim == null && header.UreticiSarim == null)
            throw new CryptographicException("İçerik anahtarı hiçbir yöntemle sarmalanamadı; kayıt yazılamaz.");

        // CreateNew never overwrites a file. FileShare.Read lets readers open the file while it is
        // being written.
        _stream = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
        _chain = AuditFile.WriteHeader(_stream, header);
        _seq = 0;
        _gcm = new AesGcm(contentKey, AuditFile.TagSize);
        CryptographicOperations.ZeroMemory(contentKey);
        SecureAcl.HardenFile(path);
        _stream.Flush(true);
        // PreviousDayChain has already read the old state above. This call replaces it with the
        // new file name and Seq 0.
        SaveState();
        Log.Information("[Denetim] Yeni şifreli kayıt dosyası açıldı: {File}", Path.GetFileName(path));

        if (_pendingTamperNote != null)
        {
            string note = _pendingTamperNote;
            _pendingTamperNote = null;
            AppendInternal(new AuditRecord
            {
                TimeUtc = DateTime.UtcNow, Kind = AuditKind.Security, Actor = "sistem",
                Action = "Denetim dosyası bütünlük hatası", Detail = note,
                Source = AuditLog.SourceName, Machine = Environment.MachineName
            });
        }
    }

    /// <summary>
    /// Same steps as Append, without the lock or error handling. It is called only from
    /// StartNewFile while Append holds _gate.
    /// </summary>
    private void AppendInternal(AuditRecord record)
    {
        if (_stream == null || _gcm == null) return;
        record.Seq = _seq + 1;
        _chain = AuditFile.AppendRecord(_stream, _gcm, record.Seq, _chain, AuditFile.Serialize(record));
        _seq = record.Seq;
        _stateDirty = true;
    }

    /// <summary>Var olan aynı günlük dosyayı devralır (tüketici kapansa bile hiçbir kayıt kaybolmaz).</summary>
    private bool TryResume(string path)
    {
        FileStream? stream = null;
        AesGcm? gcm = null;
        try
        {
            stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            var (header, chain) = AuditFile.ReadHeader(stream);
            // Only the local wrap is tried. A file whose key can be recovered only from the vendor
            // wrap cannot be resumed, so it is quarantined.
            byte[]? key = AuditProtection.UnwrapLocal(header.YerelSarim);
            if (key == null)
            {
                Log.Warning("[Denetim] Var olan dosyanın anahtarı çözülemedi: {File}", Path.GetFileName(path));
                return false;
            }
            gcm = new AesGcm(key, AuditFile.TagSize);
            CryptographicOperations.ZeroMemory(key);

            long seq = 0;
            // Marks the end of the last verified record, starting right after the header.
            long verifiedTo = stream.Position;
            bool partialLast = false;
            while (true)
            {
                // Each record is checked against the sequence number and chain expected at its
                // position. Any status other than Ok, EndOfFile or Incomplete rejects the whole
                // file.
                var status = AuditFile.TryReadRecord(stream, gcm, seq + 1, chain,
                    out _, out var next, out string? problem);
                if (status == AuditFile.ReadStatus.EndOfFile) break;
                if (status == AuditFile.ReadStatus.Incomplete) { partialLast = true; break; }
                if (status != AuditFile.ReadStatus.Ok)
                {
                    Log.Error("[Denetim] Kayıt zinciri {Seq}. kayıtta bozuldu: {Problem}", seq + 1, problem);
                    return false;   // Bozuk zincire ekleme yapılmaz; çağıran karantinaya alır
                }
                seq++;
                chain = next!;
                verifiedTo = stream.Position;
            }

            var state = LoadState();
            // State saved for another file is ignored. For this file, a larger saved count means
            // records were cut from the end; for example, state Seq 12 with 10 verified records
            // rejects the file.
            if (state != null && string.Equals(state.Dosya, Path.GetFileName(path), StringComparison.OrdinalIgnoreCase)
                && state.Seq > seq)
            {
                Log.Error("[Denetim] Dosyada {Bulunan} kayıt var ama zincir durumu {Beklenen} diyor — kuyruk silinmiş",
                    seq, state.Seq);
                return false;
            }

            if (partialLast) Log.Warning("[Denetim] {File} dosyasının sonunda yarım kalmış yazım kırpıldı", Path.GetFileName(path));
            stream.Position = verifiedTo;
            // Truncating removes an unfinished trailing write, so the next record follows the last
            // verified one directly.
            stream.SetLength(verifiedTo);

            _stream = stream;
            _gcm = gcm;
            _chain = chain;
            _seq = seq;
            // Clearing the locals keeps the finally block from disposing objects the fields now
            // own; on every failure path they are disposed there.
            stream = null; gcm = null;   // Sahiplik devredildi
            Log.Information("[Denetim] Kayıt dosyası devralındı: {File} ({Seq} kayıt, zincir bütün)", Path.GetFileName(path), seq);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[Denetim] Var olan kayıt dosyası devralınamadı: {File}", Path.GetFileName(path));
            return false;
        }
        finally
        {
            try { stream?.Dispose(); } catch { }
            try { gcm?.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Renames the file to "&lt;name&gt;.bozuk-&lt;UTC yyyyMMddHHmmss&gt;.ibd" in the same folder
    /// and returns a note even when the rename fails.
    /// </summary>
    private static string Quarantine(string path)
    {
        string stub = Path.Combine(Path.GetDirectoryName(path)!,
            Path.GetFileNameWithoutExtension(path) + ".bozuk-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".ibd");
        try
        {
            File.Move(path, stub);
            string note = Path.GetFileName(path) + " doğrulanamadı; " + Path.GetFileName(stub) + " adıyla karantinaya alındı.";
            Log.Error("[Denetim] {Reason}", note);
            return note;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[Denetim] Bozuk dosya karantinaya alınamadı: {File}", path);
            return Path.GetFileName(path) + " doğrulanamadı ve karantinaya alınamadı: " + ex.Message;
        }
    }

    private void CloseStream()
    {
        // State is saved before disposal because SaveState reads _stream.Name and does nothing
        // once _stream is null.
        try { _stream?.Flush(true); if (_stateDirty) { SaveState(); _stateDirty = false; } } catch { }
        try { _stream?.Dispose(); } catch { }
        try { _gcm?.Dispose(); } catch { }
        _stream = null;
        _gcm = null;
        _chain = [];
        _seq = 0;
    }

    // ---- Zincir durumu (DPAPI korumasıyla) ------------------------------

    private void SaveState()
    {
        if (_stream == null) return;
        try
        {
            var state = new ChainState { Dosya = Path.GetFileName(_stream.Name), Seq = _seq, Zincir = AuditFile.ToBase64(_chain) };
            var json = JsonSerializer.SerializeToUtf8Bytes(state, AuditFile.Json);
            // LocalMachine scope ties the blob to this machine rather than to one user account,
            // and the same entropy is needed to unprotect it.
            byte[] enc = ProtectedData.Protect(json, AuditProtection.Entropy, DataProtectionScope.LocalMachine);
            File.WriteAllBytes(AuditPaths.StateFile, enc);
            SecureAcl.HardenFile(AuditPaths.StateFile);
        }
        catch (Exception ex) { Log.Warning(ex, "[Denetim] Zincir durumu yazılamadı"); }
    }

    private static ChainState? LoadState()
    {
        try
        {
            if (!File.Exists(AuditPaths.StateFile)) return null;
            byte[] raw = File.ReadAllBytes(AuditPaths.StateFile);
            byte[] json = ProtectedData.Unprotect(raw, AuditProtection.Entropy, DataProtectionScope.LocalMachine);
            // Any failure is logged and gives null, which callers treat as no saved state.
            return JsonSerializer.Deserialize<ChainState>(json, AuditFile.Json);
        }
        catch (Exception ex) { Log.Warning(ex, "[Denetim] Zincir durumu okunamadı"); return null; }
    }

    /// <summary>
    /// Returns the chain from whichever file the state last named, normally the previous day's. A
    /// missing or empty chain gives null in the new header.
    /// </summary>
    private string? PreviousDayChain()
    {
        var state = LoadState();
        return state is { Zincir.Length: > 0 } ? state.Zincir : null;
    }

    private sealed class ChainState
    {
        public string Dosya { get; set; } = "";
        public long Seq { get; set; }
        public string Zincir { get; set; } = "";
    }

    public void Dispose()
    {
        lock (_gate) CloseStream();
    }
}
