namespace alvatix.Audit;

using System.IO;

/// <summary>
/// Denetim kayıt dosyalarının yerleri ve adlandırma düzeni.
/// </summary>
internal static class AuditPaths
{
    public const string Extension = ".ibd";

    /// <summary>Dosya adı öneki — <c>denetim-yyyyMMdd.ibd</c>.</summary>
    private const string FilePrefix = "denetim-";

    /// <summary>
    /// Fixed once per process, because the getter returns the stored value.
    /// </summary>
    public static string Dir { get; } = Path.Combine(AppPaths.LogsDir, "denetim");

    public static string StateFile => Path.Combine(Dir, "denetim.durum");

    /// <summary>Günün dosyası.</summary>
    public static string FileFor(DateOnly day) => Path.Combine(Dir, $"{FilePrefix}{day:yyyyMMdd}{Extension}");

    /// <summary>Aynı günün ek dosyası (<c>denetim-yyyyMMdd-n.ibd</c>).</summary>
    public static string AlternateFileFor(DateOnly day, int index) =>
        Path.Combine(Dir, $"{FilePrefix}{day:yyyyMMdd}-{index}{Extension}");

    /// <summary>Dosya adından günü çıkarır; tanınmayan adlar için <c>null</c>.</summary>
    public static DateOnly? DayOf(string path)
    {
        string stem = Path.GetFileNameWithoutExtension(path);
        // Names without the prefix are ignored, so other files in the folder, such as the salt or
        // state file, never count as days.
        if (!stem.StartsWith(FilePrefix, StringComparison.OrdinalIgnoreCase)) return null;
        string id = stem[FilePrefix.Length..];
        // A dot left in the name stem means an unexpected name, so it is rejected.
        if (id.Contains('.')) return null;
        // Keeps only the 8 date digits. Example: "20240305-2" becomes 2024-03-05.
        if (id.Length > 8) id = id[..8];              // ek dosyalar ("-2") aynı güne düşer
        if (!DateOnly.TryParseExact(id, "yyyyMMdd", out var day)) return null;
        return day;
    }

    /// <summary>Tüm dosyalar, <b>eski günden yeniye</b>.</summary>
    public static IEnumerable<(DateOnly Day, string Path)> AllFiles()
    {
        // A missing folder yields an empty list instead of throwing.
        if (!Directory.Exists(Dir)) yield break;
        var list = new List<(DateOnly Day, string Path)>();
        foreach (var f in Directory.EnumerateFiles(Dir, FilePrefix + "*" + Extension))
        {
            var gun = DayOf(f);
            if (gun.HasValue) list.Add((gun.Value, f));
        }
        list.Sort((a, b) =>
        {
            int c = a.Day.CompareTo(b.Day);
            // Same day: the main file comes first, then extra files by their numeric index.
            if (c != 0) return c;
            c = ExtraIndexOf(a.Path).CompareTo(ExtraIndexOf(b.Path));
            return c != 0 ? c : string.CompareOrdinal(a.Path, b.Path);   // aynı gün: ad sırası
        });
        foreach (var f in list) yield return f;
    }

    /// <summary>Main file is 0, "-n" extra file is n, any other suffix sorts last.</summary>
    private static int ExtraIndexOf(string path)
    {
        string id = Path.GetFileNameWithoutExtension(path)[FilePrefix.Length..];
        if (id.Length == 8) return 0;
        if (id.Length > 9 && id[8] == '-' && int.TryParse(id[9..], out int n)) return n;
        return int.MaxValue;
    }
}
