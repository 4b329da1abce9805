/*
 * Checks that RakamToYazi.SayiyiYaziyaCevir spells an amount in Turkish words with its currency
 * units.
 */
using alvatix;
using Xunit;

public class RakamToYaziTests
{
    /// <summary>
    /// A thousand is "Bin" with no "Bir", and zero gives an empty string. An unknown currency such
    /// as GBP falls back to Lira, negative amounts start with "Eksi", and the fraction is read as
    /// kuruş or cent.
    /// </summary>
    [Theory]
    [InlineData(5, "TL", "Beş Lira")]
    [InlineData(100, "TL", "Yüz Lira")]
    [InlineData(1234.56, "TL", "Bin İki Yüz Otuz Dört Lira, Elli Altı Kuruş")]
    [InlineData(21000, "TL", "Yirmi Bir Bin Lira")]
    [InlineData(1001000, "TL", "Bir Milyon Bin Lira")]
    [InlineData(2500000.05, "TL", "İki Milyon Beş Yüz Bin Lira, Beş Kuruş")]
    [InlineData(0.5, "TL", "Elli Kuruş")]
    [InlineData(-1.25, "TL", "Eksi Bir Lira, Yirmi Beş Kuruş")]
    [InlineData(12.34, "USD", "On İki Dolar, Otuz Dört Cent")]
    [InlineData(3, "GBP", "Üç Lira")]
    [InlineData(0, "TL", "")]
    public void SayiyiYaziyaCevir(double amount, string currency, string expected)
        => Assert.Equal(expected, RakamToYazi.SayiyiYaziyaCevir(amount, currency));
}
