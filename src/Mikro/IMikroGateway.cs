using System.Data;

namespace alvatix.Mikro;

/// <summary>
/// Mikro veritabanına erişim yolu: doğrudan SQL (SqlGateway).
/// Okumalar SQL ile, yazmalar tablo adı ve satırlarla yapılır.
/// </summary>
public interface IMikroGateway
{
    MikroErisimModu Mod { get; }

    /// <summary>Gösterim için hedef etiketi; parola içermez.</summary>
    string Hedef { get; }

    Task<DataTable> SorgulaAsync(string sql, IReadOnlyDictionary<string, object?>? parametreler = null, CancellationToken ct = default);

    Task<object?> TekDegerAsync(string sql, IReadOnlyDictionary<string, object?>? parametreler = null, CancellationToken ct = default);

    Task<int> CalistirAsync(string sql, IReadOnlyDictionary<string, object?>? parametreler = null, CancellationToken ct = default);

    Task<MikroYazmaSonucu> YazAsync(MikroYazmaIstegi istek, CancellationToken ct = default);

    Task<bool> ErisilebilirMiAsync(CancellationToken ct = default);
}
