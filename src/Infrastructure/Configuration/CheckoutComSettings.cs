using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Configuration;

/// <summary>
///     The plugin's stored payment settings, read and checked.
/// </summary>
internal sealed class CheckoutComSettings
{
    /// <summary>
    ///     The currency used while none is configured.
    /// </summary>
    private const string DefaultCurrency = "EUR";

    /// <summary>
    /// Every read goes through Optional, so values are trimmed and blank ones count as unset.
    /// </summary>
    private readonly Func<string, string?> _read;

    /// <param name="read">Reads a stored payment setting by its key, <c>null</c> when unset.</param>
    public CheckoutComSettings(Func<string, string?> read)
    {
        _read = read;
    }

    /// <summary>
    ///     The configured mode, sandbox while none is set.
    /// </summary>
    public CheckoutComMode Mode()
    {
        // An unset mode gives sandbox, so production is used only when it is set explicitly.
        var configured = Optional(CheckoutComConfigKeys.Mode);
        if (configured is null)
        {
            return CheckoutComMode.Sandbox;
        }

        // A mode that is set but not recognised throws rather than falling back to sandbox.
        return CheckoutComModes.TryParse(configured, out var mode)
            ? mode
            : throw Invalid(CheckoutComConfigKeys.Mode, "must be 'sandbox' or 'production'");
    }

    /// <summary>
    ///     The settlement currency as an ISO 4217 alpha code, euro while none is set.
    /// </summary>
    public string CurrencyAlpha()
    {
        // Not checked here; only Currency() rejects a code that FromAlpha does not know.
        return Optional(CheckoutComConfigKeys.Currency) ?? DefaultCurrency;
    }

    /// <summary>
    ///     The settlement currency, euro while none is set.
    /// </summary>
    public CheckoutComCurrency Currency()
    {
        var configured = CurrencyAlpha();
        return CheckoutComCurrencies.FromAlpha(configured)
               ?? throw Invalid(CheckoutComConfigKeys.Currency, "must name a currency this plugin charges in");
    }

    /// <summary>
    ///     True when the secret key of the mode is set and matches the mode, and any account prefix of the mode
    ///     is valid.
    /// </summary>
    /// <param name="mode">The mode whose key and prefix are checked.</param>
    public bool CanBuildClient(CheckoutComMode mode)
    {
        var secretKey = Optional(SecretKeySetting(mode));
        var prefix = Optional(AccountPrefixSetting(mode));
        // Makes the same checks as SecretKey and BaseAddress but answers false where they throw.
        // The null test comes first so Matches never gets a null key.
        return secretKey is not null
               && CheckoutComApiKeys.Matches(mode, secretKey)
               && (prefix is null || CheckoutComHosts.IsValidAccountPrefix(prefix));
    }

    /// <summary>
    ///     The secret API key of the selected mode.
    /// </summary>
    /// <exception cref="InvalidOperationException">If it is missing or does not match the mode.</exception>
    public string SecretKey(CheckoutComMode mode)
    {
        var setting = SecretKeySetting(mode);
        var key = Optional(setting) ?? throw Required(setting);
        if (!CheckoutComApiKeys.Matches(mode, key))
        {
            // A sandbox key also starts with 'sk_', so the production message names both: "must be
            // a secret key starting with 'sk_' and not 'sk_sbox_'".
            var other = mode is CheckoutComMode.Production
                ? $" and not '{CheckoutComApiKeys.Prefix(CheckoutComMode.Sandbox)}'"
                : string.Empty;
            throw Invalid(setting, $"must be a secret key starting with '{CheckoutComApiKeys.Prefix(mode)}'{other}");
        }

        return key;
    }

    /// <summary>
    ///     The webhook signing secret of the selected mode, null while none is saved.
    /// </summary>
    public string? WebhookSecret(CheckoutComMode mode)
    {
        var setting = mode switch
        {
            CheckoutComMode.Sandbox => CheckoutComConfigKeys.SandboxWebhookSecret,
            CheckoutComMode.Production => CheckoutComConfigKeys.ProductionWebhookSecret,
            _ => throw CheckoutComModes.Undefined(mode)
        };

        return Optional(setting);
    }

