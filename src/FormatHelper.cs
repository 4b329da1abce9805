using System;
using System.Globalization;

namespace alvatix;

public static class FormatHelper
{
    /// <summary>
    /// Date and time as shown in service logs and forms: "dd.MM.yyyy HH:mm"; no value gives "".
    /// </summary>
    public static string GetDate(DateTime? tarih)
        => tarih.HasValue ? tarih.Value.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) : "";
}
