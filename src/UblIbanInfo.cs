/*
 * Holds one IBAN with its currency text, both starting empty.
 */
namespace alvatix;

public sealed class UblIbanInfo
{
    public string Iban = "";
    public string Doviz = "";
}
