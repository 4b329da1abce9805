/*
 * Builds the SMTP settings card and keeps it in step with CALDEVAN_firma_smtp_bilgileri, one
 * account per document-type prefix. AddFirmaSmtpSection stores the controls in fields, wires the
 * prefix combo to SmtpFormuDoldurAsync and the button to BtnSmtpKaydet_Click, then starts the form
 * fill and the list load without awaiting them. Every database method first calls
 * MailService.EnsureMailTablesExistAsync and opens its own connection. Each one treats the row
 * with the highest id for a prefix as the current one. Saving either updates that row or inserts
 * the first one, and a blank password keeps the stored one. After a save, the password box is
 * cleared and the list is reloaded.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.SqlClient;

namespace alvatix;

/// <summary>
/// "SMTP Ayarları": belge türü (prefix) başına SMTP bilgileri. MailService gönderirken
/// CALDEVAN_firma_smtp_bilgileri tablosundan prefix'in en yeni satırını okur (yoksa teknik-servis).
/// </summary>
public partial class CompanySettingsWindow : Window
{
    private void AddFirmaSmtpSection()
    {
        var lightFg = Hex("#E2E8F0");
        var mutedFg = Hex("#8892A4");
        var tbStyle = (Style)FindResource("DarkTb");
        var cmbStyle = (Style)FindResource("DarkCombo");

        var card = new Border
        {
            Background = Hex("#1E2230"), BorderBrush = Hex("#2A2D3E"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 0, 14)
        };
        var stack = new StackPanel();
        stack.Children.Add(new Border
        {
            Background = Hex("#252A3A"), CornerRadius = new CornerRadius(8, 8, 0, 0), Padding = new Thickness(14, 10, 14, 10),
            Child = new TextBlock { Text = "SMTP Ayarları (belge türüne göre)", Foreground = lightFg, FontSize = 14, FontWeight = FontWeights.SemiBold }
        });
        var body = new StackPanel { Margin = new Thickness(14, 8, 14, 12) };
        body.Children.Add(new TextBlock
        {
            Text = "Her belge türünün mailleri kendi SMTP hesabından gönderilir; türü tanımlı değilse 'Teknik Servis' hesabı kullanılır. Şifre kutusu boş bırakılırsa kayıtlı şifre korunur. Kaydet anında yazar.",
            Foreground = mutedFg, FontSize = 12, Margin = new Thickness(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap
        });

        // Each item keeps the prefix key in Tag and the title in Content. SeciliSmtpPrefix reads
        // the Tag.
        _cmbSmtpPrefix = new ComboBox { Height = 32, Style = cmbStyle };
        foreach (var (key, title) in SMTP_PREFIXLERI)
            _cmbSmtpPrefix.Items.Add(new ComboBoxItem { Content = title, Tag = key });
        // The first type is selected before SelectionChanged is attached, so no fill runs here.
        // The fill is started explicitly at the end of this method.
        _cmbSmtpPrefix.SelectedIndex = 0;
        _cmbSmtpPrefix.SelectionChanged += async (_, _) => await SmtpFormuDoldurAsync();
        body.Children.Add(FormRow("Belge Türü", _cmbSmtpPrefix));

        _txtSmtpHost = new TextBox { Height = 32, Style = tbStyle, ToolTip = "örn. smtp.gmail.com" };
        body.Children.Add(FormRow("SMTP Sunucu", _txtSmtpHost));
        _txtSmtpMail = new TextBox { Height = 32, Style = tbStyle, ToolTip = "Gönderen adres ve kullanıcı adı" };
        body.Children.Add(FormRow("E-posta / Kullanıcı", _txtSmtpMail));
        _txtSmtpPass = new PasswordBox { Height = 32, Padding = new Thickness(8, 6, 8, 0), Background = Hex("#151823"), Foreground = lightFg, BorderBrush = Hex("#2A2D3E") };
        body.Children.Add(FormRow("Şifre", _txtSmtpPass));
        // 587 matches the port the form falls back to when a type has no row.
        _txtSmtpPort = new TextBox { Height = 32, Style = tbStyle, Text = "587" };
        body.Children.Add(FormRow("Port", _txtSmtpPort));
        _cmbSmtpSecure = new ComboBox { Height = 32, Style = cmbStyle };
        // The items are plain strings, which lets the fill select them by string equality with the
        // stored value.
        foreach (var s in new[] { "tls", "ssl", "none" }) _cmbSmtpSecure.Items.Add(s);
        _cmbSmtpSecure.SelectedIndex = 0;
        body.Children.Add(FormRow("Güvenlik", _cmbSmtpSecure));
        _cmbSmtpAuth = new ComboBox { Height = 32, Style = cmbStyle };
        foreach (var s in new[] { "true", "false" }) _cmbSmtpAuth.Items.Add(s);
        _cmbSmtpAuth.SelectedIndex = 0;
        body.Children.Add(FormRow("Kimlik Doğrulama", _cmbSmtpAuth));

        var btnKaydet = new Button
        {
            Content = "💾 SMTP Kaydet", Height = 32, Margin = new Thickness(0, 10, 0, 10), Padding = new Thickness(14, 0, 14, 0),
            HorizontalAlignment = HorizontalAlignment.Right, Style = (Style)FindResource("TbBtnPrimary")
        };
        btnKaydet.Click += BtnSmtpKaydet_Click;
        body.Children.Add(btnKaydet);

        body.Children.Add(new TextBlock { Text = "Tanımlı SMTP hesapları:", Foreground = lightFg, FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 4) });
        _smtpListPanel = new StackPanel();
        body.Children.Add(_smtpListPanel);

        stack.Children.Add(body);
        card.Child = stack;
        PnlCompanyContent.Children.Add(card);

        // Both tasks are discarded on purpose. Each catches its own exceptions, so nothing goes
        // unobserved.
        _ = SmtpFormuDoldurAsync();
        _ = LoadSmtpListesiAsync();
    }

    /// <summary>
    /// Returns "" when nothing is selected or the Tag is not a string.
    /// </summary>
    private string SeciliSmtpPrefix() => (_cmbSmtpPrefix?.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    /// <summary>Seçili türün kayıtlı (en yeni) satırını forma yazar; kayıt yoksa formu varsayılana döndürür. Şifre getirilmez.</summary>
    private async Task SmtpFormuDoldurAsync()
    {
        string prefix = SeciliSmtpPrefix();
        // A null host box means the section has not been built yet.
        if (prefix == "" || _txtSmtpHost == null) return;
        try
        {
            string cs = GetConnectionString();
            if (string.IsNullOrEmpty(cs)) return;
            await new MailService(cs).EnsureMailTablesExistAsync();
            await using var conn = new SqlConnection(cs);
            await conn.OpenAsync();
            // TOP 1 with ORDER BY id DESC picks the newest row for the prefix, the same row the
            // list shows.
            using var cmd = new SqlCommand(
                "SELECT TOP 1 smtp_host, smtp_mail, smtp_port, smtp_secure, smtp_auth FROM CALDEVAN_firma_smtp_bilgileri WHERE prefix = @prefix ORDER BY id DESC", conn);
            cmd.Parameters.AddWithValue("@prefix", prefix);
            using var rd = await cmd.ExecuteReaderAsync();
            bool kayitVar = await rd.ReadAsync();
            _txtSmtpHost.Text = kayitVar ? rd.GetString(0) : "";
            _txtSmtpMail!.Text = kayitVar ? rd.GetString(1) : "";
            _txtSmtpPort!.Text = kayitVar ? rd.GetInt32(2).ToString() : "587";
            // The stored value is trimmed and lower-cased before matching the items. A value not
            // in the list leaves SelectedIndex at -1, which is then reset to the first item.
            _cmbSmtpSecure!.SelectedItem = kayitVar ? rd.GetString(3).Trim().ToLowerInvariant() : "tls";
            if (_cmbSmtpSecure.SelectedIndex < 0) _cmbSmtpSecure.SelectedIndex = 0;
            _cmbSmtpAuth!.SelectedItem = kayitVar ? rd.GetString(4).Trim().ToLowerInvariant() : "true";
            if (_cmbSmtpAuth.SelectedIndex < 0) _cmbSmtpAuth.SelectedIndex = 0;
            // The stored password is never loaded. An empty box tells the save to keep it.
            _txtSmtpPass!.Password = "";
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[SMTP] Form doldurulamadı ({Prefix})", prefix);
        }
    }

    private async Task LoadSmtpListesiAsync()
    {
        // Works on a local copy, so the method uses the same panel throughout its awaits.
        var panel = _smtpListPanel;
        if (panel == null) return;
        var mutedFg = Hex("#8892A4");
        try
        {
            string cs = GetConnectionString();
            if (string.IsNullOrEmpty(cs)) return;
            await new MailService(cs).EnsureMailTablesExistAsync();
            var satirlar = new List<(string Prefix, string Host, string Mail, int Port, string Secure)>();
            await using (var conn = new SqlConnection(cs))
            {
                await conn.OpenAsync();
                // Türün en yeni satırı (MailService de onu okur).
                using var cmd = new SqlCommand(
                    @"SELECT s.prefix, s.smtp_host, s.smtp_mail, s.smtp_port, s.smtp_secure FROM CALDEVAN_firma_smtp_bilgileri s
                      WHERE s.id = (SELECT MAX(id) FROM CALDEVAN_firma_smtp_bilgileri x WHERE x.prefix = s.prefix) ORDER BY s.prefix", conn);
                using var rd = await cmd.ExecuteReaderAsync();
                while (await rd.ReadAsync())
                    satirlar.Add((rd.GetString(0), rd.GetString(1), rd.GetString(2), rd.GetInt32(3), rd.GetString(4)));
            }

            // The panel is cleared only after the query finishes, so the old list stays visible
            // while loading.
            panel.Children.Clear();
            if (satirlar.Count == 0)
            {
                panel.Children.Add(new TextBlock { Text = "Henüz SMTP hesabı tanımlanmamış.", Foreground = mutedFg, FontSize = 12 });
                return;
            }
            foreach (var s in satirlar)
            {
                var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.Children.Add(new TextBlock
                {
                    Text = $"{SmtpPrefixEtiketi(s.Prefix)} — {s.Mail} @ {s.Host}:{s.Port} ({s.Secure})",
                    Foreground = Hex("#E2E8F0"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center
                });
                panel.Children.Add(row);
            }
        }
        catch (Exception ex)
        {
            panel.Children.Clear();
            panel.Children.Add(new TextBlock { Text = "SMTP ayarları okunamadı: " + ex.Message, Foreground = mutedFg, FontSize = 12, TextWrapping = TextWrapping.Wrap });
        }
    }

    /// <summary>
    /// Türün en yeni satırını günceller (şifre boşsa kayıtlısı kalır), satır yoksa ekler; ilk kayıtta şifre zorunlu.
    /// </summary>
    private async void BtnSmtpKaydet_Click(object sender, RoutedEventArgs e)
    {
        string prefix = SeciliSmtpPrefix();
        string host = _txtSmtpHost?.Text?.Trim() ?? "";
        string mail = _txtSmtpMail?.Text?.Trim() ?? "";
        string pass = _txtSmtpPass?.Password ?? "";
        // Prefix, host and address must be filled in. The password is checked by the SQL below.
        if (prefix == "" || host == "" || mail == "")
        {
            MessageBox.Show("Belge türü, SMTP sunucu ve e-posta zorunludur.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Only whole numbers in 1..65535 pass, so "0", "70000" and "abc" are all rejected.
        if (!int.TryParse(_txtSmtpPort?.Text?.Trim(), out int port) || port <= 0 || port > 65535)
        {
            MessageBox.Show("Port 1-65535 arasında bir sayı olmalıdır.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            string cs = GetConnectionString();
            if (string.IsNullOrEmpty(cs)) { MessageBox.Show("Bağlantı dizgesi oluşturulamadı.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            await new MailService(cs).EnsureMailTablesExistAsync();
            await using var conn = new SqlConnection(cs);
            await conn.OpenAsync();
            // Finds the newest row for the prefix. With no row and no password it returns 0 and
            // stops. Otherwise it inserts a new row, or updates the newest one while COALESCE
            // keeps the stored password when @pass is NULL, and then returns 1.
            using var cmd = new SqlCommand(
                @"DECLARE @id INT = (SELECT MAX(id) FROM CALDEVAN_firma_smtp_bilgileri WHERE prefix = @prefix);
                  IF @id IS NULL AND @pass IS NULL BEGIN SELECT 0; RETURN; END
                  IF @id IS NULL
                      INSERT INTO CALDEVAN_firma_smtp_bilgileri (prefix, smtp_host, smtp_mail, smtp_pass, smtp_port, smtp_secure, smtp_auth)
                      VALUES (@prefix, @host, @mail, @pass, @port, @secure, @auth);
                  ELSE
                      UPDATE CALDEVAN_firma_smtp_bilgileri
                         SET smtp_host = @host, smtp_mail = @mail, smtp_pass = COALESCE(@pass, smtp_pass),
                             smtp_port = @port, smtp_secure = @secure, smtp_auth = @auth
                       WHERE id = @id;
                  SELECT 1;", conn);
            cmd.Parameters.AddWithValue("@prefix", prefix);
            cmd.Parameters.AddWithValue("@host", host);
            cmd.Parameters.AddWithValue("@mail", mail);
            // An empty password box is sent as NULL so the update keeps the stored password.
            cmd.Parameters.AddWithValue("@pass", pass == "" ? (object)DBNull.Value : pass);
            cmd.Parameters.AddWithValue("@port", port);
            // Both combos fall back to their default values when nothing is selected.
            cmd.Parameters.AddWithValue("@secure", _cmbSmtpSecure?.SelectedItem?.ToString() ?? "tls");
            cmd.Parameters.AddWithValue("@auth", _cmbSmtpAuth?.SelectedItem?.ToString() ?? "true");
            // A 0 result means this was a first save for the type with no password, and nothing
            // was written.
            if (Convert.ToInt32(await cmd.ExecuteScalarAsync()) == 0)
            {
                MessageBox.Show("Bu belge türü için ilk kayıtta şifre zorunludur.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The password box is cleared so the next save does not resend the password unless it
            // is typed again.
            if (_txtSmtpPass != null) _txtSmtpPass.Password = "";
            await LoadSmtpListesiAsync();
            MessageBox.Show($"{SmtpPrefixEtiketi(prefix)} SMTP ayarları kaydedildi.", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("SMTP ayarları kaydedilemedi:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
