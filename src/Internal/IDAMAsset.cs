/*
 * Exposes an asset's library URL, which can be read and set.
 */
using System;

namespace EPiServer.Cms.WelcomeIntegration.Core.Internal
{
    public interface IDAMAsset
    {
        Uri DAMUrl { get; set; }
    }
}
