using System;
using System.IO;
using alvatix.Config;

namespace alvatix
{
    /// <summary>
    /// Single centralized data directory: %ProgramData%\alvatix
    /// Configuration files (license, DB config and others) are stored here instead of a
    /// per-user folder, so both the desktop exe (admin) and the Windows service use the same place.
    /// </summary>
    public static class AppPaths
    {
        private const string FolderName = "alvatix";

        /// <summary>Centralized writable directory (created if missing).</summary>
        public static string DataDir { get; } = InitDataDir();

        /// <summary>Full path of a file or folder inside DataDir.</summary>
        public static string File(string name) => Path.Combine(DataDir, name);

        public static string LicenseFile => File("license.key");
        public static string DbConfigFile => File("db_config.json");
        public static string LogsDir => File("logs");

        /// <summary>
        /// Legacy per-user directory (%LocalAppData%\alvatix). Kept only so an
        /// existing install that was activated before the switch to the centralized
        /// directory keeps working: its settings are copied to DataDir once.
        /// </summary>
        public static string LegacyUserDataDir { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), FolderName);

        private static string InitDataDir()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), FolderName);
            try
            {
                bool created = false;
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                    created = true;
                }
                if (created)
                    GrantUsersWriteAccess(dir);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "[AppPaths] Veri klasörü oluşturulamadı: {Dir}", dir);
            }
            return dir;
        }

        /// <summary>
        /// Grants BUILTIN\Users the rights to list, create, append to and delete files in DataDir,
        /// inherited by subfolders and files.
        /// </summary>
        private static void GrantUsersWriteAccess(string dir)
        {
            try
            {
                var dirInfo = new DirectoryInfo(dir);
                var security = dirInfo.GetAccessControl();

                var users = new System.Security.Principal.SecurityIdentifier(
                    System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null); // resolved by SID, so it works on localized Windows

                var rules = new System.Security.AccessControl.FileSystemAccessRule(
                    users,
                    System.Security.AccessControl.FileSystemRights.ListDirectory
                    | System.Security.AccessControl.FileSystemRights.CreateFiles
                    | System.Security.AccessControl.FileSystemRights.AppendData
                    | System.Security.AccessControl.FileSystemRights.ReadExtendedAttributes
                    | System.Security.AccessControl.FileSystemRights.WriteExtendedAttributes
                    | System.Security.AccessControl.FileSystemRights.ExecuteFile
                    | System.Security.AccessControl.FileSystemRights.ReadAttributes
                    | System.Security.AccessControl.FileSystemRights.WriteAttributes
                    | System.Security.AccessControl.FileSystemRights.Delete
                    | System.Security.AccessControl.FileSystemRights.ReadPermissions
                    | System.Security.AccessControl.FileSystemRights.Synchronize,
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                    System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow);
                security.AddAccessRule(rules);

                dirInfo.SetAccessControl(security);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "[AppPaths] Erişim listesi uygulanamadı: {Dir}", dir);
            }
        }

        /// <summary>
        /// If the old per-user settings exist, copies them to DataDir once.
        /// </summary>
        public static void MigrateLegacyConfigIfNeeded()
        {
            try
            {
                if (System.IO.File.Exists(LicenseFile))
                    return; // already in the centralized directory

                // Already stored in the vault: nothing to migrate.
                if (ConfigVault.Exists("license.key"))
                    return;

                var legacyLic = Path.Combine(LegacyUserDataDir, "license.key");
                var legacyDb = Path.Combine(LegacyUserDataDir, "db_config.json");
                if (!System.IO.File.Exists(legacyLic) && !System.IO.File.Exists(legacyDb))
                    return; // new installation

                Serilog.Log.Information("[AppPaths] Eski kullanıcı ayarları makine geneli klasöre taşınıyor");
                foreach (var src in Directory.EnumerateFiles(LegacyUserDataDir))
                {
                    var name = Path.GetFileName(src);
                    if (name.EndsWith(".log", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("logs.txt", StringComparison.OrdinalIgnoreCase))
                        continue;
                    var dst = File(name);
                    if (!System.IO.File.Exists(dst))
                        System.IO.File.Copy(src, dst, overwrite: false);
                }

                // The DB password may have been encrypted for the current user; re-encrypt it
                // for machine scope so the service can read it after migration.
                ReEncryptDbPasswordToMachineScope();
                Serilog.Log.Information("[AppPaths] Ayar taşıma tamamlandı");
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "[AppPaths] Eski ayar taşınamadı");
            }
        }

        /// <summary>
        /// Re-encrypts the "Pass" value in db_config.json from user scope to machine scope
        /// so the service can read it.
        /// </summary>
        private static void ReEncryptDbPasswordToMachineScope()
        {
            try
            {
                if (!System.IO.File.Exists(DbConfigFile))
                    return;

                var json = System.IO.File.ReadAllText(DbConfigFile);
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("Pass", out var passEl))
                    return;

                var enc = passEl.GetString();
                if (string.IsNullOrEmpty(enc) || !enc.StartsWith("DPAPI:", StringComparison.Ordinal))
                    return;

                // Decrypt as stored (CurrentUser scope), then write back using machine scope.
                var plain = SecurityHelper.DecryptPassword(enc);
                if (string.IsNullOrEmpty(plain))
                    return;

                var reEncrypted = SecurityHelper.EncryptPassword(plain);
                var updated = json.Replace(enc, reEncrypted);
                System.IO.File.WriteAllText(DbConfigFile, updated);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "[AppPaths] Veritabanı parolası makine kapsamına çevrilemedi");
            }
        }
    }
}
