/*
 * Checks that SqlLiteral.Goml replaces parameters only in code context, and that Goml and Kodla
 * throw MikroApiException for anything they cannot write as a literal.
 */
using alvatix.Mikro;
using Xunit;

namespace alvatix.Tests;

public class SqlLiteralTests
{
    [Fact]
    public void Goml_InlinesParametersOnlyInCodeContext()
    {
        // Every '@a' inside a string, a bracketed name, @@ROWCOUNT, a line comment or a block
        // comment must stay as written.
        var sql = "SELECT '@a', [@a], @@ROWCOUNT -- @a\nFROM T /* @a */ WHERE x = @a AND y = @B AND z = @c AND d = @d";
        // Keys match regardless of case and of a leading '@', so "@A" fills @a and "b" fills @B.
        var p = new Dictionary<string, object?>
        {
            ["@A"] = "O'Neil", ["b"] = 2.5, ["c"] = null, ["d"] = new DateTime(2024, 3, 5, 10, 0, 0),
        };
        Assert.Equal(
            "SELECT '@a', [@a], @@ROWCOUNT -- @a\nFROM T /* @a */ WHERE x = N'O''Neil' AND y = 2.5 AND z = NULL AND d = '2024-03-05T10:00:00.000'",
            SqlLiteral.Goml(sql, p));
    }

    [Fact]
    public void Goml_RefusesAMissingParameterAndValuesItCannotEmbed()
    {
        Assert.Throws<MikroApiException>(() => SqlLiteral.Goml("SELECT @yok", new Dictionary<string, object?>()));
        Assert.Throws<MikroApiException>(() => SqlLiteral.Kodla(double.NaN));
        Assert.Throws<MikroApiException>(() => SqlLiteral.Kodla("a\0b"));
        Assert.Throws<MikroApiException>(() => SqlLiteral.Kodla(new object()));
    }
}
