namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;

/// <summary>
/// The outcome of a Checkout.com payment: its identifier, whether it was approved, its status and
/// the URL the customer is to be redirected to, if any.
/// </summary>
internal sealed record CheckoutComCharge(string PaymentId, bool Approved, string Status, string? RedirectUrl);

/// <summary>
/// ISO 3166-1 alpha-2 country codes, checked and normalised.
/// </summary>
internal static class CheckoutComCountries
{
    private const int Alpha2Length = 2;

    /// <summary>
    /// This checks shape only, so any two ASCII letters pass, listed country or not.
    /// char.IsAsciiLetter also rejects accented and other non-ASCII letters.
    /// </summary>
    public static bool IsAlpha2(string code) =>
        code.Length == Alpha2Length && code.All(char.IsAsciiLetter);

    /// <summary>The code upper-cased, or <see langword="null"/> if it is not alpha-2.</summary>
    public static string? Normalize(string? code)
    {
        var trimmed = code?.Trim();
        // Trimming comes first, so " gb " normalises to "GB". A whitespace-only value trims to
        // empty, fails the length check and yields null.
        return trimmed is null || !IsAlpha2(trimmed) ? null : trimmed.ToUpperInvariant();
    }
}

/// <summary>
/// The currencies Checkout.com supports, resolved to their ISO 4217 numeric codes.
/// </summary>
internal static class CheckoutComCurrencies
{
    /// <summary>The Checkout.com-supported currencies, each with its ISO 4217 numeric code.</summary>
    private static readonly CheckoutComCurrency[] Supported =
    [
        new("AED", "784"), new("AUD", "036"), new("BGN", "975"), new("BRL", "986"),
        new("CAD", "124"), new("CHF", "756"), new("CNY", "156"), new("CZK", "203"),
        new("DKK", "208"), new("EUR", "978"), new("GBP", "826"), new("HKD", "344"),
        new("HUF", "348"), new("ILS", "376"), new("INR", "356"), new("JPY", "392"),
        new("KRW", "410"), new("MXN", "484"), new("MYR", "458"), new("NOK", "578"),
        new("NZD", "554"), new("PHP", "608"), new("PLN", "985"), new("QAR", "634"),
        new("RON", "946"), new("SAR", "682"), new("SEK", "752"), new("SGD", "702"),
        new("THB", "764"), new("TRY", "949"), new("USD", "840"), new("ZAR", "710")
    ];

    /// <summary>
    /// The match ignores case, so "usd" returns the entry whose Alpha is "USD". An unsupported code
    /// returns null.
    /// </summary>
    public static CheckoutComCurrency? FromAlpha(string alpha) =>
        Supported.FirstOrDefault(c => string.Equals(c.Alpha, alpha, StringComparison.OrdinalIgnoreCase));
}

/// <summary>One currency, as its alphabetic and ISO 4217 numeric codes.</summary>
internal sealed record CheckoutComCurrency(string Alpha, string Numeric);

/// <summary>
/// The customer Checkout.com keeps for a Hostpanel client, as far as the plugin is concerned: the
/// identifier it was returned under, the payment instruments the client saved, and which of those
/// is the default.
/// </summary>
internal sealed record CheckoutComCustomer(
    string Id,
    IReadOnlyList<CheckoutComInstrument> Instruments,
    string? DefaultInstrumentId,
    string? ClientReference = null)
{
    /// <summary>Whether the customer's identifier is <paramref name="requestedId"/>.</summary>
    public bool IsFor(string requestedId) =>
        string.Equals(Id, requestedId, StringComparison.Ordinal);

    /// <summary>The payment instrument on the customer, or <see langword="null"/>.</summary>
    public CheckoutComInstrument? Find(string instrumentId) =>
        Instruments.FirstOrDefault(i => string.Equals(i.Id, instrumentId, StringComparison.Ordinal));
}

/// <summary>
/// A Checkout.com dispute: its identifier, its status and the payment it was raised against.
/// </summary>
internal sealed record CheckoutComDispute(string Id, string Status, string PaymentId);

/// <summary>
/// The dispute statuses under which the card network has taken the money back.
/// </summary>
internal static class CheckoutComDisputeStates
{
    private const string Lost = "lost";
    private const string Accepted = "accepted";
    private const string ArbitrationLost = "arbitration_lost";