    /// <summary>
    ///     The API base address of the mode, on the account's own host when an account prefix is set.
    /// </summary>
    /// <exception cref="InvalidOperationException">If the account prefix is not valid.</exception>
    public Uri BaseAddress(CheckoutComMode mode)
    {
        var setting = AccountPrefixSetting(mode);
        var prefix = Optional(setting);
        // An unset prefix is allowed and passed on as null; only a set prefix that fails the check
        // throws.
        if (prefix is not null && !CheckoutComHosts.IsValidAccountPrefix(prefix))
        {
            throw Invalid(setting, "must be lower case letters and digits only");
        }

        return CheckoutComHosts.ApiBaseAddress(mode, prefix);
    }

    /// <summary>
    ///     The hosted page settings, read from the plugin's payment settings.
    /// </summary>
    /// <exception cref="InvalidOperationException">If a required setting is missing or a value does not parse.</exception>
    public CheckoutComPageSettings PageSettings()
    {
        var billingCountry = Optional(CheckoutComConfigKeys.BillingCountry);
        // Unlike the other settings, the billing country has no default.
        if (billingCountry is null)
        {
            throw Required(CheckoutComConfigKeys.BillingCountry);
        }

        if (!CheckoutComCountries.IsAlpha2(billingCountry))
        {
            throw Invalid(CheckoutComConfigKeys.BillingCountry, "must be a two letter country code");
        }

        var processingChannel = Optional(CheckoutComConfigKeys.ProcessingChannelId);
        if (processingChannel is not null && !CheckoutComProcessingChannels.IsValid(processingChannel))
        {
            throw Invalid(CheckoutComConfigKeys.ProcessingChannelId, "must be a processing channel id starting with 'pc_'");
        }

        return new CheckoutComPageSettings(
            billingCountry.ToUpperInvariant(),
            processingChannel,
            PaymentMethods(CheckoutComConfigKeys.AllowedPaymentMethods),
            PaymentMethods(CheckoutComConfigKeys.DisabledPaymentMethods));
    }

    private IReadOnlyList<string>? PaymentMethods(string setting)
    {
        // Unset methods reach the parser as null; a value it rejects throws with the setting's
        // name.
        return CheckoutComPaymentMethods.TryParse(Optional(setting), out var methods)
            ? methods
            : throw Invalid(setting, "must be lower case payment method ids separated by commas, such as 'card,ideal'");
    }

    /// <summary>
    ///     The setting which stores the secret API key of a mode.
    /// </summary>
    private static string SecretKeySetting(CheckoutComMode mode)
    {
        return mode switch
        {
            CheckoutComMode.Sandbox => CheckoutComConfigKeys.SandboxSecretKey,
            CheckoutComMode.Production => CheckoutComConfigKeys.ProductionSecretKey,
            _ => throw CheckoutComModes.Undefined(mode)
        };
    }

    /// <summary>
    ///     The setting which stores the account prefix of a mode.
    /// </summary>
    private static string AccountPrefixSetting(CheckoutComMode mode)
    {
        return mode switch
        {
            CheckoutComMode.Sandbox => CheckoutComConfigKeys.SandboxAccountPrefix,
            CheckoutComMode.Production => CheckoutComConfigKeys.ProductionAccountPrefix,
            _ => throw CheckoutComModes.Undefined(mode)
        };
    }

    /// <summary>
    /// Messages name the setting key, for example "Checkout.com: 'billing_country' setting is
    /// required."
    /// </summary>
    private static InvalidOperationException Required(string setting)
    {
        return new InvalidOperationException($"Checkout.com: '{setting}' setting is required.");
    }

    /// <summary>
    /// For example, Invalid("mode", "must be 'sandbox' or 'production'") gives "Checkout.com: the
    /// 'mode' setting must be 'sandbox' or 'production'."
    /// </summary>
    private static InvalidOperationException Invalid(string setting, string rule)
    {
        return new InvalidOperationException($"Checkout.com: the '{setting}' setting {rule}.");
    }

    private string? Optional(string key)
    {
        // Trimming first makes a whitespace-only value unset, so " " for currency gives "EUR", and
        // " sandbox " is read as "sandbox".
        var value = _read(key)?.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }
}
