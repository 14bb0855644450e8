// Stands in for the Hostpanel plug-in SDK: the base class the host's payment gateways derive from.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

/// <summary>A payment gateway the host loads, with its own section of the host's configuration.</summary>
public abstract class PaymentGatewayBase
{
    private readonly string _pluginId;
    private readonly IConfiguration _configuration;

    protected PaymentGatewayBase(string pluginId, IConfiguration configuration, ILogger logger)
    {
        _pluginId = pluginId;
        _configuration = configuration;
    }

    /// <summary>A setting of this plug-in, read from its own section ("pluginId:key"); null when unset.</summary>
    protected string? GetConfig(string key) => _configuration[_pluginId + ":" + key];
}
