/*
 * Sends HTML email with SMTP settings stored in SQL Server and records each attempt in a log
 * table. Settings are chosen by the evrak value used as a prefix, with "teknik-servis" as the
 * fallback. SendMailAsync first makes sure both tables exist, then uses one connection for the
 * settings lookup, the log insert and the failure count. SMTP and message-building errors become a
 * MailSendResult, while database errors are not caught and propagate to the caller.
 */
using Microsoft.Data.SqlClient;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace alvatix;

// ---------------------------------------------------------------
// MODELLER
// ---------------------------------------------------------------
public class MailSendResult
{
    /// <summary>
    /// SendMailAsync sets this to "success" or "error"; the default covers any result built without
    /// setting it.
    /// </summary>
    public string Status { get; set; } = "error";
    public string Message { get; set; } = "";
}

// ---------------------------------------------------------------
// SERVİS
// ---------------------------------------------------------------
public class MailService
{
    private readonly string _connectionString;

    public MailService(string connectionString)
    {
        _connectionString = connectionString;
    }

    // ----------------------------------------------------------
    // TABLOLAR — yoksa oluştur
    // ----------------------------------------------------------
    public async Task EnsureMailTablesExistAsync()
    {
        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);

        // Each table is created only when no user table (xtype 'U') of that name exists, so
        // repeated calls do nothing. SendMailAsync runs this before every send. The port, secure
        // and auth defaults apply only to rows whose inserter leaves those columns out.
        using var cmd = new SqlCommand(@"
                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_firma_smtp_bilgileri' AND xtype='U')
                CREATE TABLE CALDEVAN_firma_smtp_bilgileri (
                    id INT IDENTITY(1,1) PRIMARY KEY,
                    firma_id INT NULL,
                    prefix NVARCHAR(50) NOT NULL,
                    smtp_host NVARCHAR(255) NOT NULL,
                    smtp_mail NVARCHAR(255) NOT NULL,
                    smtp_pass NVARCHAR(255) NOT NULL,
                    smtp_port INT NOT NULL DEFAULT 587,
                    smtp_secure NVARCHAR(10) NOT NULL DEFAULT 'tls',
                    smtp_auth NVARCHAR(10) NOT NULL DEFAULT 'true',
                    created_at DATETIME NOT NULL DEFAULT GETDATE()
                );

                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='CALDEVAN_mail_log' AND xtype='U')
                CREATE TABLE CALDEVAN_mail_log (
                    id INT IDENTITY(1,1) PRIMARY KEY,
                    firma_id INT NULL,
                    evrak NVARCHAR(50) NOT NULL,
                    servis_id INT NULL,
                    email NVARCHAR(255) NOT NULL,
                    status NVARCHAR(20) NOT NULL,
                    mesaj NVARCHAR(MAX) NULL,
                    created_at DATETIME NOT NULL DEFAULT GETDATE()
                );", conn);
        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    // ----------------------------------------------------------
    // SMTP BİLGİLERİ — prefix → prefix yoksa teknik-servis fallback
    // ----------------------------------------------------------
    private async Task<Dictionary<string, object>?> GetSmtpBilgileriAsync(
        SqlConnection conn, string prefix)
    {
        // Copies every column of the newest row (highest id) for the prefix into a
        // case-insensitive dictionary, with database NULL stored as null. The reader is disposed
        // before returning, so the shared connection is free for the next command.
        async Task<Dictionary<string, object>?> Query(string p)
        {
            using var cmd = new SqlCommand(
                "SELECT TOP 1 * FROM CALDEVAN_firma_smtp_bilgileri WHERE prefix = @prefix ORDER BY id DESC", conn);
            cmd.Parameters.AddWithValue("@prefix", p);
            using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            if (!await reader.ReadAsync().ConfigureAwait(false)) return null;

            var dict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < reader.FieldCount; i++)
                dict[reader.GetName(i)] = reader.IsDBNull(i) ? null! : reader.GetValue(i);
            return dict;
        }

