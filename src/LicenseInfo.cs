/*
 * Reads the "lisans" object of an auth status JSON root into a LicenseInfo, and returns null when
 * that object is absent. Numeric fields accept JSON numbers or numeric strings and fall back to
 * -1. String arrays keep only their non-empty strings. The end date is read as UTC and stored in
 * local time.
 */
using System.Globalization;
using System.Text.Json;

namespace alvatix;

/// <summary>
/// api/auth/status (JWT doğrulama) "lisans" bölümünden okunan bilgiler.
/// </summary>
public sealed class LicenseInfo
{
    public string? PackageName { get; set; }   // paket_adi
    public int RemainingDays { get; set; } = -1; // kalan_gun (-1 = bilinmiyor)
    public DateTime? EndDate { get; set; }       // bitis_tarihi (UTC -> yerel)

    public int DefaultUsers { get; set; } = -1;    // varsayilan_kullanici
    public int ExtraUsers { get; set; } = -1;      // ek_kullanici
    public int TotalUsers { get; set; } = -1;      // toplam_kullanici
    public int CurrentUsers { get; set; } = -1;    // mevcut_kullanici
    public int RestrictedUsers { get; set; } = -1; // kisitli_kullanici
    public List<string> Modules { get; set; } = new();  // moduller
    public List<string> Products { get; set; } = new(); // paket_urunleri

    /// <summary>auth/status cevabının kök elemanından lisans alanlarını okur.</summary>
    public static LicenseInfo? FromAuthRoot(JsonElement root)
    {
        // Returns -1 for a missing property, a number that is not an Int32, an unparsable string
        // or any other kind. For example, 3 and "30" give 3 and 30, while 3.5, "3.5" and true give
        // -1, so -1 cannot tell an absent field from a malformed one.
        int Int(JsonElement o, string n)
        {
            if (!o.TryGetProperty(n, out var v)) return -1;
            // API alanları string veya sayı dönebiliyor (ör. "30" / "3").
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i)) return i;
            if (v.ValueKind == JsonValueKind.String
                && int.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var j))
                return j;
            return -1;
        }
        // Never returns null: a missing or non-array property gives an empty list, and from ["a",
        // "", 5] only "a" is kept.
        List<string> StrList(JsonElement o, string n)
        {
            var list = new List<string>();
            if (o.TryGetProperty(n, out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var e in arr.EnumerateArray())
                    if (e.ValueKind == JsonValueKind.String)
                        if (e.GetString() is { Length: > 0 } s) list.Add(s);
            return list;
        }

        if (!root.TryGetProperty("lisans", out var lis) || lis.ValueKind != JsonValueKind.Object)
            return null;

        var info = new LicenseInfo
        {
            PackageName = Str(lis, "paket_adi"),
            RemainingDays = Int(lis, "kalan_gun"),

            DefaultUsers = Int(lis, "varsayilan_kullanici"),
            ExtraUsers = Int(lis, "ek_kullanici"),
            TotalUsers = Int(lis, "toplam_kullanici"),
            CurrentUsers = Int(lis, "mevcut_kullanici"),
            RestrictedUsers = Int(lis, "kisitli_kullanici"),
            Modules = StrList(lis, "moduller"),
            Products = StrList(lis, "paket_urunleri"),
        };
        // EndDate stays null when the text is missing, blank or unparsable. AssumeUniversal reads
        // a value without an offset as UTC, so a midnight value becomes 03:00 on a machine at
        // UTC+3.
        var bitis = Str(lis, "bitis_tarihi");
        if (!string.IsNullOrWhiteSpace(bitis)
            && DateTime.TryParse(bitis, CultureInfo.InvariantCulture,
                                 DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt))
            info.EndDate = dt.ToLocalTime();
        return info;
    }

    /// <summary>
    /// Yields null for a missing property and for non-string kinds, so a numeric value is dropped
    /// rather than converted.
    /// </summary>
    internal static string? Str(JsonElement o, string n)
        => o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
