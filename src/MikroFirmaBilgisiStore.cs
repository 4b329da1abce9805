/*
 * Reads the sender company data needed for a UBL invoice from an open SQL Server connection,
 * without writing anything. GetGonderenFirmaAsync takes the FIRMALAR row with the lowest
 * fir_sirano and, optionally, a SUBELER row matched by branch code or number. It merges them into
 * a UblGonderenFirma, falling back to firm values or the fixed country default where branch data
 * is missing. Rows are copied into case-insensitive dictionaries and read through S, so missing
 * columns and nulls become empty strings. Commands run one after another on the same connection,
 * and each reader is disposed before the next query starts.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace alvatix;

/// <summary>
/// GIB e-Fatura UBL girdisi: gonderen firma verisi FIRMALAR
/// (firma bilgisi) + SUBELER (MERSIS, adres, telefon, mail) tablolarindan okunur.
/// Yalnizca veri OKUNUR — yazma/guncelleme yok; firma/sube EKSIKSE deger bos kalir.
/// </summary>
public static class MikroFirmaBilgisiStore
{
    /// <summary>
    /// Returns "" for a missing key, null or DBNull; otherwise it returns the value's string form.
    /// Lookups ignore case because the dictionary was built with OrdinalIgnoreCase.
    /// </summary>
    private static string S(System.Collections.Generic.Dictionary<string, object?> d, string k)
        => d.TryGetValue(k, out var v) && v != null && v != DBNull.Value ? Convert.ToString(v) ?? "" : "";

    /// <summary>
    /// Copies only the first row into a dictionary keyed by column name, or returns null when there
    /// are no rows. Disposing the reader on return frees the connection for the next command.
    /// </summary>
    private static async System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, object?>?> ReadOneAsync(
        SqlCommand cmd, System.Threading.CancellationToken ct)
    {
        using SqlDataReader rd = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await rd.ReadAsync(ct).ConfigureAwait(false)) return null;
        var row = new System.Collections.Generic.Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < rd.FieldCount; i++)
            row[rd.GetName(i)] = rd.IsDBNull(i) ? null : rd.GetValue(i);
        return row;
    }

    /// <summary>
    /// Returns the tax number of the lowest fir_sirano row. It yields null for no row or a database
    /// NULL, and also for any exception, since the catch swallows all errors.
    /// </summary>
    public static async System.Threading.Tasks.Task<string?> GetVknAsync(SqlConnection conn, CancellationToken ct = default)
    {
        try
        {
            // EN ESKI kayit (fir_sirano ASC)
            const string sql = "SELECT TOP 1 fir_FVergiNo FROM FIRMALAR WITH (NOLOCK) ORDER BY fir_sirano ASC";
            using SqlCommand cmd = new(sql, conn);
            var v = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            return v == null || v == DBNull.Value ? null : Convert.ToString(v);
        }
        catch (Exception) { return null; }
    }

    public static async System.Threading.Tasks.Task<UblGonderenFirma?> GetGonderenFirmaAsync(SqlConnection conn, string? subeKodu, CancellationToken ct = default)
    {
        // FIRMALAR genel bilgileri — EN ESKI kayit (fir_sirano ASC)
        System.Collections.Generic.Dictionary<string, object?>? fir;
        // The first query formats the tax office through dbo.fn_VergiDairesiAdi. Any failure here
        // switches to the second query, which returns the raw fir_FVergiDaire code under the same
        // alias. That keeps VergiDairesi filled either way. The fallback is not guarded, so its
        // errors reach the caller.
        try
        {
            const string sqlFirma = @"SELECT TOP 1 fir_unvan, fir_unvan2, fir_FVergiNo, fir_TicSicilNo,
                        dbo.fn_VergiDairesiAdi(fir_FVergiDaire) AS vergi_dairesi_adi, fir_FVergiDaire,
                        fir_web_sayfasi, fir_genel_email
                    FROM FIRMALAR WITH (NOLOCK) ORDER BY fir_sirano ASC";
            using SqlCommand cmdFir = new(sqlFirma, conn);
            fir = await ReadOneAsync(cmdFir, ct).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // fn_VergiDairesiAdi yoksa vergi dairesini ham haliyle dene
            const string sqlFirma = @"SELECT TOP 1 fir_unvan, fir_unvan2, fir_FVergiNo, fir_TicSicilNo,
                        fir_FVergiDaire AS vergi_dairesi_adi, fir_FVergiDaire,
                        fir_web_sayfasi, fir_genel_email
                    FROM FIRMALAR WITH (NOLOCK) ORDER BY fir_sirano ASC";
            using SqlCommand cmd = new(sqlFirma, conn);
            fir = await ReadOneAsync(cmd, ct).ConfigureAwait(false);
        }
        // Without a FIRMALAR row there is nothing to send, so the whole result is null rather than
        // an object with empty fields.
        if (fir == null) return null;

        // Sube: yalnizca subeKodu verilmisse (kod ya da sube no ile) okunur
        Dictionary<string, object?>? sb = null;
        // Blank or null subeKodu skips the branch query, leaving sb null. Every branch-based field
        // then becomes "" and Ulke becomes "Türkiye".
        if (!string.IsNullOrWhiteSpace(subeKodu))
        {
            // Matches either the code or the branch number as text. The ORDER BY prefers a code
            // match, so for "2" a branch coded "2" wins over the branch numbered 2.
            const string sqlSube = @"SELECT TOP 1 Sube_MersisNo, sube_Cadde, sube_Mahalle, sube_Sokak,
                        sube_Apt_No, sube_Daire_No, sube_Posta_Kodu, sube_Ilce, sube_Il, sube_Ulke,
                        sube_TelNo1, sube_TelFaxno, sube_yetkili_email
                    FROM SUBELER WITH (NOLOCK)
                    WHERE Sube_kodu = @sube OR CONVERT(nvarchar(15), Sube_no) = @sube
                    ORDER BY CASE WHEN Sube_kodu = @sube THEN 0 ELSE 1 END";
            using SqlCommand cmdSube = new(sqlSube, conn);
            cmdSube.Parameters.AddWithValue("@sube", subeKodu);
            sb = await ReadOneAsync(cmdSube, ct).ConfigureAwait(false);
        }

        // Joins neighbourhood, street, avenue, "No:" apartment and "D:" flat, dropping blanks.
        // Example: "Cami Mah.", blank street, "Okul Cd.", apartment "5", blank flat gives "Cami
        // Mah. Okul Cd. No:5".
        var adres = string.Join(" ", new[]
        {
            sb != null ? S(sb, "sube_Mahalle") : "", sb != null ? S(sb, "sube_Sokak") : "",
            sb != null ? S(sb, "sube_Cadde") : "",
            sb != null && !string.IsNullOrEmpty(S(sb, "sube_Apt_No")) ? "No:" + S(sb, "sube_Apt_No") : "",
            sb != null && !string.IsNullOrEmpty(S(sb, "sube_Daire_No")) ? "D:" + S(sb, "sube_Daire_No") : ""
        }.Where(s => !string.IsNullOrWhiteSpace(s))).Trim();

        // Unvan joins both title columns and trims, so an empty second title leaves no trailing
        // space. Mail uses the branch contact email when it is non-empty and otherwise falls back
        // to the firm's general email, even when no branch was read.
        return new UblGonderenFirma
        {
            Unvan = (S(fir, "fir_unvan") + " " + S(fir, "fir_unvan2")).Trim(),
            VergiNo = S(fir, "fir_FVergiNo"),
            TicaretSicilNo = S(fir, "fir_TicSicilNo"),
            MersisNo = sb != null ? S(sb, "Sube_MersisNo") : "",
            WebSitesi = S(fir, "fir_web_sayfasi"),
            Adres = adres,
            Ilce = sb != null ? S(sb, "sube_Ilce") : "",
            Il = sb != null ? S(sb, "sube_Il") : "",
            PostaKodu = sb != null ? S(sb, "sube_Posta_Kodu") : "",
            Ulke = sb != null && !string.IsNullOrWhiteSpace(S(sb, "sube_Ulke")) ? S(sb, "sube_Ulke") : "Türkiye",
            VergiDairesi = S(fir, "vergi_dairesi_adi"),
            Tel = sb != null ? S(sb, "sube_TelNo1") : "",
            Fax = sb != null ? S(sb, "sube_TelFaxno") : "",
            Mail = sb != null && !string.IsNullOrEmpty(S(sb, "sube_yetkili_email")) ? S(sb, "sube_yetkili_email") : S(fir, "fir_genel_email")
        };
    }
}
