/*
 * Each case feeds one JSON value or row into a static helper and compares the result exactly. Alan
 * wraps the value as property "a", and the helper is asked for it with a default such as -1, so a
 * default in the expected column means the value was refused. The truthiness table shows where the
 * three transfer rules disagree.
 */
using System.Text.Json;
using Xunit;

namespace alvatix.Tests;

// The pure rules TechnicalService and TransferModuluService rest on: reading numbers, dates and
// flags out of request JSON and table rows, the duration texts, and the billing decision.
public class TechnicalTransferRulesTests
{
    static JsonElement J(string json) => JsonDocument.Parse(json).RootElement.Clone();
    /// <summary>
    /// For example, Alan("7.25") gives {"a":7.25}.
    /// </summary>
    static JsonElement Alan(string value) => J("{\"a\":" + value + "}");

    /// <summary>
    /// Commas are dropped as thousands separators, so "1,234.5" reads as 1234.5. Parentheses mean
    /// negative, so "(4)" is -4. Empty text, non-numeric text and null fall back to the default.
    /// </summary>
    [Theory]
    [InlineData("\"1,234.5\"", 1234.5)]
    [InlineData("\"(4)\"", -4.0)]
    [InlineData("7.25", 7.25)]
    [InlineData("\"abc\"", -1.0)]
    [InlineData("\"\"", -1.0)]
    [InlineData("null", -1.0)]
    public void ServisSayisi_InvariantWithThousandsAndParentheses_ElseDefault(string value, double expected)
        => Assert.Equal(expected, TechnicalService.GetDbl(Alan(value), "a", -1));

    /// <summary>
    /// Decimal text is truncated, so "3.7" gives 3, and "1e3" gives 1000. A JSON true is not a
    /// number and yields the default.
    /// </summary>
    [Theory]
    [InlineData("\"3.7\"", 3)]
    [InlineData("\"1e3\"", 1000)]
    [InlineData("12", 12)]
    [InlineData("\"abc\"", -1)]
    [InlineData("true", -1)]
    public void ServisTamsayisi_TruncatesDecimalText_ElseDefault(string value, int expected)
        => Assert.Equal(expected, TechnicalService.GetInt(Alan(value), "a", -1));

    /// <summary>
    /// An object value is opened one level: its "a" property is used if present, otherwise its
    /// first property. An empty string or empty object gives the default.
    /// </summary>
    [Theory]
    [InlineData("\"x\"", "x")]
    [InlineData("5", "5")]
    [InlineData("\"\"", "DEF")]
    [InlineData("{\"a\":\"in\"}", "in")]
    [InlineData("{\"b\":\"first\"}", "first")]
    [InlineData("{}", "DEF")]
    public void ServisMetni_UnwrapsOneObjectLevel_EmptyIsDefault(string value, string expected)
        => Assert.Equal(expected, TechnicalService.GetStr(Alan(value), "a", "DEF"));

    [Fact]
    public void ServisTarihi_InvariantMonthFirst_UnparsedGivesDefault()
    {
        var def = new DateTime(2000, 1, 1);
        // The date is read month first, so "10.05.2024" is 5 October.
        Assert.Equal(new DateTime(2024, 10, 5), TechnicalService.GetDate(J("{\"tarih\":\"10.05.2024\"}"), "tarih", def));
        Assert.Equal(def, TechnicalService.GetDate(J("{\"tarih\":\"yarın\"}"), "tarih", def));
    }

    [Fact]
    public void Atananlar_IdsOrIdObjects_SkipsTheRest()
    {
        // Ids come from numbers, numeric strings and objects with "id". The values 5.0, "x" and an
        // object without "id" are skipped.
        var servis = J("{\"assigneeIds\":[5,\"6\",{\"id\":7},{\"id\":\"8\"},5.0,\"x\",{\"name\":1}]}");
        Assert.Equal(new[] { 5, 6, 7, 8 }, TechnicalService.GetAssigneeIds(servis));

        var transfer = J("{\"assigneeIds\":[\"P01\",5,{\"id\":\"P02\"},\"\",null]}");
        // Transfer ids stay text: numbers are turned into strings, and empty strings and nulls are
        // dropped.
        Assert.Equal(new[] { "P01", "5", "P02" }, TransferModuluService.NormalizeAssigneesTs(transfer));
    }

    /// <summary>
    /// Only true, "1" and the number 1 count as true; case and outer spaces are ignored, so " TRUE
    /// " counts. The number 1.0 does not.
    /// </summary>
    [Theory]
    [InlineData("true", true)]
    [InlineData("\" TRUE \"", true)]
    [InlineData("\"1\"", true)]
    [InlineData("1", true)]
    [InlineData("2", false)]
    [InlineData("1.0", false)]
    [InlineData("\"yes\"", false)]
    [InlineData("null", false)]
    public void GelismisFormBayragi_OnlyTrueOrOne(string value, bool expected)
        => Assert.Equal(expected, TechnicalService.JsonBoolFlexible(J(value)));

