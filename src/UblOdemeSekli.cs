/*
 * Holds a payment method code and its text; the code defaults to "1", not empty.
 */
namespace alvatix;

public sealed class UblOdemeSekli
{
    public string Kod = "1";
    public string Aciklama = "";
}
