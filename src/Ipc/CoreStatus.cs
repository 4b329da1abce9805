namespace alvatix.Ipc;

/// <summary>
/// Sent on connect and then every second while any client is attached. Serialization uses
/// WhenWritingNull, so null properties are left out, while -1 sentinels and false flags are always
/// written.
/// </summary>
public sealed class CoreStatus
{
    public bool Connected { get; set; }
    public bool Authenticated { get; set; }
    public bool NetworkUnstable { get; set; }
    public long PacketsSent { get; set; }
    public long PacketsReceived { get; set; }
    public int Pending { get; set; }

    /// <summary>Son başarılı senkronizasyon. null ise JSON'a yazılmaz.</summary>
    public DateTime? LastSyncAt { get; set; }

    /// <summary>null = henüz denenmedi.</summary>
    public bool? DbReachable { get; set; }

    // --- Ekran tablosu (AlvaTix Genel Durum Paneli) ---
    /// <summary>Veritabanı gecikmesi ms. -1 henüz ölçülmedi.</summary>
    public int LatencyMs { get; set; } = -1;
    /// <summary>Yönlendirilen kullanıcı sayısı. -1 bilinmiyor.</summary>
    public int RoutedUsers { get; set; } = -1;

    // --- Veritabanı kullanıcı sayıları ---
    /// <summary>Kullanıcı sınırı. -1 bilinmiyor.</summary>
    public int MaxActiveUsers { get; set; } = -1;
    /// <summary>Etkin kullanıcı sayısı. -1 bilinmiyor.</summary>
    public int DbActiveUsers { get; set; } = -1;
    /// <summary>Pasif kullanıcı sayısı. -1 bilinmiyor.</summary>
    public int DbPassiveUsers { get; set; } = -1;
    /// <summary>Kısıtlaması olan etkin kullanıcı sayısı. -1 bilinmiyor.</summary>
    public int DbRestrictedActive { get; set; } = -1;
    /// <summary>
    /// Null message strings are left out of the JSON. The bool flags next to them are always sent,
    /// false by default.
    /// </summary>
    public string? LicenseMessage { get; set; }
    public bool LicenseOk { get; set; }
    public string? SocketMessage { get; set; }
    public bool SocketOk { get; set; }
    public string? UpdateMessage { get; set; }

    /// <summary>Bekleyen güncellemenin sürümü. null ise JSON'a yazılmaz.</summary>
    public string? PendingUpdateVersion { get; set; }
    public string? PendingUpdateNotes { get; set; }
    public string? PendingUpdateUrl { get; set; }

    public string? WelcomeUser { get; set; }
    public DateTime? LicenseStart { get; set; }
    public DateTime? LicenseEnd { get; set; }
    public LicenseInfo? License { get; set; }
}
