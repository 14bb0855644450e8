using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;

/// <summary>
///     How a Checkout.com secret API key states the mode it belongs to.
/// </summary>
internal static class CheckoutComApiKeys
{
    private const string SandboxPrefix = "sk_sbox_";
    private const string ProductionPrefix = "sk_";

    /// <summary>
    ///     The beginning of the secret API key of a mode.
    /// </summary>
    public static string Prefix(CheckoutComMode mode)
    {
        return mode switch
        {
            CheckoutComMode.Sandbox => SandboxPrefix,
            CheckoutComMode.Production => ProductionPrefix,
            _ => throw CheckoutComModes.Undefined(mode)
        };
    }

    /// <summary>
    ///     True when the api key states the mode rather than the other.
    ///     A sandbox key also begins with the production prefix, so a production key must in addition not
    ///     begin with the sandbox prefix.
    /// </summary>
    public static bool Matches(CheckoutComMode mode, string key)
    {
        var prefix = Prefix(mode);
        // A key no longer than its prefix, such as "sk_" alone, is rejected.
        if (key.Length <= prefix.Length || !key.StartsWith(prefix, StringComparison.Ordinal))
        {
            return false;
        }

        // For example, "sk_sbox_abc" passes the first test for production and is rejected here;
        // for sandbox it is accepted.
        return mode == CheckoutComMode.Sandbox
               || !key.StartsWith(SandboxPrefix, StringComparison.Ordinal);
    }
}
