/*
 * Signals a decision that will not succeed on retry. The message arrives ready for the admin, and
 * the kind, visible only inside the plugin, records which rule refused.
 */
namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Exceptions;

using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain.Enums;

/// <summary>
/// Raised for any decision worth refusing: a misconfiguration, a failed check, a refund
/// that would be too much. One type covering them keeps the admin's reading consistent
/// wherever the refusal came from.
/// </summary>
public sealed class CheckoutComRefusalException : Exception
{
    /// <summary>Create a refusal of a known kind, with the ready admin message.</summary>
    internal CheckoutComRefusalException(CheckoutComRefusalKind kind, string message)
        : base(message)
    {
        this.Kind = kind;
    }

    /// <summary>Which standing rule led to the refusal.</summary>
    internal CheckoutComRefusalKind Kind { get; }
}
