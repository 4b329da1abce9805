/*
 * A login dialog that accepts only the fixed admin account and reports success through
 * DialogResult, which App.StartAsDesktop reads to decide whether to open the main window. When no
 * password is stored, a hint explains that the first sign-in uses an empty password. Every
 * attempt, successful or not, is sent to AuditRelay.Security with the typed name and the OS user.
 */
using System;
using System.Windows;
using System.Windows.Input;
using alvatix.Audit;

namespace alvatix
{
    /// <summary>Admin username + password login dialog. Only the fixed "admin" account signs in. Shown before the main or setup window.</summary>
    public partial class AdminLoginWindow : Window
    {
        public AdminLoginWindow()
        {
            InitializeComponent();
            if (AdminAuth.IsPasswordEmpty())
                TxtHint.Text = "İlk giriş: kullanıcı adı \"admin\", şifre boş. Giriş yaptıktan sonra 'Şifre Değiştir' ile şifre belirleyebilirsiniz.";
            Loaded += (_, __) => TxtPass.Focus();
        }

        private void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            // Uses the trimmed typed name, so an audit entry records what was entered even when it
            // is not "admin". A null name becomes an empty string when joined.
            var who = (TxtUser.Text?.Trim()) + " (" + Environment.UserName + ")";
            if (AdminAuth.Verify(TxtUser.Text, TxtPass.Password))
            {
                AuditRelay.Security(who, "Yönetici paneline giriş yapıldı");
                // Setting DialogResult closes the dialog and makes ShowDialog return true.
                DialogResult = true;
                Close();
            }
            else
            {
                AuditRelay.Security(who, "Yönetici girişi BAŞARISIZ", "kullanıcı adı ya da şifre hatalı");
                TxtError.Text = "Kullanıcı adı veya şifre hatalı. (Yalnızca 'admin' giriş yapabilir.)";
                TxtError.Visibility = Visibility.Visible;
                // Clearing the password after a failure means each retry needs a fresh entry.
                TxtPass.Clear();
                TxtPass.Focus();
            }
        }

        private void TxtPass_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the password box runs the same path as the login button.
            if (e.Key == Key.Enter) BtnLogin_Click(sender, e);
        }

        private void BtnChangePass_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new AdminChangePasswordWindow();
            dlg.Owner = this;
            dlg.ShowDialog();
            // The hint is refreshed whatever the dialog's outcome, because the password may or may
            // not have changed.
            TxtHint.Text = AdminAuth.IsPasswordEmpty()
                ? "Şifre şu an boş. Güvenlik için 'Şifre Değiştir' ile bir şifre belirleyin."
                : "";
        }
    }
}
