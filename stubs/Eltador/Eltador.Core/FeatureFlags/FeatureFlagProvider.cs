// Stand-in for the product's feature-flag service (Eltador.FeatureFlags.FeatureFlagProvider); the plug-in only registers it.
namespace Eltador.FeatureFlags;

public class FeatureFlagProvider : IFeatureFlagProvider
{
}
