namespace alvatix.Audit;

/// <summary>SecureAcl.HardenDirectory'nin klasöre uyguladığı erişim kuralı.</summary>
public enum AclPolicy
{
    /// <summary>Yalnız SYSTEM (ve Yöneticiler) erişir.</summary>
    SystemOnly,

    /// <summary>SYSTEM yazar, diğer kullanıcılar okur.</summary>
    SystemWriteOthersRead
}
