namespace alvatix.Mikro;

/// <summary>Mikro API modunda (ya da API'ye gönderilecek SQL hazırlanırken) oluşan hata.</summary>
public class MikroApiException : Exception
{
    public MikroApiException(string message, bool gecersizApiKey = false, bool lisansSorunu = false)
        : base(message)
    {
        GecersizApiKey = gecersizApiKey;
        LisansSorunu = lisansSorunu;
    }

    /// <summary>API anahtarı servis tarafından reddedildi.</summary>
    public bool GecersizApiKey { get; }

    /// <summary>Mikro API lisansı yok ya da geçersiz.</summary>
    public bool LisansSorunu { get; }
}
