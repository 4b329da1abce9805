/*
 * Outcome of checking one audit file; ToString shows the record count when Ok and the problem text
 * otherwise.
 */
namespace alvatix.Audit;

/// <summary>Bir denetim dosyasının doğrulama sonucu.</summary>
public sealed class AuditVerifyResult
{
    public string File { get; set; } = "";
    public bool Ok { get; set; }
    public long RecordCount { get; set; }
    public string? Problem { get; set; }
    public override string ToString() => Ok ? $"{File}: {RecordCount} kayıt, zincir bütün" : $"{File}: KURCALANMIŞ — {Problem}";
}
