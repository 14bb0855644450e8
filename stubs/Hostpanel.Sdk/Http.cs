// Stands in for the Hostpanel plug-in SDK: the host's guarded HTTP calls for plug-ins.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>A plug-in's HTTP call failed in one of the ways the host names.</summary>
public sealed class PluginHttpException(PluginHttpFault fault, Exception? inner = null)
    : Exception($"The plug-in's HTTP call failed: {fault}.", inner)
{
    public PluginHttpFault Fault { get; } = fault;
}

/// <summary>Sends a plug-in's HTTP calls within a time, from the host it was sent to, and reads answers within a size.</summary>
public sealed class PluginHttp(TimeProvider time)
{
    /// <summary>Sends the request; the caller's own cancellation stays a cancellation.</summary>
    /// <exception cref="PluginHttpException">TimedOut when the time runs out, Unreachable when the call cannot be made.</exception>
    public async Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request, TimeSpan timeout, CancellationToken ct)
    {
        using var timer = new CancellationTokenSource(timeout, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timer.Token);
        try
        {
            return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested && timer.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.TimedOut, ex);
        }
        catch (HttpRequestException ex)
        {
            throw new PluginHttpException(PluginHttpFault.Unreachable, ex);
        }
    }

    /// <exception cref="PluginHttpException">RedirectedAway when the answer came from another host than the one called.</exception>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri address)
    {
        var final = response.RequestMessage?.RequestUri;
        if (final is null || !string.Equals(final.Host, address.Host, StringComparison.OrdinalIgnoreCase))
        {
            throw new PluginHttpException(PluginHttpFault.RedirectedAway);
        }
    }

    /// <summary>Reads the body within the time.</summary>
    /// <exception cref="PluginHttpException">Oversized past the byte limit, TimedOut or Unreachable as in SendAsync.</exception>
    public async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, int maxBytes, TimeSpan timeout, CancellationToken ct)
    {
        if (response.Content.Headers.ContentLength > maxBytes)
        {
            throw new PluginHttpException(PluginHttpFault.Oversized);
        }

        using var timer = new CancellationTokenSource(timeout, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timer.Token);
        try
        {
            await using var body = await response.Content.ReadAsStreamAsync(linked.Token);
            using var kept = new MemoryStream();
            var chunk = new byte[81920];
            int read;
            while ((read = await body.ReadAsync(chunk, linked.Token)) > 0)
            {
                if (kept.Length + read > maxBytes)
                {
                    throw new PluginHttpException(PluginHttpFault.Oversized);
                }

                kept.Write(chunk, 0, read);
            }

            return kept.ToArray();
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested && timer.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.TimedOut, ex);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            throw new PluginHttpException(PluginHttpFault.Unreachable, ex);
        }
    }
}
