namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;

/// <summary>Checkout.com's processing-channel identifiers, which every one of them carries as a <c>pc_</c> prefix.</summary>
internal static class CheckoutComProcessingChannels
{
    private const string Prefix = "pc_";
    private const int MaxLength = 64;

    /// <summary>
    /// "pc_" alone fails, since at least one character must follow; uppercase after the prefix is
    /// refused.
    /// </summary>
    public static bool IsValid(string id) =>
        id.Length > Prefix.Length && id.Length <= MaxLength
        && id.StartsWith(Prefix, StringComparison.Ordinal)
        && id[Prefix.Length..].All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c));
}
