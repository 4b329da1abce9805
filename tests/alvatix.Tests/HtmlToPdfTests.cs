using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using alvatix;
using Xunit;

public class HtmlToPdfTests
{
    // Debian's chromium (.ci/run installs it). MediaBox is in points: A4 595x842, A5 420x595 (landscape swaps them).
    const string Chromium = "/usr/bin/chromium";

    [Theory]
    [InlineData("A4", false, 595, 842)]
    [InlineData("A5", true, 595, 420)]
    public async Task RenderWithExe_ReturnsPdfOfRequestedPaper(string format, bool landscape, int w, int h)
    {
        var pdf = await HtmlToPdfRenderer.RenderWithExeAsync("<html><body><h1>Fatura</h1><p>Ürün &amp; hizmet</p></body></html>",
            Chromium, new PdfRenderOptions { Format = format, Landscape = landscape });

        var text = Encoding.Latin1.GetString(pdf);
        Assert.StartsWith("%PDF-", text);
        var m = Regex.Match(text, @"/MediaBox\s*\[\s*0\s+0\s+([\d.]+)\s+([\d.]+)\s*\]");
        Assert.True(m.Success, "no MediaBox");
        // Chromium rounds the page to whole CSS pixels, so allow 2 pt.
        Assert.InRange(double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), w - 2, w + 2);
        Assert.InRange(double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), h - 2, h + 2);
    }
}
