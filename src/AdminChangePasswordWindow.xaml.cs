/*
 * A dialog for changing the admin password. It checks that the new password and its confirmation
 * match, verifies the current password through AdminAuth.Verify and audits a wrong one, then hands
 * off to AdminAuth.ChangePassword, which verifies again, hashes and stores the new password. An
 * empty new password passes every check here.
 */
using System;
using System.Windows;
using alvatix.Audit;

namespace alvatix
{
    /// <summary>Admin changes their password after typing the current one.</summary>
    public partial class AdminChangePasswordWindow : Window
    {
        public AdminChangePasswordWindow()
        {
            InitializeComponent();
            Loaded += (_, __) => TxtCurrent.Focus();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var cur = TxtCurrent.Password;
            var nw1 = TxtNew.Password;
            var nw2 = TxtConfirm.Password;

            // The mismatch check runs first, so a mismatch writes no audit entry and never touches
            // the stored credential.
            if (nw1 != nw2)
            {
                ShowMsg("Yeni şifreler eşleşmiyor.", false);
                return;
            }
            var who = "admin (" + Environment.UserName + ")";
            // ChangePassword also verifies, but it only returns false, so this separate call is
            // what logs the failed attempt and shows the wrong-password message.
            if (!AdminAuth.Verify(AdminAuth.AdminUser, cur))
            {
                AuditRelay.Security(who, "Yönetici şifre değişimi BAŞARISIZ", "mevcut şifre hatalı");
                ShowMsg("Mevcut şifre hatalı.", false);
                TxtCurrent.Clear();
                TxtCurrent.Focus();
                return;
            }

            // False here means neither the direct write nor the IPC request succeeded, because the
            // current password was already accepted above.
            if (AdminAuth.ChangePassword(cur, nw1))
            {
                MessageBox.Show(this, "Şifre başarıyla değiştirildi.", "Başarılı",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                Close();
            }
            else
            {
                ShowMsg("Şifre değiştirilemedi.", false);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();

        private void ShowMsg(string text, bool ok)
        {
            TxtMsg.Text = text;
            // FindResource throws if neither brush key resolves from this window's resources.
            TxtMsg.Foreground = (System.Windows.Media.Brush)FindResource(ok ? "SuccessBrush" : "DangerBrush");
            TxtMsg.Visibility = Visibility.Visible;
        }
    }
}
