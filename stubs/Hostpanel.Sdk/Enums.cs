// Stands in for the Hostpanel plug-in SDK: the enums the host and its plug-ins share.
namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>Where a payment stands, as the host records it.</summary>
public enum GatewayPaymentState
{
    Pending,
    Paid,
    Failed,
    Free,
    ChargedBack,
}

/// <summary>How a plug-in's outgoing HTTP call failed.</summary>
public enum PluginHttpFault
{
    TimedOut,
    Unreachable,
    Oversized,
    RedirectedAway,
}
