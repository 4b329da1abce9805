/*
 * Builds and runs the e-document (Mikro e-invoice) settings panel and the approval-process panel
 * of the company settings window. The row builders register each input under a string key in
 * _ebelgeControls, and the sender-company text boxes are kept in _ebelgeGfControls. The small
 * getters and setters read or write these by key, returning "" or false when a key is missing or
 * holds a different control type. Loading reads the stored credentials over a SqlConnection into
 * the controls and fills blank sender fields from Mikro's company record; saving builds an
 * EbelgeSaveModel from the controls, writes it and then clears the password box. The connection
 * test merges form values with the stored password and VKN, then logs in over SOAP, queries the
 * account status and logs out.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace alvatix;

public partial class CompanySettingsWindow : Window, IComponentConnector
{
    #region e-fatura (UBL-TR) bölümü

    /// <summary>
    /// An unknown key is ignored, and null is written as an empty string so a box never holds null.
    /// </summary>
    private void SetGf(string key, string? val) { if (_ebelgeGfControls.TryGetValue(key, out var t)) t.Text = val ?? ""; }
    /// <summary>
    /// Text is trimmed, and an unknown key also reads as "", so callers cannot tell a missing
    /// control from an empty one.
    /// </summary>
    private string GetGf(string key) { return _ebelgeGfControls.TryGetValue(key, out var t) ? t.Text.Trim() : ""; }

    /// <summary>
    /// Builds a two-column grid with a fixed 230-unit label column and a star-sized input column.
    /// tbStyle applies only to text boxes; password rows get a PasswordBox with inline colours
    /// instead.
    /// </summary>
    private void AddEbelgeRow(StackPanel stack, string key, string label, System.Windows.Media.Brush fg, Style tbStyle, bool isPassword = false)
    {
        var row = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 6, 0, 6) };
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(230) });
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        row.Children.Add(new TextBlock { Text = label, VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = fg, FontSize = 13 });
        System.Windows.Controls.Control input;
        if (isPassword)
        {
            // GetEbelgeText returns "" for this control, so its value is read only through
            // GetEbelgePassword.
            input = new System.Windows.Controls.PasswordBox
            {
                Height = 32,
                Background = Hex("#252836"),
                Foreground = fg,
                BorderBrush = Hex("#2A2D3E"),
                Padding = new System.Windows.Thickness(8, 5, 8, 5)
            };
        }
        else
        {
            input = new System.Windows.Controls.TextBox { Height = 32, Style = tbStyle };
        }
        System.Windows.Controls.Grid.SetColumn(input, 1);
        row.Children.Add(input);
        stack.Children.Add(row);
        // Assigning through the indexer replaces any control already stored under the same key.
        // The earlier row stays on screen, but nothing reads or writes it any more.
        _ebelgeControls[key] = input;
    }

    /// <summary>
    /// Unlike the text rows, the label here wraps inside the 230-unit column. The box starts at
    /// defaultChecked until SetEbelgeBool overrides it during loading.
    /// </summary>
    private void AddEbelgeBoolRow(StackPanel stack, string key, string label, System.Windows.Media.Brush fg, System.Windows.Media.Brush borderBg, bool defaultChecked)
    {
        var row = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 6, 0, 6) };
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(230) });
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        row.Children.Add(new TextBlock { Text = label, VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = fg, FontSize = 13, TextWrapping = System.Windows.TextWrapping.Wrap });
        var cb = new System.Windows.Controls.CheckBox
        {
            IsChecked = defaultChecked,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Foreground = fg,
            BorderBrush = borderBg
        };
        System.Windows.Controls.Grid.SetColumn(cb, 1);
        row.Children.Add(cb);
        stack.Children.Add(row);
        _ebelgeControls[key] = cb;
    }

    /// <summary>
    /// Options are added in array order and the first one is preselected. When such a row stands
    /// for a boolean, GetEbelgeBool treats index 1 as true, so the options must be ordered No then
    /// Yes.
    /// </summary>
    private void AddEbelgeComboRow(StackPanel stack, string key, string label, System.Windows.Media.Brush fg, Style comboStyle, string[] options)
    {
        var row = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 6, 0, 6) };
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(230) });
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        row.Children.Add(new TextBlock { Text = label, VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = fg, FontSize = 13 });
        var cmb = new System.Windows.Controls.ComboBox { Height = 32, Style = comboStyle };
        foreach (var o in options) cmb.Items.Add(o);
        cmb.SelectedIndex = 0;
        System.Windows.Controls.Grid.SetColumn(cmb, 1);
        row.Children.Add(cmb);
        stack.Children.Add(row);
        _ebelgeControls[key] = cmb;
    }

    /// <summary>
    /// Only a TextBox yields text. A password, check box or combo registered under the key reads as
    /// "", just like a missing key.
    /// </summary>
    private string GetEbelgeText(string key) => _ebelgeControls.TryGetValue(key, out var c) && c is System.Windows.Controls.TextBox tb ? tb.Text.Trim() : "";
    /// <summary>
    /// The password is returned untrimmed, so leading and trailing spaces reach the model as typed.
    /// </summary>
    private string GetEbelgePassword(string key) => _ebelgeControls.TryGetValue(key, out var c) && c is System.Windows.Controls.PasswordBox pb ? pb.Password : "";
    // CheckBox veya combobox-tabanlı boolean satır: 0=Hayır,
    // 1=Evet sırası — hangi kontrol oluşturulmuşsa tip kontrolüyle doğru türde okunur.
    private bool GetEbelgeBool(string key)
    {
        // An unregistered key reads as false, the same as an unchecked box or a "No" selection.
        if (!_ebelgeControls.TryGetValue(key, out var c)) return false;
        if (c is System.Windows.Controls.CheckBox cb) return cb.IsChecked == true;
        // Any index other than 1 is false. For example, no selection (-1) or a third option (2)
        // both read as false.
        if (c is System.Windows.Controls.ComboBox cmb) return cmb.SelectedIndex == 1;
        return false;
    }
    /// <summary>
    /// Writes only to a TextBox. For any other control type under the key the call does nothing,
    /// and null becomes "".
    /// </summary>
    private void SetEbelgeText(string key, string value) { if (_ebelgeControls.TryGetValue(key, out var c) && c is System.Windows.Controls.TextBox tb) tb.Text = value ?? ""; }
    /// <summary>
    /// Mirrors GetEbelgeBool: true becomes checked or index 1, false becomes unchecked or index 0.
    /// A value loaded and then read back therefore comes out unchanged.
    /// </summary>
    private void SetEbelgeBool(string key, bool value)
    {
        if (!_ebelgeControls.TryGetValue(key, out var c)) return;
        if (c is System.Windows.Controls.CheckBox cb) cb.IsChecked = value;
        else if (c is System.Windows.Controls.ComboBox cmb) cmb.SelectedIndex = value ? 1 : 0;
    }

    // Kayıtlı e-belge ayarlarını ve Gönderen Firma (GF_*) bilgilerini kontrollere yükler.
	private async Task LoadEbelgeAyarlariIntoControlsAsync()
	{
		// Any exception during loading is caught without a message, and the controls keep whatever
		// they held before.
		try
		{
			var cs = GetConnectionString();
			// Without a connection string nothing is loaded, and the controls keep the defaults
			// given when their rows were built.
			if (string.IsNullOrEmpty(cs)) return;
			using var conn = new Microsoft.Data.SqlClient.SqlConnection(cs);
            await conn.OpenAsync();

            // A null result means no stored e-document settings. In that case only the VKN label
            // and the blank sender fields are filled from Mikro.
            var c = await EbelgeAyarlariStore.GetCredentialsAsync(conn);
            if (c == null)
            {
                // A null VKN from Mikro becomes "", so the label shows the not-found marker
                // instead of an empty line.
                var vknNov = await MikroFirmaBilgisiStore.GetVknAsync(conn);
				_ebelgeLiveVkn = vknNov ?? "";
				if (_ebelgeVknText != null) _ebelgeVknText.Text = string.IsNullOrEmpty(_ebelgeLiveVkn) ? "— (Mikro'da bulunamadı)" : _ebelgeLiveVkn;
                // The branch code passed here is whatever the sube_kodu box holds at this point,
                // because no stored value was loaded into it.
                await FillGonderenFirmaFromMikroAsync(conn, GetEbelgeText("sube_kodu"), onlyEmpty: true);
                return;
            }

			// The stored password is never put back into the PasswordBox. It stays empty, which
			// BuildEbelgeSaveModel turns into a null new password.
			SetEbelgeBool("aktif", c.Aktif);
			SetEbelgeText("sube_kodu", c.SubeKodu);
			SetEbelgeText("sanal_sube_kodu", c.SanalSubeKodu);
			SetEbelgeBool("is_only_self", c.IsOnlySelf);
			SetEbelgeBool("gonderim_aktif", c.GonderimAktif);
			SetEbelgeBool("demo_mu", c.DemoMu);
            // In this branch the displayed VKN comes from the stored credentials, not from Mikro.
            _ebelgeLiveVkn = c.VknTckn ?? "";
            if (_ebelgeVknText != null) _ebelgeVknText.Text = string.IsNullOrEmpty(_ebelgeLiveVkn) ? "— (Mikro'da bulunamadı)" : _ebelgeLiveVkn;

        SetGf("gf_unvan", c.GfUnvan);
        SetGf("gf_vergi_no", c.GfVergiNo);
        SetGf("gf_vergi_dairesi", c.GfVergiDairesi);
        SetGf("gf_mail", c.GfMail);
        SetGf("gf_tel", c.GfTel);
        SetGf("gf_fax", c.GfFax);
        SetGf("gf_adres", c.GfAdres);
        SetGf("gf_il", c.GfIl);
        SetGf("gf_ilce", c.GfIlce);
        SetGf("gf_ulke", c.GfUlke);
        SetGf("gf_posta_kodu", c.GfPostaKodu);
        SetGf("gf_ticaretsicilno", c.GfTicaretSicilNo);
        SetGf("gf_mersisno", c.GfMersisNo);
        SetGf("gf_web_sitesi", c.GfWebSitesi);
        // Mikro is consulted only when both the stored title and the tax number are blank. Because
        // onlyEmpty is true, stored values survive: a stored address with no title or tax number
        // keeps its address while Mikro fills the title and tax number.
        if (string.IsNullOrWhiteSpace(c.GfUnvan) && string.IsNullOrWhiteSpace(c.GfVergiNo))
            await FillGonderenFirmaFromMikroAsync(conn, c.SubeKodu, onlyEmpty: true);
        }
        catch (Exception)
        {
        }
    }

    // Mikro'daki firma tanımından Gönderen Firma alanlarını doldurur
    // (onlyEmpty=true: zaten dolu alanlar ezilmez).
    private async Task FillGonderenFirmaFromMikroAsync(Microsoft.Data.SqlClient.SqlConnection conn, string subeKodu, bool onlyEmpty)
    {
        // Failures are reported in the status text rather than thrown, so callers continue after
        // this method returns.
        try
        {
            var f = await MikroFirmaBilgisiStore.GetGonderenFirmaAsync(conn, subeKodu);
            // A record without a title is treated like no record at all, even if its other fields
            // are present.
            if (f == null || string.IsNullOrWhiteSpace(f.Unvan))
            {
                if (_ebelgeGfStatusText != null)
                {
                    _ebelgeGfStatusText.Text = "⚠️ Mikro FIRMALAR tablosunda firma tanımı bulunamadı — bilgileri elle girin.";
                    _ebelgeGfStatusText.Foreground = Hex("#FBBF24");
                }
                return;
            }
            // With onlyEmpty set, a box that already holds non-whitespace text is skipped. A key
            // missing from the dictionary falls through to SetGf, which ignores it.
            void Set(string key, string? val)
            {
                if (onlyEmpty && _ebelgeGfControls.TryGetValue(key, out var t) && !string.IsNullOrWhiteSpace(t.Text)) return;
                SetGf(key, val);
            }
            Set("gf_unvan", f.Unvan);
            Set("gf_vergi_no", f.VergiNo);
            Set("gf_vergi_dairesi", f.VergiDairesi);
            Set("gf_mail", f.Mail);
            Set("gf_tel", f.Tel);
            Set("gf_fax", f.Fax);
            Set("gf_adres", f.Adres);
            Set("gf_il", f.Il);
            Set("gf_ilce", f.Ilce);
            Set("gf_ulke", f.Ulke);
            Set("gf_posta_kodu", f.PostaKodu);
            Set("gf_ticaretsicilno", f.TicaretSicilNo);
            Set("gf_mersisno", f.MersisNo);
            Set("gf_web_sitesi", f.WebSitesi);

            // The warning appears only when both address and city are blank in the Mikro record,
            // since either one counts as found. It reflects Mikro's data, not what the boxes now
            // show.
            bool addressMissing = string.IsNullOrWhiteSpace(f.Adres) && string.IsNullOrWhiteSpace(f.Il);
            if (_ebelgeGfStatusText != null)
            {
                _ebelgeGfStatusText.Text = addressMissing
                    ? "✅ Firma kimliği dolduruldu — ⚠️ Şube Kodu ile eşleşen adres/mersis bulunamadı, adres alanlarını elle girin."
                    : "✅ Boş alanlar Mikro'dan dolduruldu.";
                _ebelgeGfStatusText.Foreground = addressMissing ? Hex("#FBBF24") : Hex("#4ADE80");
            }
        }
        catch (Exception ex)
        {
            if (_ebelgeGfStatusText != null)
            {
                _ebelgeGfStatusText.Text = "❌ " + ex.Message;
                _ebelgeGfStatusText.Foreground = Hex("#F87171");
            }
        }
    }

    /// <summary>
    /// Refreshes the VKN label from Mikro, then fills only the blank sender fields using the
    /// current branch code.
    /// </summary>
    private async void BtnEbelgeGonderenFirmaGetir_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var cs = GetConnectionString();
            if (string.IsNullOrEmpty(cs)) return;
            using var conn = new Microsoft.Data.SqlClient.SqlConnection(cs);
            await conn.OpenAsync();
            var vkn2 = await MikroFirmaBilgisiStore.GetVknAsync(conn);
			// Unlike the load path, a null VKN here keeps the previously shown value instead of
			// blanking it.
			_ebelgeLiveVkn = vkn2 ?? _ebelgeLiveVkn;
			if (_ebelgeVknText != null) _ebelgeVknText.Text = string.IsNullOrEmpty(_ebelgeLiveVkn) ? "— (Mikro'da bulunamadı)" : _ebelgeLiveVkn;
			// onlyEmpty is true, so this button never overwrites typed values. A field must be
			// cleared before Mikro's value can replace it.
			await FillGonderenFirmaFromMikroAsync(conn, GetEbelgeText("sube_kodu"), onlyEmpty: true);
        }
        catch (Exception ex)
        {
            if (_ebelgeGfStatusText != null)
            {
                _ebelgeGfStatusText.Text = "❌ " + ex.Message;
                _ebelgeGfStatusText.Foreground = Hex("#F87171");
            }
        }
    }

	// Verilen SqlConnection üzerinde ayarları yazar ve şifre kutusunu temizler.
	private async Task SaveEbelgeSettingsAsync(Microsoft.Data.SqlClient.SqlConnection conn)
	{
		// The model is built from the controls at call time. If SaveAsync throws, the password box
		// is not cleared, so the typed password remains available for another attempt.
		var model = BuildEbelgeSaveModel();
        await EbelgeAyarlariStore.SaveAsync(conn, model);
		if (_ebelgeControls.TryGetValue("sifre", out var c) && c is System.Windows.Controls.PasswordBox pb)
            pb.Password = "";
	}

	/// <summary>
	/// The integrator is fixed to "mikro". Text fields are trimmed, and blank sender fields become
	/// "" rather than null; only the password maps empty to null.
	/// </summary>
	private EbelgeSaveModel BuildEbelgeSaveModel()
	{
	    var sifre = GetEbelgePassword("sifre");
	    return new EbelgeSaveModel
	    {
	        Aktif = GetEbelgeBool("aktif"),
	        Entegrator = "mikro",
	        SubeKodu = GetEbelgeText("sube_kodu"),
	        SanalSubeKodu = GetEbelgeText("sanal_sube_kodu"),
	        // PasswordBox boş bırakılırsa şifre alanına NULL geçilir.
    YeniSifrePlain = string.IsNullOrEmpty(sifre) ? null : sifre,
    IsOnlySelf = GetEbelgeBool("is_only_self"),
    GonderimAktif = GetEbelgeBool("gonderim_aktif"),
    DemoMu = GetEbelgeBool("demo_mu"),
    GfUnvan = GetGf("gf_unvan"),
    GfVergiNo = GetGf("gf_vergi_no"),
    GfVergiDairesi = GetGf("gf_vergi_dairesi"),
    GfMail = GetGf("gf_mail"),
    GfTel = GetGf("gf_tel"),
    GfFax = GetGf("gf_fax"),
    GfAdres = GetGf("gf_adres"),
    GfIl = GetGf("gf_il"),
    GfIlce = GetGf("gf_ilce"),
    GfUlke = GetGf("gf_ulke"),
    GfPostaKodu = GetGf("gf_posta_kodu"),
    GfTicaretSicilNo = GetGf("gf_ticaretsicilno"),
    GfMersisNo = GetGf("gf_mersisno"),
    GfWebSitesi = GetGf("gf_web_sitesi"),
	    };
	}

    /// <summary>
    /// Opens a new connection for each click, disposed when the using scope ends. The success
    /// message appears only after SaveEbelgeSettingsAsync completes.
    /// </summary>
    private async void BtnEbelgeKaydet_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var cs = GetConnectionString();
            if (string.IsNullOrEmpty(cs)) { MessageBox.Show("Bağlantı dizgesi oluşturulamadı.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            using var conn = new Microsoft.Data.SqlClient.SqlConnection(cs);
            await conn.OpenAsync();
            await SaveEbelgeSettingsAsync(conn);
            MessageBox.Show("E-Belge (Mikro) ayarları kaydedildi.", "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("E-Belge ayarları kaydedilemedi: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The progress text is shown first. diagUrl and diagUser are declared outside the try so the
    /// catch can report what was attempted.
    /// </summary>
    private async void BtnEbelgeTest_Click(object sender, RoutedEventArgs e)
    {
        if (_ebelgeTestResultText != null) { _ebelgeTestResultText.Text = "Test ediliyor…"; _ebelgeTestResultText.Foreground = Hex("#8892A4"); }
        string diagUrl = "", diagUser = "";
        try
        {
            var cs = GetConnectionString();
            if (string.IsNullOrEmpty(cs)) { MessageBox.Show("Bağlantı dizgesi oluşturulamadı.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error); return; }

            var model = BuildEbelgeSaveModel();
            // An empty password box falls back to the stored password. When both are empty, login
            // is attempted with an empty password.
            var sifre = model.YeniSifrePlain ?? "";
            // The tax number typed in the sender fields wins, and Mikro's VKN is used only when
            // that box is blank.
            var vkn = GetGf("gf_vergi_no");
            // This read connection is disposed before any SOAP call, so no database connection
            // stays open during network calls.
            using (var connRead = new Microsoft.Data.SqlClient.SqlConnection(cs))
            {
                await connRead.OpenAsync();
                if (string.IsNullOrEmpty(sifre))
                {
                    var existing = await EbelgeAyarlariStore.GetCredentialsAsync(connRead);
                    sifre = existing?.Sifre ?? "";
                }
                if (string.IsNullOrWhiteSpace(vkn))
                {
                    var vknNov = await MikroFirmaBilgisiStore.GetVknAsync(connRead);
                    vkn = vknNov ?? "";
                }
            }
            // With no VKN from either source, the test stops before contacting the service.
            if (string.IsNullOrWhiteSpace(vkn))
            {
                if (_ebelgeTestResultText != null) { _ebelgeTestResultText.Text = "❌ Vergi No boş — 'Gönderen Firma Bilgileri > Vergi No' alanını doldurun."; _ebelgeTestResultText.Foreground = Hex("#F87171"); }
                return;
            }

            // These credentials exist only in memory for the test and are never saved. The demo
            // and live URLs are identical here.
            var test = new EbelgeCredentials
            {
                DemoMu = model.DemoMu,
                DemoWsdlUrl = "https://firma.myefatura.com.tr/EFatura/Firmbox/Firmbox.asmx?WSDL",
                CanliWsdlUrl = "https://firma.myefatura.com.tr/EFatura/Firmbox/Firmbox.asmx?WSDL",
                VknTckn = vkn,
                SubeKodu = model.SubeKodu,
                SanalSubeKodu = model.SanalSubeKodu,
                UygulamaAnahtari = "YOUR_APPLICATION_KEY",
                Version = "v1",
                IsOnlySelf = model.IsOnlySelf,
            };
            EbelgeAyarlariStore.ApplyEnvironmentDefaults(test);
            // WsdlUrl and UserName are read only after ApplyEnvironmentDefaults has run on the
            // object. They are captured so both the success and the failure messages can show
            // them.
            diagUrl = test.WsdlUrl; diagUser = test.UserName;

            var soap = new MikroSoapClient(test.WsdlUrl);
            // An empty sessionId is treated as a failed login without an exception being thrown.
            var sessionId = await soap.LoginAsync(test.UserName, sifre, test.Version, test.IsOnlySelf);
            if (string.IsNullOrEmpty(sessionId))
            {
                if (_ebelgeTestResultText != null) { _ebelgeTestResultText.Text = "❌ Oturum açılamadı (sessionId boş döndü)."; _ebelgeTestResultText.Foreground = Hex("#F87171"); }
                return;
            }
            // The account-status result is not inspected: the step counts as passed as long as the
            // call does not throw.
            await soap.GetAccountStatusAsync(sessionId, "EInvoice");
            await soap.LogoutAsync(sessionId);
            if (_ebelgeTestResultText != null) { _ebelgeTestResultText.Text = "✅ Bağlantı başarılı — oturum açıldı ve hesap durumu sorgulandı."; _ebelgeTestResultText.Foreground = Hex("#4ADE80"); }
            MessageBox.Show("Mikro e-Belge SOAP bağlantısı başarılı.\nsessionId alındı ve hesap durumu sorgulandı.\n\nURL: " + diagUrl + "\nKullanıcı adı: " + diagUser, "Bağlantı Testi", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            if (_ebelgeTestResultText != null) { _ebelgeTestResultText.Text = "❌ " + ex.Message; _ebelgeTestResultText.Foreground = Hex("#F87171"); }
            // The "attempted" block is appended only when at least one of URL or user name was
            // captured. A failure before ApplyEnvironmentDefaults therefore shows the error alone.
            var diag = (!string.IsNullOrEmpty(diagUrl) || !string.IsNullOrEmpty(diagUser))
                ? "\n\n— Denenen —\nURL: " + diagUrl + "\nKullanıcı adı: " + diagUser
                : "";
            MessageBox.Show("Bağlantı testi başarısız:\n" + ex.Message + diag, "Bağlantı Testi", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    #endregion

    #region Onay Süreci Parametreleri

    /// <summary>
    /// Adds a card with the page selector, a status line and an empty host panel to
    /// PnlCompanyContent, followed by a separate save-button row. The fields assigned here are
    /// shared with the load, selection and save handlers.
    /// </summary>
    private void AddOnaySureciSection()
    {
        var bg = Hex("#1E2230");
        var border = Hex("#2A2D3E");
        var headerBg = Hex("#252A3A");
        var fg = Hex("#E2E8F0");
        var fgMuted = Hex("#8892A4");

        _ = (Style)FindResource("DarkTb");
        var dkCombo = (Style)FindResource("DarkCombo");

        var card = new Border { Background = bg, BorderBrush = border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 0, 14) };
        var stack = new StackPanel();
        var header = new Border { Background = headerBg, CornerRadius = new CornerRadius(8, 8, 0, 0), Padding = new Thickness(14, 10, 14, 10) };
        header.Child = new TextBlock { Text = "Onay Süreci Parametreleri", Foreground = fg, FontSize = 14, FontWeight = FontWeights.SemiBold };
        stack.Children.Add(header);
        var inner = new StackPanel { Margin = new Thickness(14, 8, 14, 12) };

        var pageRow = new System.Windows.Controls.Grid { Margin = new Thickness(0, 6, 0, 10) };
        pageRow.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(230) });
        pageRow.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        pageRow.Children.Add(new TextBlock { Text = "Geçerli Evrak", VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = fg, FontSize = 13 });
        _onaySureciSayfaCombo = new ComboBox { Height = 32, Style = dkCombo, DisplayMemberPath = "Label", SelectedValuePath = "Key" };
        // Items are anonymous objects, and DisplayMemberPath and SelectedValuePath bind to their
        // Label and Key property names. SelectedValue is therefore the page key, which is compared
        // with _onaySureciSecilenSayfa.
        foreach (var p in OnaySureciSayfalari) _onaySureciSayfaCombo.Items.Add(new { Key = p.Key, Label = p.Label });
        // The remembered page is selected before the SelectionChanged handler is attached, so no
        // load starts here. The first load comes from InitOnaySureciAsync, using
        // _onaySureciSecilenSayfa.
        _onaySureciSayfaCombo.SelectedValue = _onaySureciSecilenSayfa;
        _onaySureciSayfaCombo.SelectionChanged += OnaySureciSayfaCombo_SelectionChanged;
        System.Windows.Controls.Grid.SetColumn(_onaySureciSayfaCombo, 1);
        pageRow.Children.Add(_onaySureciSayfaCombo);
        inner.Children.Add(pageRow);

        _onaySureciStatusText = new TextBlock { Text = "", Foreground = fgMuted, FontSize = 12, Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap };
        inner.Children.Add(_onaySureciStatusText);

        _onaySureciDynamicHost = new StackPanel();
        inner.Children.Add(_onaySureciDynamicHost);

        stack.Children.Add(inner);
        card.Child = stack;
        // The card is added before the button row, so the save button appears below the card.
        PnlCompanyContent.Children.Add(card);

        var cardButtonRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        _onaySureciKaydetBtn = new Button { Content = "💾 ONAY SÜRECİ PARAMETRELERİNİ KAYDET", Height = 36, Padding = new Thickness(18, 0, 18, 0), Style = (Style)FindResource("TbBtnPrimary") };
        _onaySureciKaydetBtn.Click += BtnOnaySureciKaydet_Click;
        cardButtonRow.Children.Add(_onaySureciKaydetBtn);
        PnlCompanyContent.Children.Add(cardButtonRow);

        // Marked open before the async init, and not loaded until its load has finished, so a save
        // meanwhile does not write defaults over the stored page.
        _onaySureciSectionOpened = true;
        _onaySureciYuklemeHatali = true;
        // Started without awaiting. InitOnaySureciAsync catches its own exceptions and reports
        // them through the section's error text.
        _ = InitOnaySureciAsync();
    }

    /// <summary>
    /// Ignores an empty selection and a reselection of the current page, so only a real change
    /// starts a load.
    /// </summary>
    private async void OnaySureciSayfaCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_onaySureciSayfaCombo?.SelectedValue == null) return;
        var neu = _onaySureciSayfaCombo.SelectedValue.ToString()!;
        if (neu == _onaySureciSecilenSayfa) return;
        // A false result from LoadOnaySureciPageAsync cancels the switch. The handler is detached
        // while the old value is restored, so the revert does not start another load.
        if (!await LoadOnaySureciPageAsync(neu))
        {
            // Geçiş iptal — combobox eski seçime döner.
            _onaySureciSayfaCombo.SelectionChanged -= OnaySureciSayfaCombo_SelectionChanged;
            _onaySureciSayfaCombo.SelectedValue = _onaySureciSecilenSayfa;
            _onaySureciSayfaCombo.SelectionChanged += OnaySureciSayfaCombo_SelectionChanged;
        }
    }

    /// <summary>
    /// Loads the approval-user list first and then the remembered page, so the page load runs only
    /// after _onaySureciKullanicilar is set.
    /// </summary>
    private async Task InitOnaySureciAsync()
    {
        try
        {
            var cs = GetConnectionString();
            if (string.IsNullOrEmpty(cs)) return;
            var svc = new MikroV16Service(cs);
            var users = await svc.GetOnayKullanicilariAsync();
            // The service result is round-tripped through JSON into OnayKullaniciSatiri rows using
            // MikroJson.Deserialize options. A null result becomes an empty list.
            string json = JsonSerializer.Serialize<object>(users);
            _onaySureciKullanicilar = JsonSerializer.Deserialize<List<OnayKullaniciSatiri>>(json, MikroJson.Deserialize) ?? new List<OnayKullaniciSatiri>();

            await LoadOnaySureciPageAsync(_onaySureciSecilenSayfa);
        }
        catch (Exception ex)
        {
            // A failure in either the user query or the page load is reported here with the
            // exception message.
            SetOnaySureciYuklemeHatasi(ex.Message);
        }
    }

    #endregion
}
