/*
 * Spells a money amount out in Turkish words, using the chosen currency's main and minor unit
 * names. The number is formatted to two decimals in invariant culture and its separators are
 * swapped. The result is split into three-digit groups for the whole part and a two-digit minor
 * part. Each group is written as hundreds, tens and ones words, followed by its scale word from
 * Katlar. The minor part is appended, and the placeholder "Lira" is then replaced with the
 * currency's main name.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace alvatix;

public static class RakamToYazi
{
    private static readonly string[] Birler = { "", "Bir", "İki", "Üç", "Dört", "Beş", "Altı", "Yedi", "Sekiz", "Dokuz" };
    private static readonly string[] Onlar = { "", "On", "Yirmi", "Otuz", "Kırk", "Elli", "Altmış", "Yetmiş", "Seksen", "Doksan" };
    private static readonly string[] Yuzler = { "", "Yüz", "İki Yüz", "Üç Yüz", "Dört Yüz", "Beş Yüz", "Altı Yüz", "Yedi Yüz", "Sekiz Yüz", "Dokuz Yüz" };
    private static readonly string[] Katlar = { "Lira", "Bin", "Milyon", "Milyar", "Trilyon", "Katrilyon" };
    private static readonly Dictionary<string, (string, string)> Paralar = new()
    {
        { "TL",  ("Lira", "Kuruş") },
        { "USD", ("Dolar", "Cent") },
        { "EUR", ("Euro", "Cent")  }
    };

    public static string SayiyiYaziyaCevir(double number, string currency = "TL")
    {
        // Unknown currency codes fall back to TL rather than failing.
        if (!Paralar.ContainsKey(currency))
            currency = "TL";

        var eksi = number < 0 ? "Eksi " : "";
        var t = Math.Abs(number);
        var formatted = t.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);

        var sb = new StringBuilder(formatted.Length);
        foreach (var c in formatted)
        {
            // Example: 1234.5 formats as "1,234.50", becomes "1.234,50", and splits into the
            // groups ["1","234"] and the minor part "50".
            if (c == ',')      sb.Append('.');
            else if (c == '.') sb.Append(',');
            else               sb.Append(c);
        }
        var parts = sb.ToString().Split(',');

        var lira = parts[0].Split('.');
        long mainInt = long.Parse(parts[0].Replace(".", ""), System.Globalization.CultureInfo.InvariantCulture);
        int kurus = parts.Length > 1 ? int.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture) : 0;

        int i = lira.Length - 1;
        var sbMain = new StringBuilder();

        for (int j = 0; j <= i; j++)
        {
            int display = int.Parse(lira[j], System.Globalization.CultureInfo.InvariantCulture);
            sbMain.Append(Yuzler[(display / 100) % 10]).Append(' ');
            sbMain.Append(Onlar[(display / 10) % 10]).Append(' ');
            // Turkish says "Bin" rather than "Bir Bin", so the ones digit is dropped when the
            // thousands group is exactly 1 (1 000, 1 001 000, ...).
            if (!(display == 1 && i - j == 1))
                sbMain.Append(Birler[display % 10]).Append(' ');
            // Any non-zero group gets its scale word. The last group also gets the unit word when
            // it is zero, provided the whole part is positive, so 1000 gives "Bin Lira". An amount
            // of 0 writes nothing here, so 0.00 returns an empty string.
            if ((mainInt > 0 && i - j == 0) || display != 0)
                sbMain.Append(Katlar[i - j]).Append(' ');
        }

        string ret = sbMain.ToString().Trim();
        if (kurus > 0)
        {
            if (ret != "") ret += ", ";
            ret += Onlar[(kurus / 10) % 10] + " ";
            ret += Birler[kurus % 10] + " ";
            // When there is a minor part the sign is added here. The later check adds it only when
            // there is no minor part, so it never appears twice.
            ret = eksi + ret + Paralar[currency].Item2;
        }
        ret = ret.Replace("Lira", Paralar[currency].Item1);

        if (eksi != "" && kurus <= 0)
            ret = eksi + ret;

        // Empty digit words leave runs of spaces ("Yüz   Lira"); they are collapsed to one.
        return System.Text.RegularExpressions.Regex.Replace(ret, " {2,}", " ").Trim();
    }
}
