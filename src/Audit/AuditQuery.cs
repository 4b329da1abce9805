/*
 * Filters for AuditLog.Query: null or blank fields and an empty Kinds list impose no restriction,
 * and a Max of zero or less uses the default limit.
 */
namespace alvatix.Audit;

/// <summary>Denetim kaydı sorgusunun süzgeçleri.</summary>
public sealed class AuditQuery
{
    public DateTime? FromLocal { get; set; }
    public DateTime? ToLocal { get; set; }
    public string? Actor { get; set; }
    public List<AuditKind>? Kinds { get; set; }
    public string? Contains { get; set; }
    public int Max { get; set; }   // 0 = varsayılan

    public bool VerifyIntegrity { get; set; }
}
