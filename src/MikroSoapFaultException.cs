namespace alvatix;

/// <summary>Mikro e-Belge servisinin SOAP "Fault" döndürdüğü durumda fırlatılır.</summary>
public sealed class MikroSoapFaultException : Exception
{
    /// <summary>
    /// Kept separately from the message so callers can branch on the operation without parsing the
    /// text.
    /// </summary>
    public string SoapAction { get; }
    public MikroSoapFaultException(string faultString, string soapAction)
        : base("Mikro e-Belge servisi hata döndürdü (" + soapAction + "): " + faultString)
        => SoapAction = soapAction;
}
