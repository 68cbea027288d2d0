/*
 * One rendition of an asset, with its id, name, pixel size and address.
 */
namespace EPiServer.Cms.WelcomeIntegration.Core.Internal;

public class DamAssetRenditionBase
{
    public string Id { get; set; }
    public string Name { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public string Url { get; set; }
}
