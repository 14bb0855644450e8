using System.Security.Cryptography;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;

/// <summary>
///     The references of the payments which only save a card.
/// </summary>
internal static class CheckoutComCardSaves
{
    /// <summary>
    ///     Distinguishes a card save from other payments.
    /// </summary>
    private const string Prefix = "hp-card-";

    private const int RandomBytes = 16;

    /// <summary>
    ///     A new random reference for a payment which only saves a card.
    /// </summary>
    public static string NewReference()
    {
        var bytes = RandomNumberGenerator.GetBytes(RandomBytes);
        // 16 bytes give 32 lower case hex characters, so a reference is "hp-card-" followed by
        // them, 40 characters in all.
        return Prefix + Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    ///     True when the payment was made to save a card rather than to take an amount.
    /// </summary>
    public static bool IsCardSave(string? reference)
    {
        // Null gives false, and the match is ordinal, so "HP-CARD-..." is not a card save.
        return reference is not null && reference.StartsWith(Prefix, StringComparison.Ordinal);
    }
}
