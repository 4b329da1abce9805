/*
 * Rewrites Windows access lists on audit and key folders and on their files. HardenDirectory
 * builds a protected DACL from scratch. It grants SYSTEM full control, optionally gives Users and
 * Administrators read and list access, and adds the current user when the process is not SYSTEM.
 * It returns true only when the process is SYSTEM and the list was applied. HardenFile removes a
 * file's explicit entries and turns inheritance back on, so the file takes the folder's rules;
 * ReapplyFileAcls does this for each file in a folder. Errors are logged, not thrown, apart from
 * folder creation.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Serilog;

namespace alvatix.Audit;

/// <summary>
/// Denetim ve anahtar klasörlerini Windows erişim listelerine (DACL) göre kilitler.
/// Hedef: yalnız SYSTEM tam denetim.
/// </summary>
internal static class SecureAcl
{
    /// <summary>
    /// The SIDs come from well-known types, so they do not depend on localized account names.
    /// </summary>
    private static readonly SecurityIdentifier LocalSystem =
        new(WellKnownSidType.LocalSystemSid, null);
    private static readonly SecurityIdentifier Users =
        new(WellKnownSidType.BuiltinUsersSid, null);
    private static readonly SecurityIdentifier Administrators =
        new(WellKnownSidType.BuiltinAdministratorsSid, null);

    /// <summary>Süreç SYSTEM olarak mı çalışıyor?</summary>
    public static bool RunningAsLocalSystem
    {
        // Any failure reads as false, which sends HardenDirectory down the non-SYSTEM path.
        get
        {
            try
            {
                using var id = WindowsIdentity.GetCurrent();
                return id.User != null && id.User.Equals(LocalSystem);
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Klasöre uygulanan erişim politikası.
    /// SystemOnly: yalnız SYSTEM.
    /// SystemWriteOthersRead: yazabilen yalnız SYSTEM; Users ve Yöneticiler
    /// listeleyebilir, okuyabilir, çalıştırabilir.
    /// </summary>
    public static bool HardenDirectory(string dir, AclPolicy policy = AclPolicy.SystemOnly)
    {
        // This call sits outside the try block, so a failure to create the folder reaches the
        // caller.
        Directory.CreateDirectory(dir);
        try
        {
            var info = new DirectoryInfo(dir);
            var sec = new DirectorySecurity();
            // Protection blocks inheritance from the parent, and preserveInheritance false
            // discards inherited entries, so only the rules added here apply.
            sec.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

            // These flags pass each rule down to subfolders and files, and HardenFile depends on
            // that.
            var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            sec.AddAccessRule(new FileSystemAccessRule(
                LocalSystem, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
            if (policy == AclPolicy.SystemWriteOthersRead)
            {
                // ListDirectory shares its bit with ReadData and ExecuteFile with Traverse, so
                // files can be read; no write or delete right is granted.
                const FileSystemRights read = FileSystemRights.ListDirectory
                    | FileSystemRights.ReadExtendedAttributes | FileSystemRights.ExecuteFile
                    | FileSystemRights.ReadAttributes | FileSystemRights.ReadPermissions
                    | FileSystemRights.Synchronize;
                sec.AddAccessRule(new FileSystemAccessRule(
                    Users, read, inherit, PropagationFlags.None, AccessControlType.Allow));
                sec.AddAccessRule(new FileSystemAccessRule(
                    Administrators, read, inherit, PropagationFlags.None, AccessControlType.Allow));
            }

            bool asSystem = RunningAsLocalSystem;
            if (asSystem)
            {
                // The owner is changed only when the process runs as SYSTEM.
                sec.SetOwner(LocalSystem);
            }
            else
            {
                // Test/geliştirme aracı yönetici olarak çalışıyorsa kilitlenip kendini
                // dışarıda bırakmasın diye kendi erişimini de ekler.
                using var me = WindowsIdentity.GetCurrent();
                if (me.User != null)
                    sec.AddAccessRule(new FileSystemAccessRule(
                        me.User, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
            }
            info.SetAccessControl(sec);
            if (asSystem)
                Log.Information("[Denetim] Klasör kilitlendi ({Policy}): {Dir}", policy, dir);
            else
                Log.Warning("[Denetim] Klasör kısmen kilitlendi: süreç SYSTEM değil, erişim listesine süreç sahibi de eklendi ({Dir})", dir);
            // A false result can still mean the list was applied; it also covers the partial lock
            // when the process is not SYSTEM.
            return asSystem;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[Denetim] Klasör erişim listesi uygulanamadı: {Dir}", dir);
            return false;
        }
    }

    public static void HardenFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return;
            var info = new FileInfo(path);
            var sec = info.GetAccessControl();
            // Turning protection off restores inheritance. Once the explicit rules below are
            // removed, only the folder's inherited entries remain.
            sec.SetAccessRuleProtection(isProtected: false, preserveInheritance: false);
            // Tüm açık kuralları sök; erişim üst klasörden miras kalır
            foreach (FileSystemAccessRule rule in sec.GetAccessRules(true, false, typeof(SecurityIdentifier)))
                sec.RemoveAccessRuleSpecific(rule);
            if (RunningAsLocalSystem)
                sec.SetOwner(LocalSystem);
            info.SetAccessControl(sec);
        }
        catch (Exception ex)
        {
            // Failures are logged at Debug level only, and the file keeps its previous list.
            Log.Debug(ex, "[Denetim] Dosya erişim listesi uygulanamadı: {Path}", path);
        }
    }

    /// <summary>Klasördeki var olan dosyaların kilitlerini tazeler.</summary>
    public static void ReapplyFileAcls(string dir)
    {
        try
        {
            // A missing folder is skipped. Each file goes through HardenFile, which handles its
            // own errors.
            if (!Directory.Exists(dir)) return;
            foreach (var f in Directory.EnumerateFiles(dir))
                HardenFile(f);
        }
        catch (Exception ex) { Log.Debug(ex, "[Denetim] Dosya listeleri tazelenemedi: {Dir}", dir); }
    }
}
