/*
 * Optional focal-point coordinates for an asset; either may be absent.
 */
namespace EPiServer.Cms.WelcomeIntegration.Core.Internal;

public class DamAssetFocalPoint
{
    public int? X { get; set; }
    public int? Y { get; set; }
}
