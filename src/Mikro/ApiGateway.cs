using System.Data;
using System.Text.Json;

namespace alvatix.Mikro;

/// <summary>
/// Mikro'ya Mikro Desktop API üzerinden yalnız okuma (şirket ayarlarının API testi). Okumalar
/// SqlVeriOkuV2 metoduyla yapılır; parametreler SqlLiteral.Goml ile sorgu metnine gömülür, böylece
/// iki modda da aynı SQL çalışır.
/// </summary>
public sealed class ApiGateway
{
    private readonly MikroApiClient _istemci;

    public ApiGateway(MikroApiClient istemci)
    {
        _istemci = istemci;
    }

    public async Task<DataTable> SorgulaAsync(string sql, IReadOnlyDictionary<string, object?>? parametreler = null, CancellationToken ct = default)
    {
        var metin = SqlLiteral.Goml(sql, parametreler);
        var yanit = await _istemci.CagirAsync("SqlVeriOkuV2",
            new Dictionary<string, object?> { ["SQLSorgu"] = metin }, ct).ConfigureAwait(false);
        return Tablo(yanit);
    }

    /// <summary>
    /// Yanıttaki ilk satır dizisini (nesnelerden oluşan dizi) DataTable'a çevirir. Kolonlar satırlarda
    /// görülen sırayla eklenir; JSON null → DBNull, tamsayı → long, ondalık → decimal.
    /// </summary>
    public static DataTable Tablo(JsonElement yanit)
    {
        var tablo = new DataTable();
        if (SatirDizisi(yanit) is not { } satirlar) return tablo;

        foreach (var satir in satirlar.EnumerateArray())
            foreach (var p in satir.EnumerateObject())
                if (!tablo.Columns.Contains(p.Name))
                    tablo.Columns.Add(p.Name, typeof(object));

        foreach (var satir in satirlar.EnumerateArray())
        {
            var r = tablo.NewRow();
            foreach (var p in satir.EnumerateObject())
                r[p.Name] = Deger(p.Value);
            tablo.Rows.Add(r);
        }
        return tablo;
    }

    private static object Deger(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.Null or JsonValueKind.Undefined => DBNull.Value,
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.String => v.GetString()!,
        JsonValueKind.Number => v.TryGetInt64(out var l) ? l : v.TryGetDecimal(out var m) ? m : v.GetDouble(),
        _ => v.GetRawText(),
    };

    /// <summary>
    /// Satır dizisi: öğeleri nesne olan ve öğelerinde iç içe nesne dizisi bulunmayan ilk dizi
    /// (ör. {"result":[{"Data":[{"SQLResult1":[{...}]}]}]} içindeki en içteki dizi).
    /// </summary>
    private static JsonElement? SatirDizisi(JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Array:
                if (e.GetArrayLength() == 0) return null;
                if (e.EnumerateArray().All(x => x.ValueKind == JsonValueKind.Object && !x.EnumerateObject().Any(p => NesneDizisi(p.Value))))
                    return e;
                foreach (var x in e.EnumerateArray())
                    if (SatirDizisi(x) is { } bulunan) return bulunan;
                return null;
            case JsonValueKind.Object:
                foreach (var p in e.EnumerateObject())
                    if (SatirDizisi(p.Value) is { } bulunan) return bulunan;
                return null;
            default:
                return null;
        }
    }

    private static bool NesneDizisi(JsonElement v) =>
        v.ValueKind == JsonValueKind.Array && v.EnumerateArray().Any(x => x.ValueKind == JsonValueKind.Object);
}
