/*
 * Pins down FormExpr's evaluation rules against one shared variable set. The rules cover
 * arithmetic, functions, string joining, comparisons and how values read from SQL or text are
 * treated. They also pin the results for errors and for show-when conditions.
 */
using alvatix;
using Xunit;

public class FormExprTests
{
    /// <summary>
    /// The keys differ in case and one contains a space, which only the {…} form can reach. The
    /// decimal, int and comma-decimal string values stand in for SQL column values.
    /// </summary>
    static readonly Dictionary<string, object?> Vars = new()
    {
        ["tutar"] = 1234.56, ["oran"] = 0.2, ["Ad"] = "Ali", ["Field Name"] = 7.0,
        // SQL columns arrive as decimal / int
        ["dec"] = 10.50m, ["adet"] = 3, ["sifir"] = 0, ["fiyat"] = "12,50"
    };

    /// <summary>
    /// From these rows: name lookup ignores case (TUTAR), division or modulo by zero gives 0, and
    /// an unknown name counts as 0. ROUND defaults to two decimals, and "12,50" reads as 12.5, so
    /// fiyat*2 gives 25.
    /// </summary>
    [Theory]
    [InlineData("1+2*3", 7.0)]
    [InlineData("(1+2)*3", 9.0)]
    [InlineData("10-4-3", 3.0)]
    [InlineData("-2*3+10%4", -4.0)]
    [InlineData("TUTAR*oran", 246.912)]
    [InlineData("{Field Name}+1", 8.0)]
    [InlineData("10/0", 0.0)]
    [InlineData("7%0", 0.0)]
    [InlineData("unknown+1", 1.0)]
    [InlineData("ROUND(2.345)", 2.35)]
    [InlineData("ROUND(2.5,0)", 3.0)]
    [InlineData("LEN('hello')+ABS(-1)", 6.0)]
    [InlineData("MAX(2,MIN(9,5))", 5.0)]
    [InlineData("dec*2", 21.0)]
    [InlineData("{dec}", 10.5)]
    [InlineData("adet+1", 4.0)]
    [InlineData("fiyat*2", 25.0)]
    public void Evaluate_Number(string expr, double expected)
        => Assert.Equal(expected, Assert.IsType<double>(FormExpr.Evaluate(expr, Vars)), 9);

    /// <summary>
    /// An unknown function, a chained comparison, a dangling operator or empty text all give null.
    /// A string never equals a number ('5.0'==5 is false), and adding a number to a string
    /// concatenates.
    /// </summary>
    [Theory]
    [InlineData("IF(1>2,'a','b')", "b")]
    [InlineData("'a'+1", "a1")]
    [InlineData("UPPER(Ad)", "ALI")]
    [InlineData("1<2 && Ad=='Ali'", true)]
    [InlineData("dec==10.5", true)]
    [InlineData("'5.0'==5", false)]
    [InlineData("FOO(1)", null)]
    [InlineData("1<2<3", null)]
    [InlineData("1 +", null)]
    [InlineData("", null)]
    public void Evaluate_Other(string expr, object? expected) => Assert.Equal(expected, FormExpr.Evaluate(expr, Vars));

    /// <summary>
    /// Non-zero is true, zero or an unknown variable compared with 0 is false, and the unparsable
    /// "1 +" counts as true.
    /// </summary>
    [Theory]
    [InlineData("adet", true)]
    [InlineData("sifir", false)]
    [InlineData("bilinmeyen > 0", false)]
    [InlineData("1 +", true)]
    public void EvaluateBool_VisibleWhen(string expr, bool expected) => Assert.Equal(expected, FormExpr.EvaluateBool(expr, Vars));
}
