/*
 * Stores and removes asset information for content. Saving works by content reference, optionally
 * with an original asset id, or by content guid; deleting works by reference or by a set of guids.
 * DeleteByAssetId returns the removed references grouped by guid and can pass that result to a
 * callback.
 */
using System;
using System.Collections.Generic;
using EPiServer.Core;

namespace EPiServer.Cms.WelcomeIntegration.Core.Internal
{
    public interface IDAMAssetService
    {
        void SaveDamAssetInfo(ContentReference contentReference, DamAssetInfoBase damAssetInfo);

        void SaveDamAssetInfo(ContentReference contentReference, DamAssetInfoBase damAssetInfo, string originalAssetId);

        void SaveDamAssetInfo(Guid contentGuid, DamAssetInfoBase damAssetInfo);

        void Delete(ContentReference contentReference);

        void Delete(IEnumerable<Guid> contentGuids);

        IEnumerable<SoftLink> GetDamSoftLinks(ContentReference contentReference);

        IReadOnlyDictionary<Guid, IReadOnlyList<ContentReference>> DeleteByAssetId(Guid assetId, Action<IReadOnlyDictionary<Guid, IReadOnlyList<ContentReference>>> onDeleted = null);
    }
}