    /// <summary>
    /// The comparison is exact and case-sensitive, so "Lost" is not a chargeback. A null status
    /// returns false.
    /// </summary>
    public static bool IsChargedBack(string? status) =>
        status is Lost or Accepted or ArbitrationLost;
}

/// <summary>
/// The hosts the Checkout.com API and pages are reached under.
/// </summary>
internal static class CheckoutComHosts
{
    /// <remarks>
    /// These constants are host names alone rather than URLs, because <see cref="Uri.Host"/> never
    /// carries a scheme.
    /// </remarks>
    private const string Domain = "checkout.com";
    /// <summary>
    /// The leading dot means only true subdomains match, so a host such as "notcheckout.com" does
    /// not end with this suffix.
    /// </summary>
    private const string SubdomainSuffix = ".checkout.com";
    private const string SandboxApiHost = "api.sandbox.checkout.com";
    private const string ProductionApiHost = "api.checkout.com";

    /// <summary>The longest account prefix accepted.</summary>
    private const int MaxAccountPrefixLength = 32;

    /// <summary>
    /// Whether <paramref name="prefix"/> is shaped like one of the account names Checkout.com
    /// issues - lower case letters and digits.
    /// </summary>
    /// <remarks>
    /// Because the account name becomes part of a host name that is POSTed to, a malformed value
    /// must be rejected rather than left to interpolation.
    /// </remarks>
    public static bool IsValidAccountPrefix(string prefix) =>
        prefix.Length is > 0 and <= MaxAccountPrefixLength && prefix.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c));

    /// <summary>
    /// The origin a Checkout.com API request should address, under the account prefix when one is
    /// supplied.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="accountPrefix"/> is malformed.</exception>
    /// <exception cref="ArgumentOutOfRangeException">There is no host for <paramref name="mode"/>.</exception>
    public static Uri ApiBaseAddress(Enums.CheckoutComMode mode, string? accountPrefix)
    {
        // The mode is resolved before the prefix is looked at, so an undefined mode throws
        // ArgumentOutOfRangeException even when the prefix is also malformed.
        var host = mode switch
        {
            Enums.CheckoutComMode.Sandbox => SandboxApiHost,
            Enums.CheckoutComMode.Production => ProductionApiHost,
            _ => throw CheckoutComModes.Undefined(mode),
        };

        // The shared endpoint is the same for every account name, so there is nothing to validate.
        if (accountPrefix is null)
        {
            return new Uri($"{Uri.UriSchemeHttps}://{host}");
        }

        // An empty string is not null, so it reaches this check and fails the length rule. An
        // empty prefix is rejected rather than treated as absent.
        if (!IsValidAccountPrefix(accountPrefix))
        {
            throw new ArgumentException(
                "The account prefix must be lower case letters and digits.",
                nameof(accountPrefix));
        }

        return new Uri($"{Uri.UriSchemeHttps}://{accountPrefix}.{host}");
    }

    /// <summary>
    /// Whether <paramref name="url"/> is an HTTPS URL on the Checkout.com domain or one of its
    /// subdomains.
    /// </summary>
    public static bool IsCheckoutHttpsUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && (uri.Host.Equals(Domain, StringComparison.OrdinalIgnoreCase)
                || uri.Host.EndsWith(SubdomainSuffix, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// A payment instrument saved on a Checkout.com customer, as far as what a saved-cards picker needs
/// to display one.
/// </summary>
internal sealed record CheckoutComInstrument(
    string Id,
    string? Scheme,
    string? Last4,
    int ExpiryMonth,
    int ExpiryYear);

/// <summary>
/// Hostpanel languages mapped onto the IETF language tags Checkout.com's <c>locale</c> field
/// accepts.
/// </summary>
internal static class CheckoutComLocales
{
    /// <summary>
    /// The Checkout.com locales, each keyed by the primary language tag we look up with, ignoring
    /// case.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ByLanguage =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ar"] = "ar",
            ["da"] = "da-DK",
            ["de"] = "de-DE",
            ["el"] = "el",
            ["en"] = "en-GB",
            ["es"] = "es-ES",
            ["fi"] = "fi-FI",
            ["fr"] = "fr-FR",
            ["hi"] = "hi-IN",
            ["id"] = "id-ID",
            ["it"] = "it-IT",
            ["ja"] = "ja-JP",
            ["ms"] = "ms-MY",
            ["nb"] = "nb-NO",
            ["nl"] = "nl-NL",
            ["pt"] = "pt-PT",
            ["sv"] = "sv-SE",
            ["th"] = "th-TH",
            ["vi"] = "vi-VN",
        };

    /// <summary>The Checkout.com locale for a Hostpanel language, or <see langword="null"/> if unmapped.</summary>
    public static string? FromLanguage(string? language) =>
        language is not null && ByLanguage.TryGetValue(language.Trim(), out var locale) ? locale : null;
}

/// <summary>
/// The names the deployment modes are written to the plugin configuration under, and helpers over
/// the <see cref="Enums.CheckoutComMode"/> values.
/// </summary>
internal static class CheckoutComModes
{
    public const string SandboxName = "sandbox";
    public const string ProductionName = "production";

    /// <summary>
    /// Every value listed here must also have a case in Name, or TryParse throws while looping
    /// instead of returning false.
    /// </summary>
    private static readonly Enums.CheckoutComMode[] Defined =
        [Enums.CheckoutComMode.Sandbox, Enums.CheckoutComMode.Production];

    /// <exception cref="ArgumentOutOfRangeException"><paramref name="mode"/> is an undefined value.</exception>
    public static string Name(Enums.CheckoutComMode mode) => mode switch
    {
        Enums.CheckoutComMode.Sandbox => SandboxName,
        Enums.CheckoutComMode.Production => ProductionName,
        _ => throw Undefined(mode),
    };

    /// <summary>The mode a configuration value names, ignoring case.</summary>
    public static bool TryParse(string name, out Enums.CheckoutComMode mode)
    {
        // Names come from Name rather than being repeated here, so parsing always accepts exactly
        // the strings that are written to configuration.
        foreach (var candidate in Defined)
        {
            if (string.Equals(name, Name(candidate), StringComparison.OrdinalIgnoreCase))
            {
                mode = candidate;
                return true;
            }
        }

        // When false is returned, the out value is only the enum's default and must not be used as
        // a mode.
        mode = default;
        return false;
    }

    /// <summary>The other deployment mode.</summary>
    public static Enums.CheckoutComMode Other(Enums.CheckoutComMode mode) => mode switch
    {
        Enums.CheckoutComMode.Sandbox => Enums.CheckoutComMode.Production,
        Enums.CheckoutComMode.Production => Enums.CheckoutComMode.Sandbox,
        _ => throw Undefined(mode),
    };

    /// <summary>The exception a switch on the mode breaks into when a value it is handling is undefined.</summary>
    public static ArgumentOutOfRangeException Undefined(Enums.CheckoutComMode mode) =>
        new(nameof(mode), mode, "Unknown Checkout.com mode.");
}

/// <summary>
/// The key a payment-page link is stored under for a Hostpanel order number.
/// </summary>
internal static class CheckoutComPageLinks
{
    /// <summary>The prefix every payment-page key carries.</summary>
    private const string Prefix = "page:";

    /// <summary>
    /// The key a payment-page URL is stored under for an order in a mode.
    /// </summary>
    /// <remarks>
    /// The mode is part of it so that a link stored under one mode is not found under the other.
    /// </remarks>
    /// <exception cref="ArgumentException"><paramref name="orderNumber"/> is blank.</exception>
    public static string StoreKey(Enums.CheckoutComMode mode, string orderNumber)
    {
        // A null, empty or whitespace order number throws here, so blank order numbers never share
        // one hashed key.
        ArgumentException.ThrowIfNullOrWhiteSpace(orderNumber);

        // The order number is hashed rather than embedded, because an order number may contain any
        // character, the colon included.
        var hash = Convert.ToBase64String(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(orderNumber)));

        // SHA-256 gives 32 bytes, which is 44 base64 characters ending in one '='. Trimming it and
        // swapping '+' and '/' leaves 43 URL-safe characters, so a sandbox key is 5 + 7 + 1 + 43 =
        // 56 characters long.
        return Prefix + CheckoutComModes.Name(mode) + ":" + hash.TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