        // Önce gönderilen prefix'i dene
        var bilgi = await Query(prefix).ConfigureAwait(false);
        // A row for the requested prefix wins. Otherwise exactly one retry is made with
        // "teknik-servis", and it is skipped when that was already the prefix.
        if (bilgi is not null) return bilgi;

        // Bulunamadıysa teknik-servis'e fallback
        if (prefix != "teknik-servis")
            return await Query("teknik-servis").ConfigureAwait(false);

        return null;
    }

    // ----------------------------------------------------------
    // SMTP GÖNDERİM + LOG
    // ----------------------------------------------------------
    public async Task<MailSendResult> SendMailAsync(
        string evrak,
        int? servisId,
        string to,
        List<string>? bcc,
        string subject,
        string body,
        string fromName = "Pritezo Bilgilendirme Sistemi")
    {
        // Runs before the connection opens, so on an empty database the lookup below finds no row
        // and returns the settings-missing result instead of failing on an absent table.
        await EnsureMailTablesExistAsync().ConfigureAwait(false);

        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);

        // prefix = evrak değeri
        var bilgi = await GetSmtpBilgileriAsync(conn, evrak).ConfigureAwait(false);
        // This early return writes no log row, so a missing configuration never counts toward the
        // failure limit.
        if (bilgi is null)
            return new MailSendResult
            {
                Status = "error",
                Message = "SMTP ayarları bulunamadı (CALDEVAN_firma_smtp_bilgileri boş). Lütfen SMTP bilgilerini kaydedin."
            };

        // --- Gönderim ---
        string smtpHost   = bilgi.GetValueOrDefault("smtp_host")?.ToString()   ?? "";
        // Missing or NULL columns become empty strings. An empty host is rejected inside the try
        // block, and an empty sender address fails when MailAddress is built, so both end up
        // logged as a failure.
        string smtpMail   = bilgi.GetValueOrDefault("smtp_mail")?.ToString()   ?? "";
        string smtpPass   = bilgi.GetValueOrDefault("smtp_pass")?.ToString()   ?? "";
        // Falls back to 587 when the column is NULL or unparsable; a stored "2525" gives 2525.
        int smtpPort = 587;
        var portVal = bilgi.GetValueOrDefault("smtp_port");
        if (portVal is not null && int.TryParse(portVal.ToString(), out int parsedPort))
            smtpPort = parsedPort;
        // Values are trimmed and lowercased, so " TLS " enables SSL. Only "true" turns on
        // credentials; "1" or "yes" sends none.
        string smtpSecure = (bilgi.GetValueOrDefault("smtp_secure")?.ToString() ?? "").Trim().ToLowerInvariant();
        // smtp_auth "true" ise SMTP kimlik doğrulaması gerekli
        bool smtpAuth = (bilgi.GetValueOrDefault("smtp_auth")?.ToString() ?? "")
            .Trim().ToLowerInvariant() == "true";

        string mesaj;
        bool basarili;

        try
        {
            // Throwing here sends a blank host through the catch block, so it is logged and
            // reported like any other send failure.
            if (string.IsNullOrWhiteSpace(smtpHost))
                throw new InvalidOperationException("SMTP host boş.");

            using var client = new SmtpClient(smtpHost, smtpPort)
            {
                // tls veya ssl → SSL/STARTTLS kullan; aksi hâlde plain
                EnableSsl             = smtpSecure == "tls" || smtpSecure == "ssl",
                UseDefaultCredentials = false,
                DeliveryMethod        = SmtpDeliveryMethod.Network
            };

            // smtp_auth=true ise kimlik bilgilerini sun (gmail port 587 + STARTTLS için gerekli)
            if (smtpAuth)
                client.Credentials = new NetworkCredential(smtpMail, smtpPass);

            using var mail = new MailMessage();
            mail.From            = new MailAddress(smtpMail, fromName);
            // MailAddressCollection.Add also accepts a comma-separated list, so one call can add
            // several recipients.
            mail.To.Add(to);
            // A null list adds nothing. Blank entries are skipped and the others are trimmed.
            if (bcc is not null)
                foreach (var b in bcc.Where(x => !string.IsNullOrWhiteSpace(x)))
                    mail.Bcc.Add(b.Trim());
            mail.Subject         = subject;
            mail.SubjectEncoding = Encoding.UTF8;
            mail.IsBodyHtml      = true;
            mail.Body            = body;
            mail.BodyEncoding    = Encoding.UTF8;

            await client.SendMailAsync(mail).ConfigureAwait(false);
            basarili = true;
            mesaj    = "OK";
        }
        catch (Exception ex)
        {
            // The exception text becomes both the logged message and the tail of the returned
            // error message.
            basarili = false;
            mesaj    = ex.Message;
        }

        // --- Log ---
        using var logCmd = new SqlCommand(
            "INSERT INTO CALDEVAN_mail_log (evrak, servis_id, email, status, mesaj) " +
            "VALUES (@evrak, @servisId, @email, @status, @mesaj)", conn);
        // The log stores "success" or "fail", not the "error" used in results. firma_id is not set
        // here, so it stays NULL.
        logCmd.Parameters.AddWithValue("@evrak",   evrak);
        // A null servisId is stored as DBNull, and the limit query below matches it with IS NULL.
        logCmd.Parameters.AddWithValue("@servisId", (object?)servisId ?? DBNull.Value);
        logCmd.Parameters.AddWithValue("@email",   to);
        logCmd.Parameters.AddWithValue("@status",  basarili ? "success" : "fail");
        logCmd.Parameters.AddWithValue("@mesaj",   (object?)mesaj ?? DBNull.Value);
        // The insert is not guarded, so a logging error throws even when the mail was already
        // sent.
        await logCmd.ExecuteNonQueryAsync().ConfigureAwait(false);

        if (basarili)
            return new MailSendResult { Status = "success", Message = "E-posta başarıyla gönderildi." };

        // Fail limiti: son 10 dakikada aynı servisId+email için 3'ten fazla fail
        string limitSql = servisId.HasValue
            ? "SELECT COUNT(*) FROM CALDEVAN_mail_log WHERE servis_id = @servisId AND email = @email " +
              "AND status = 'fail' AND created_at >= DATEADD(MINUTE, -10, GETDATE())"
            : "SELECT COUNT(*) FROM CALDEVAN_mail_log WHERE servis_id IS NULL AND email = @email " +
              "AND status = 'fail' AND created_at >= DATEADD(MINUTE, -10, GETDATE())";

        // The count includes the row just inserted. A separate IS NULL query is needed because "=
        // NULL" never matches in SQL. created_at and the window both use the server's GETDATE
        // clock.
        using var limitCmd = new SqlCommand(limitSql, conn);
        if (servisId.HasValue)
            limitCmd.Parameters.AddWithValue("@servisId", servisId.Value);
        limitCmd.Parameters.AddWithValue("@email", to);

        var scalar = await limitCmd.ExecuteScalarAsync().ConfigureAwait(false);
        // A count above 3 means at least the fourth failure within ten minutes. For example, three
        // earlier failures plus this one give 4 and the limit message, while two earlier failures
        // give 3 and the ordinary error. Only the message changes, because the send was already
        // attempted.
        var failCount = scalar is null || scalar == DBNull.Value ? 0 : Convert.ToInt32(scalar);
        if (failCount > 3)
            return new MailSendResult
            {
                Status  = "error",
                Message = "Mail gönderim denemesi limiti aşıldı. Lütfen daha sonra tekrar deneyin."
            };

        // The fixed text is followed by the raw exception message, which can be empty for an
        // exception without one.
        return new MailSendResult
        {
            Status  = "error",
            Message = "E-posta gönderilirken bir hata oluştu: " + mesaj
        };
    }
}
