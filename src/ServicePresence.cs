using Serilog;

namespace alvatix;

/// <summary>
/// Çekirdek varlık kilidi: kilit dosyası özel erişimle açık tutulduğu sürece çekirdek çalışıyor sayılır.
/// Süreç sonlanınca işletim sistemi kilidi serbest bırakır.
/// </summary>
public static class ServicePresence
{
    private static FileStream? _lock;

    private static string LockPath => AppPaths.File("core.lock");

    public static bool TryAcquireCore()
    {
        // Already held by this process, so repeat calls succeed.
        if (_lock != null) return true;
        try
        {
            // FileShare.None: başka bir süreç aynı kilidi alamaz.
            _lock = new FileStream(LockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (IOException)
        {
            return false; // Kilit başka bir süreçte
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Core] Çekirdek kilidi alınamadı");
            return false;
        }
    }

    public static void ReleaseCore()
    {
        try { _lock?.Dispose(); } catch { }
        // Cleared so a later TryAcquireCore can open the file again.
        _lock = null;
    }
}
