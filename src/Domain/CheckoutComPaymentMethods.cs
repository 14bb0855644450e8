namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;

/// <summary>A comma-separated list of payment method identifiers.</summary>
internal static class CheckoutComPaymentMethods
{
    private const char Separator = ',';
    private const int MaxMethods = 32;
    private const int MaxIdLength = 32;
    private const char IdJoiner = '_';

    /// <summary>
    ///     Parses a saved list; a malformed one yields nothing rather than something read past.
    /// </summary>
    /// <param name="methods">The distinct methods in the list; empty when the list is empty.</param>
    /// <returns><see langword="false" /> when <paramref name="saved" /> isn't a valid list.</returns>
    public static bool TryParse(string? saved, out IReadOnlyList<string> methods)
    {
        // Set before any return, so a false result never hands back a partial list.
        methods = [];
        if (string.IsNullOrWhiteSpace(saved))
        {
            // A blank or null saved list counts as valid and empty, not as malformed.
            return true;
        }

        // "card, apple_pay" parses, but "card,," fails: the empty entries have length 0 and fail
        // IsId.
        var parts = saved.Split(Separator, StringSplitOptions.TrimEntries);
        // The limit counts entries before duplicates are removed, so 33 copies of "card" are
        // refused.
        if (parts.Length > MaxMethods || parts.Any(id => !IsId(id)))
        {
            return false;
        }

        methods = parts.Distinct(StringComparer.Ordinal).ToList();
        return true;
    }

    // Identifiers are lowercase letters, digits and underscore: "apple_pay", "card".
    private static bool IsId(string id) => id.Length is > 0 and <= MaxIdLength
                                           && id.All(c =>
                                               char.IsAsciiLetterLower(c)
                                               || char.IsAsciiDigit(c)
                                               || c == IdJoiner);
}
