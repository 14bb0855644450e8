using System.Text.Json;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Domain;
using Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Dtos;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure;

/// <inheritdoc cref="ICheckoutComWebhookReader" />
internal sealed class CheckoutComWebhookReader : ICheckoutComWebhookReader
{
    /// <summary>
    /// These are default options, so property names match case-sensitively unless the wire types
    /// say otherwise.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new();

    /// <inheritdoc />
    public CheckoutComWebhookEvent? Read(ReadOnlySpan<byte> body)
    {
        try
        {
            // A body that is the JSON literal null also yields no event.
            return JsonSerializer.Deserialize<CheckoutComWebhookWire>(body, JsonOptions)?.ToDomain();
        }
        catch (JsonException)
        {
            // Not JSON at all, so there is no event to reconcile.
            return null;
        }
    }
}
