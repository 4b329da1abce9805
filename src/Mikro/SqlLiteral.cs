using System.Data;
using System.Globalization;
using System.Text;

namespace alvatix.Mikro;

/// <summary>
/// API modunda parametreler SQL metnine literal olarak gömülür; böylece her iki modda da aynı SQL çalışır.
/// Parametre adı eşleşmesi yalnızca kod bağlamında yapılır: tırnaklı metin, [] tanımlayıcı, "" çift tırnaklı ad,
/// -- satır yorumu ve /* */ blok yorumu içindeki @'lere dokunulmaz.
/// </summary>
public static class SqlLiteral
{
    public static string Goml(string sql, IReadOnlyDictionary<string, object?>? parametreler)
    {
        if (string.IsNullOrEmpty(sql))
            return sql ?? string.Empty;

        // Lookup ignores case and strips a leading @, so @Id in the SQL matches a supplied "id" or
        // "@ID".
        var sozluk = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        if (parametreler is not null)
            foreach (var (ad, deger) in parametreler)
                sozluk[ad.TrimStart('@')] = deger;

        // SQL with no @ comes back unchanged, even if parameters were supplied.
        if (sql.IndexOf('@') < 0)
            return sql;

        var sb = new StringBuilder(sql.Length + 64);
        var i = 0;
        var n = sql.Length;
        while (i < n)
        {
            var ch = sql[i];

            if (ch == '\'')
            {
                var basla = i++;
                while (i < n)
                {
                    if (sql[i] == '\'')
                    {
                        // A doubled quote inside a string is an escaped quote and does not end the
                        // literal; '' in 'O''Neil' stays inside the text.
                        if (i + 1 < n && sql[i + 1] == '\'') { i += 2; continue; }
                        i++;
                        break;
                    }
                    i++;
                }
                // An unterminated literal runs to the end of the text and is copied unchanged, so
                // no @ inside it is ever replaced.
                sb.Append(sql, basla, i - basla);
                continue;
            }

            if (ch == '[')
            {
                var basla = i++;
                while (i < n)
                {
                    if (sql[i] == ']')
                    {
                        if (i + 1 < n && sql[i + 1] == ']') { i += 2; continue; }
                        i++;
                        break;
                    }
                    i++;
                }
                sb.Append(sql, basla, i - basla);
                continue;
            }

            if (ch == '"')
            {
                var basla = i++;
                while (i < n && sql[i] != '"') i++;
                if (i < n) i++;
                sb.Append(sql, basla, i - basla);
                continue;
            }

            if (ch == '-' && i + 1 < n && sql[i + 1] == '-')
            {
                var basla = i;
                while (i < n && sql[i] != '\n') i++;
                sb.Append(sql, basla, i - basla);
                continue;
            }

            if (ch == '/' && i + 1 < n && sql[i + 1] == '*')
            {
                var basla = i;
                var derinlik = 0;
                while (i < n)
                {
                    if (sql[i] == '/' && i + 1 < n && sql[i + 1] == '*') { derinlik++; i += 2; continue; }
                    if (sql[i] == '*' && i + 1 < n && sql[i + 1] == '/')
                    {
                        derinlik--;
                        i += 2;
                        if (derinlik == 0) break;
                        continue;
                    }
                    i++;
                }
                sb.Append(sql, basla, i - basla);
                continue;
            }

            if (ch == '@')
            {
                // SQL Server'ın sistem değişkenleri (@@ROWCOUNT, @@TRANCOUNT, @@FETCH_STATUS...) parametre değildir;
                // adlarıyla birlikte olduğu gibi geçirilir.
                if (i + 1 < n && sql[i + 1] == '@')
                {
                    sb.Append('@').Append('@');
                    i += 2;
                    // System variable names are copied whole so the loop does not see their
                    // letters as a parameter name.
                    while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_'))
                        sb.Append(sql[i++]);
                    continue;
                }

                var adBasla = i + 1;
                var adBit = adBasla;
                while (adBit < n && (char.IsLetterOrDigit(sql[adBit]) || sql[adBit] == '_'))
                    adBit++;

                // A lone @ with no name after it is kept as written.
                if (adBit == adBasla)
                {
                    sb.Append(ch);
                    i++;
                    continue;
                }

                var ad = sql.Substring(adBasla, adBit - adBasla);
                // Any parameter named in code context must be supplied; extra supplied values that
                // the SQL never uses are ignored.
                if (!sozluk.TryGetValue(ad, out var deger))
                    throw new MikroApiException($"SQL'de @{ad} parametresi var ama değeri verilmemiş. API modunda parametreler sorguya gömüldüğü için eksik parametre sessizce geçilemez.");

                sb.Append(Kodla(deger));
                // Resumes right after the name, so @Id2 is read as the full name Id2 and not as Id
                // followed by 2.
                i = adBit;
                continue;
            }

            sb.Append(ch);
            i++;
        }

        return sb.ToString();
    }

