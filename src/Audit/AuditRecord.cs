/*
 * One audit event as stored in the files and serialized with System.Text.Json; only the UTC time
 * is persisted, and the local-time views are computed on demand.
 */
namespace alvatix.Audit;

using System.Text.Json.Serialization;

/// <summary>
/// Denetim kaydındaki tek bir olay. Alanlar JSON'da tek harfli adlarla yazılır.
/// </summary>
public sealed class AuditRecord
{
    [JsonPropertyName("n")] public long Seq { get; set; }

    [JsonPropertyName("t")] public DateTime TimeUtc { get; set; }

    [JsonPropertyName("k")] public AuditKind Kind { get; set; }

    [JsonPropertyName("u")] public string Actor { get; set; } = "";

    [JsonPropertyName("a")] public string Action { get; set; } = "";

    [JsonPropertyName("d")] public string? Detail { get; set; }

    [JsonPropertyName("s")] public string? Source { get; set; }

    [JsonPropertyName("m")] public string? Machine { get; set; }

    [JsonPropertyName("i")] public string? Ip { get; set; }

    /// <summary>
    /// Used by AuditLog.Matches for the query time bounds.
    /// </summary>
    [JsonIgnore] public DateTime TimeLocal => TimeUtc.ToLocalTime();
    [JsonIgnore] public string TimeText => TimeLocal.ToString("HH:mm:ss");

    /// <summary>
    /// The Detail part is appended after a dash only when it is not empty.
    /// </summary>
    public override string ToString() => $"[{TimeLocal:yyyy-MM-dd HH:mm:ss}] {Actor} · {Action}" +
        (string.IsNullOrEmpty(Detail) ? "" : " — " + Detail);
}
