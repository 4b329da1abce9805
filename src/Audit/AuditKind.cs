namespace alvatix.Audit;

/// <summary>Denetim kaydının türü. Sayı olarak saklanır ("k"); sıra değişmemeli.</summary>
public enum AuditKind
{
    User,
    System,
    Security
}
