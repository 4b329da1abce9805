namespace alvatix;

/// <summary>
/// Onay/red isteğinde gönderilen evrak anahtarı.
/// </summary>
public class OfferOnayKey
{
    /// <summary>
    /// Has no initializer and stays null until it is assigned.
    /// </summary>
    public string Guid { get; set; }

    /// <summary>Evrak serisi.</summary>
    public string EvrakSeri { get; set; }

    /// <summary>Evrak numarası.</summary>
    public int EvrakNo { get; set; }
}

/// <summary>
/// Onay/red işleminin sonucu.
/// </summary>
public class OnayIslemSonucu
{
    /// <summary>
    /// Both default to "", so a new instance never has null status or message.
    /// </summary>
    public string status { get; set; } = "";

    public string message { get; set; } = "";
}
