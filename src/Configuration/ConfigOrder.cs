/*
 * Builds setting descriptions tagged with a sort order for a settings screen. First tags with 1000
 * and Last with -1000, so an Order-based sort puts them at opposite ends from entries left unset.
 */
using BepInEx.Configuration;
using ChestDecor.Core;
using KydlCore.Common;

namespace ChestDecor.Configuration;

/// <summary>
/// Passed as the description's tag object. Order is nullable, so leaving it unset means no explicit
/// order.
/// </summary>
internal sealed class ConfigurationManagerAttributes
{
    internal int? Order;
}

internal static class ConfigOrder
{
    internal const int FirstOrder = 1000;
    internal const int LastOrder = -1000;

    internal static ConfigDescription First(string description)
    {
        if (RuleLog.IsOn()) ModLog.Verbose("ConfigOrder.First(description=" + description + ")");
        var returnValue = new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = FirstOrder });
        if (RuleLog.IsOn()) ModLog.Verbose($"ConfigOrder.First: returns {returnValue}");
        return returnValue;
    }

    internal static ConfigDescription Last(string description)
    {
        if (RuleLog.IsOn()) ModLog.Verbose("ConfigOrder.Last(description=" + description + ")");
        var returnValue = new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = LastOrder });
        if (RuleLog.IsOn()) ModLog.Verbose($"ConfigOrder.Last: returns {returnValue}");
        return returnValue;
    }
}
