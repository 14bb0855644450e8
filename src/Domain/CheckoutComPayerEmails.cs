namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;

/// <summary>
///     The hosted page's e-mail field only takes addresses shaped like one. An address the field would refuse
///     is dropped here, so the shopper types one in on the page instead.
/// </summary>
internal static class CheckoutComPayerEmails
{
    private const int MaxLength = 254;
    private const char At = '@';

    /// <returns>The address, or <see langword="null" /> when the page wouldn't accept it.</returns>
    public static string? Normalize(string? email)
    {
        var trimmed = email?.Trim();
        // The 254 limit applies to the trimmed address, so surrounding spaces never count against
        // it; a null or blank address yields null.
        if (string.IsNullOrEmpty(trimmed) || trimmed.Length > MaxLength)
        {
            return null;
        }

        // No whitespace or control characters.
        if (trimmed.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
        {
            return null;
        }

        // Exactly one '@', with a local part in front of it and a host behind it.
        var at = trimmed.IndexOf(At);
        // "a@b" passes with at 1; "@b" (at 0), "a@" (at the last index) and "a@@b" (second '@')
        // all yield null.
        return at is > 0 && at < trimmed.Length - 1 && trimmed.IndexOf(At, at + 1) < 0 ? trimmed : null;
    }
}
