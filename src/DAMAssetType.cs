/*
 * Lists the kinds of assets; export data stores these as integers.
 */
namespace EPiServer.Cms.WelcomeIntegration.Core
{
    public enum DAMAssetType
    {
        /// <summary>
        /// Read casts the stored integer straight back, so reordering these values changes how
        /// existing packages import.
        /// </summary>
        Image,
        Video,
        RawFile,
    }
}
