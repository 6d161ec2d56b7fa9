// Stand-in for the product's feature-flag service (Eltador.FeatureFlags.IFeatureFlagProvider); the plug-in only registers it.
namespace Eltador.FeatureFlags;

public interface IFeatureFlagProvider
{
}
