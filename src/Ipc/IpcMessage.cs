using alvatix.Audit;

namespace alvatix.Ipc;

/// <summary>JSON satırı olarak pipe üzerinden gönderilen mesaj.</summary>
public sealed class IpcMessage
{
    /// <summary>"log" | "status" | "getlog" | "getstatus" | "cmd" | "audit"/"auditres" | "auditadd" | "cfgwrite"/"cfgdel"/"adminpass"/"cfgres"</summary>
    public string Type { get; set; } = "";

    /// <summary>Log satırı (Type == "log").</summary>
    public string? Text { get; set; }

    /// <summary>Durum (Type == "status").</summary>
    public CoreStatus? Status { get; set; }

    /// <summary>Arayüzden gelen komut.</summary>
    public string? Command { get; set; }

    /// <summary>İstek ile yanıtı eşleştirmek için taşınır.</summary>
    public string? RequestId { get; set; }

    // ---- Denetim sorgusu (Type == "audit" / "auditres") ----
    public AuditQuery? AuditQuery { get; set; }
    /// <summary>
    /// Set to an empty list, never null, when auditing is off or the query fails.
    /// </summary>
    public List<AuditRecord>? AuditRecords { get; set; }
    public string? AuditStatus { get; set; }
    /// <summary>Arayüzün kendi raporlu olaylarını denetim kaydına yazdırmak için.</summary>
    public AuditRecord? AuditEvent { get; set; }

    // ---- Ayar işlemleri (Type == cfgwrite/cfgdel/adminpass, yanıt cfgres) ----
    /// <summary>Yazılacak/silinecek ayar adı.</summary>
    public string? ConfigName { get; set; }
    /// <summary>cfgwrite içeriği (düz JSON metni).</summary>
    public string? ConfigContent { get; set; }
    /// <summary>
    /// Being a non-nullable bool, this is written as false on every message, including log and
    /// status lines.
    /// </summary>
    public bool ConfigOk { get; set; }
    public string? ConfigError { get; set; }
    /// <summary>
    /// Only read for "adminpass". A missing value is treated as an empty string.
    /// </summary>
    public string? AdminCurrentPassword { get; set; }
    public string? AdminNewPassword { get; set; }
}