    // The three truthiness rules of the transfer code differ on "false" and 0.0; each caller
    // depends on its own.
    [Theory]
    [InlineData("\"0\"", false, false, false)]
    [InlineData("\"false\"", true, false, false)]
    [InlineData("0.0", true, false, false)]
    [InlineData("-0", true, true, false)]
    [InlineData("0", false, false, false)]
    [InlineData("\"\"", false, false, false)]
    [InlineData("[]", true, true, true)]
    public void TransferDogruluk_JsonStrAndDictRules(string value, bool ts, bool str, bool dict)
    {
        var el = J(value);
        // The same JSON value goes to the object-based rules as a C# value: a string stays a
        // string, a number becomes a double, and the array becomes an empty List.
        object? obj = el.ValueKind switch
        {
            JsonValueKind.String => el.GetString(),
            JsonValueKind.Number => el.GetDouble(),
            _ => new List<object>()
        };
        Assert.Equal(ts, TransferModuluService.IsJsTruthyTs(el));
        Assert.Equal(str, TransferModuluService.IsJsTruthyStr(obj));
        Assert.Equal(dict, TransferModuluService.IsJsTruthyDict(new Dictionary<string, object> { ["k"] = obj! }, "k"));
    }

    /// <summary>
    /// Zero is treated like a missing value, so 0 and "0" both give the default 1.
    /// </summary>
    [Theory]
    [InlineData("\"2.5\"", 2.5)]
    [InlineData("0", 1.0)]
    [InlineData("\"0\"", 1.0)]
    [InlineData("\"x\"", 1.0)]
    public void TransferSayiVarsayilan_ZeroCountsAsMissing(string value, double expected)
        => Assert.Equal(expected, TransferModuluService.NumOrDefaultTs(Alan(value), "a", 1));

    [Fact]
    public void ServisSuresi_CalendarFieldsWithBorrows()
    {
        // From 31 January 10:00 to 1 March 09:00 in 2024 is 30 days less one hour, which is 29
        // days and 23 hours.
        Assert.Equal("29 gün, 23 saat", TechnicalService.FormatDateDiffTs(new DateTime(2024, 1, 31, 10, 0, 0), new DateTime(2024, 3, 1, 9, 0, 0)));
        // The later date is passed first here, and the text is still positive.
        Assert.Equal("1 yıl, 2 ay, 3 gün", TechnicalService.FormatDateDiffTs(new DateTime(2025, 4, 4), new DateTime(2024, 2, 1)));
        Assert.Equal("45 dakika", TechnicalService.FormatDateDiffTs(new DateTime(2024, 5, 1, 23, 30, 0), new DateTime(2024, 5, 2, 0, 15, 0)));
        // A gap of under a minute gives empty text.
        Assert.Equal("", TechnicalService.FormatDateDiffTs(new DateTime(2024, 5, 1, 8, 0, 0), new DateTime(2024, 5, 1, 8, 0, 59)));
    }

    [Fact]
    public void TransferSuresi_DaysHoursMinutes_EmptyWhenMissing()
    {
        var bas = new DateTime(2024, 5, 1, 8, 0, 0);
        // The 40 seconds are dropped from the text.
        Assert.Equal("1 gün, 2 saat, 5 dakika", TransferModuluService.TarihFarkiTs(bas.AddDays(1).AddHours(2).AddMinutes(5).AddSeconds(40), bas));
        Assert.Equal("", TransferModuluService.TarihFarkiTs(bas, null!));
        Assert.Equal("", TransferModuluService.TarihFarkiTs(bas, "tarih değil"));
    }

    [Theory]
    [InlineData(1, "", true)]
    [InlineData(0, "Faturasız", false)]
    [InlineData(0, "xFaturali", true)]
    [InlineData(0, "FATURALI", true)]
    [InlineData(null, "", false)]
    public void TransferFaturali_ParameterValueThenName(int? deger, string adi, bool expected)
    {
        // A value of 1 makes the transfer billed whatever the name. With 0, billing depends on the
        // name containing "faturali", case ignored. A null value with an empty name is not billed.
        var r = new Dictionary<string, object?> { ["fatura_durumu_deger"] = deger, ["fatura_durumu_adi"] = adi };
        Assert.Equal(expected, TransferModuluService.TransferFaturaliTs(r));
    }

    [Fact]
    public void Tevkifat_TypeGivesRateAndCode_UnknownIsZero()
    {
        // The code is boxed, because it can be a number such as 31 or text such as "TAM".
        Assert.Equal((0.3, (object)31), TechnicalService.MapTevkifatTuru(1));
        Assert.Equal((1.0, (object)"TAM"), TechnicalService.MapTevkifatTuru(7));
        Assert.Equal((0.0, (object)0), TechnicalService.MapTevkifatTuru(11));
    }

    /// <summary>
    /// The expected 1.0 for 1.005 follows from the double closest to 1.005 lying slightly below it.
    /// </summary>
    [Theory]
    [InlineData(2.345, 2.35)]
    [InlineData(-2.345, -2.35)]
    [InlineData(1.005, 1.0)]
    public void MikroYuvarlama_HalvesAwayFromZero(double n, double expected)
        => Assert.Equal(expected, TransferModuluService.R2(n));
}
