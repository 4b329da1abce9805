/*
 * Checks that MikroJson.Deserialize accepts the loose values Mikro sends. These include numbers as
 * strings, strings as numbers, 0 or 1 as booleans, and empty or null values as defaults. It also
 * covers more than one date format and an empty array standing in for an object, and shows which
 * input still throws.
 */
using System.Text.Json;
using Xunit;

namespace alvatix.Tests;

public class JsonConverterTests
{
    /// <summary>
    /// Has one property per target type that the converters must coerce: string, double, int, bool,
    /// DateTime and nullable DateTime.
    /// </summary>
    private sealed class Satir
    {
        public string? Kod { get; set; }
        public double Miktar { get; set; }
        public int Adet { get; set; }
        public bool Aktif { get; set; }
        public DateTime Tarih { get; set; }
        public DateTime? Vade { get; set; }
    }

    /// <summary>
    /// The first row sends a number into a string and digit strings into double, int and bool. The
    /// second row turns an empty string and null into 0, 0 into false, and reads a dd.MM.yyyy date.
    /// </summary>
    [Theory]
    [InlineData("""{"Kod":123,"Miktar":"2.5","Adet":"3","Aktif":"1","Tarih":"2024-03-05T10:00:00","Vade":null}""", "123", 2.5, 3, true)]
    [InlineData("""{"Kod":"A1","Miktar":"","Adet":null,"Aktif":0,"Tarih":"05.03.2024","Vade":"2024-04-01"}""", "A1", 0, 0, false)]
    public void FlexibleConverters_ReadLooseValues(string json, string kod, double miktar, int adet, bool aktif)
    {
        var s = JsonSerializer.Deserialize<Satir>(json, MikroJson.Deserialize)!;
        Assert.Equal(kod, s.Kod);
        Assert.Equal(miktar, s.Miktar);
        Assert.Equal(adet, s.Adet);
        Assert.Equal(aktif, s.Aktif);
        Assert.Equal(new DateTime(2024, 3, 5), s.Tarih.Date);
    }

    [Fact]
    public void EmptyArrayWhereAnObjectIsExpected_ReadsAsNull()
    {
        // An empty array where an object is expected reads as null rather than failing.
        var req = JsonSerializer.Deserialize<SalesInvoiceRequest>("""{"tevkifatData":[],"gridData":[]}""", MikroJson.Deserialize)!;
        Assert.Null(req.TevkifatData);
    }

    [Fact]
    public void UnreadableDate_Throws()
        => Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<Satir>("""{"Tarih":"yarın"}""", MikroJson.Deserialize));
}
