// Stands in for the Hostpanel plug-in SDK: calls the host routes to a plug-in, such as webhooks.
namespace Hostpanel.Sdk.Plugins.Endpoints;

/// <summary>A plug-in that answers calls the host routes to it.</summary>
public interface IPluginEndpoints
{
    Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct);
}

/// <summary>A call routed to a plug-in: its headers, looked up without regard to case, and its body.</summary>
public sealed class PluginCall(IEnumerable<KeyValuePair<string, string>> headers, ReadOnlyMemory<byte> body)
{
    public IReadOnlyDictionary<string, string> Headers { get; } =
        new Dictionary<string, string>(headers, StringComparer.OrdinalIgnoreCase);

    public ReadOnlyMemory<byte> Body { get; } = body;
}

/// <summary>The plug-in's answer; PaymentId names a payment the host should read again through GetStatusAsync.</summary>
public sealed record PluginReply(int StatusCode, string? PaymentId);
