using System;
using Serilog;
using alvatix.Config;

namespace alvatix
{
    /// <summary>
    /// Desktop admin authentication. Single fixed account: username "admin" (never changes).
    /// The admin sets or changes only the password on the "Change Password" screen.
    /// Until a password is set, the password is EMPTY — the admin presses Enter on an empty
    /// login page. The hash is stored in admin.cred in the shared ConfigVault.
    /// </summary>
    public static class AdminAuth
    {
        public const string AdminUser = "admin";

        private const string AdminCredFile = "admin.cred";

        /// <summary>
        /// Returns at once when admin.cred exists, so an existing password is never reset at
        /// startup. Exceptions are only logged, so a vault failure does not stop startup.
        /// </summary>
        public static void EnsureDefaultAdmin()
        {
            // First run: no credential yet, so one is created with an EMPTY password;
            // the admin sets their own password on the "Change Password" screen.
            try
            {
                if (ConfigVault.Exists(AdminCredFile))
                    return;

                // This works on first run because, with no stored hash, VerifyPassword accepts the
                // empty current password. It may also go through the IPC fallback.
                if (ChangePassword("", ""))
                    Log.Information("admin kimliği oluşturuldu (boş şifre).");
                else
                    Log.Warning("admin kimliği oluşturulamadı");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "admin kimliği oluşturulamadı");
            }
        }

        /// <summary>Only the fixed "admin" account signs in; the typed username must be admin plus the correct password.</summary>
        public static bool Verify(string username, string password)
        {
            // The username is trimmed and compared case-insensitively, so " Admin " is accepted. A
            // null username never matches.
            if (!string.Equals(username?.Trim(), AdminUser, StringComparison.OrdinalIgnoreCase))
                return false;
            return VerifyPassword(password);
        }

        /// <summary>Run the username check before this; checks only the password.</summary>
        private static bool VerifyPassword(string password)
        {
            string stored = Load();
            // A missing or whitespace-only admin.cred counts as "no password". In that case only a
            // null or empty password passes.
            if (string.IsNullOrEmpty(stored))
                return string.IsNullOrEmpty(password); // no password set: Enter opens (empty page)
            return SecurityHelper.VerifyUserPassword(password ?? "", stored);
        }

        /// <summary>
        /// Verifies the current password and stores the hash of the new one. If this process
        /// cannot write the credential directly, the core is asked to change it via IPC.
        /// </summary>
        public static bool ChangePassword(string currentPassword, string newPassword)
        {
            // Both callers require the current password. While no hash is stored, only an empty
            // current password gets past this check.
            if (!VerifyPassword(currentPassword))
                return false;

            string hash = SecurityHelper.HashUserPassword(newPassword ?? "");

            if (ConfigVault.WriteDirect(AdminCredFile, hash))
            {
                Log.Information("admin şifresi değiştirildi.");
                alvatix.Audit.AuditRelay.Security($"admin ({Environment.UserName})",
                    "Yönetici şifresi değiştirildi");
                return true;
            }

            // The plain current and new passwords are passed to the core, not the hash. err is
            // used only for the warning below.
            if (ConfigVaultIpc.RequestAdminPassword(currentPassword ?? "", newPassword ?? "", out string err))
            {
                Log.Information("admin şifresi çekirdek üzerinden değiştirildi.");
                return true;
            }

            Log.Warning("admin şifresi kaydedilemedi: {Error}", err);
            return false;
        }

        /// <summary>Verifies the current password and writes the new one directly, without the IPC fallback.</summary>
        internal static bool ChangePasswordLocally(string currentPassword, string newPassword)
        {
            if (!VerifyPassword(currentPassword))
                return false;
            string hash = SecurityHelper.HashUserPassword(newPassword ?? "");
            return ConfigVault.WriteDirect(AdminCredFile, hash);
        }

        /// <summary>
        /// True when no hash is stored, and also when the stored hash matches the empty password.
        /// </summary>
        public static bool IsPasswordEmpty() => VerifyPassword("");

        // Stored in the company-wide ConfigVault (admin.cred).
        private static string Load()
        {
            // A missing file (null) becomes "", and surrounding whitespace is dropped before
            // comparing.
            return ConfigVault.ReadText(AdminCredFile)?.Trim() ?? "";
        }
    }
}
