using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Dtos;

/// <summary>
/// Body of a 4xx response with <c>error_type</c> set, e.g.
/// <c>{"error_type":"request_invalid","error_codes":["card_expired"]}</c> or
/// <c>{"error_type":"authentication_failed"}</c>.
///
/// A body with <c>error_type</c> is unambiguously a gateway API error, so it is the one safe class we
/// expose. Anything else (other 4xx error bodies, empty bodies, plain-text reverse-proxy errors) yields
/// no error type so the panel client falls through to its generic HTTP error message.
/// </summary>
internal sealed record CheckoutComErrorWire(
    [property: JsonPropertyName("error_type")] string? ErrorType)
{
    /// <summary>
    /// Raising this lets more upstream text reach the user-visible error.
    /// </summary>
    private const int MaxErrorTypeLength = 64;
    private const char Underscore = '_';

    /// <summary>
    /// The raw <c>error_type</c> identifier, or <c>null</c> when blank or longer than
    /// <see cref="MaxErrorTypeLength"/> characters. Checkout's error_type vocabulary is a lowercase
    /// snake_case machine identifier (e.g. "request_invalid", "authentication_failed"). The upstream
    /// body is attacker-influenceable: a host/path or sensitive URL in this field would otherwise land
    /// verbatim in the panel client's user-visible error text. A malformed or absent error_type yields
    /// <c>null</c>, so the caller falls back to a status-only message that carries no upstream text.
    /// </summary>
    public string? Bounded()
    {
        var value = ErrorType;
        // The null and length tests run before the character scan, which accepts only lowercase
        // ASCII letters, digits and underscores. No slash, dot, colon or space can pass, so no
        // host, path or URL does: "card_expired" is kept, while "Request-Invalid" or a
        // 65-character value gives null.
        var valid = value is not null
            && value.Length is > 0 and <= MaxErrorTypeLength
            && value.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == Underscore);

        return valid ? ErrorType : null;
    }
}