    public static string Kodla(object? deger)
    {
        switch (deger)
        {
            case null or DBNull:
                return "NULL";
            case bool b:
                return b ? "1" : "0";
            case byte or sbyte or short or ushort or int or uint or long or ulong:
                return Convert.ToString(deger, CultureInfo.InvariantCulture)!;
            case decimal dec:
                return dec.ToString(CultureInfo.InvariantCulture);
            case float f:
                if (float.IsNaN(f) || float.IsInfinity(f)) throw new MikroApiException($"SQL'e gömülemeyen sayı: {f}");
                // The "R" format round-trips, so the embedded text reads back as the same value.
                return f.ToString("R", CultureInfo.InvariantCulture);
            case double d:
                if (double.IsNaN(d) || double.IsInfinity(d)) throw new MikroApiException($"SQL'e gömülemeyen sayı: {d}");
                return d.ToString("R", CultureInfo.InvariantCulture);
            case DateTime dt:
                // Kültür ayarından bağımsız ISO biçimi
                return "'" + dt.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
            case DateTimeOffset dto:
                // An offset is converted to UTC and the offset is dropped, so 10:00+03:00 is
                // embedded as '07:00:00.000'.
                return "'" + dto.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
            case TimeSpan ts:
                return "'" + ts.ToString("c", CultureInfo.InvariantCulture) + "'";
            case Guid g:
                return "'" + g.ToString("D") + "'";
            case byte[] bayt:
                // An empty array becomes 0x, an empty binary literal; { 1, 255 } becomes 0x01FF.
                return bayt.Length == 0 ? "0x" : "0x" + Convert.ToHexString(bayt);
            case char ch:
                return KodlaMetin(ch.ToString());
            case string s:
                return KodlaMetin(s);
            case Enum en:
                // Enums go in as their underlying number, so the name of the member never reaches
                // the SQL.
                return Convert.ToString(Convert.ToInt64(en), CultureInfo.InvariantCulture)!;
            default:
                // Sessizce yanlış literal üretmek yerine açık hata.
                throw new MikroApiException($"SQL literal'ine çevrilemeyen tip: {deger.GetType().FullName}. Bu değeri çağrı yerinde uygun bir tipe dönüştürün.");
        }
    }

    // Unicode önekli metin literal'i (N'...'); tek tırnaklar iki katına çıkarılarak kaçırılır, NUL karakteri reddedilir.
    private static string KodlaMetin(string s)
    {
        if (s.IndexOf('\0') >= 0)
            throw new MikroApiException("Metin değeri NUL (\\0) karakteri içeriyor; SQL'e gömülemez.");
        var sonuc = new StringBuilder(s.Length + 8);
        sonuc.Append("N'");
        foreach (var ch in s)
        {
            // Only the single quote needs escaping inside N'...'; "it's" becomes N'it''s'.
            if (ch == '\'') sonuc.Append("''");
            else sonuc.Append(ch);
        }
        sonuc.Append('\'');
        return sonuc.ToString();
    }

    /// <summary>Parametre koleksiyonunu ad → değer sözlüğüne çevirir (adlardaki @ öneki atılır).</summary>
    public static Dictionary<string, object?> Sozluge(IDataParameterCollection parametreler)
    {
        var sozluk = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (IDataParameter p in parametreler)
            sozluk[p.ParameterName.TrimStart('@')] = p.Value;
        return sozluk;
    }
}
