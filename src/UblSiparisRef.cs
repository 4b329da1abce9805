/*
 * Pairs a document number with an optional date that stays null when unset.
 */
using System;

namespace alvatix;

public sealed class UblSiparisRef
{
    public string BelgeNo = "";
    public DateTime? BelgeTarih = null;
}
