/*
 * Plugs the colours feature into the KydlCore feature host: IsEnabled needs both the global switch
 * and the colours setting, and Start and Stop only set the static Running flag and report success.
 */
using ChestDecor.Configuration;
using ChestDecor.Core;
using KydlCore.Common;

namespace ChestDecor.Features.Colours.Infrastructure
{
  // Owns recolouring a chest a player has decorated: the per-material tinting that lets each part take its
  // own colour, and the splitting of a multi-part material into islands of one UV that can be recoloured
  // separately.
  internal sealed class ColoursFeature : KydlCore.Core.IFeature
  {
    internal const string FeatureId = "colours";

    // Owns this feature's runtime state - Running says whether its architecture executes. Whether it
    // applies at all is settled in IsEnabled.
    internal static bool Running { get; private set; }

    public bool IsEnabled()
    {
      // Both settings must be on; turning either one off disables the feature.
      var enabled = ModSettings.On && ModSettings.ColoursEnable.Value;
      if (RuleLog.IsOn()) ModLog.Every("ColoursFeature.IsEnabled:17", RuleLog.StatusSeconds, $"ColoursFeature.IsEnabled: returns {enabled}");
      return enabled;
    }

    // Only the architecture phase belongs here; applying to an object is the coordinator's job, because it
    // happens at build time rather than while the engine is bringing the feature up.
    public bool Start()
    {
      Running = true;
      ModLog.Verbose($"ColoursFeature: started (running={Running})");
      // Nothing in Start can fail, so it always reports true.
      return Running;
    }

    public bool Stop()
    {
      Running = false;
      ModLog.Verbose($"ColoursFeature: stopped (running={Running})");
      // Returns true once Running has been cleared, so Stop also always reports success.
      return !Running;
    }

    public string Id => FeatureId;
  }
}
