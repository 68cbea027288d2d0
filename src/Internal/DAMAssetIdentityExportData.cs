/*
 * Shapes asset identities into plain XML serializable data for export packages, through implicit
 * conversions from the runtime identity and metadata types.
 */
using System;

namespace EPiServer.Cms.WelcomeIntegration.Core.Internal
{
    public class DAMAssetExportMetaData
    {
        public string Title { get; set; }
        public int Type { get; set; }

        public static implicit operator DAMAssetExportMetaData(DAMMetadata damMetadata)
        {
            if(damMetadata is not null)
            {
                return new DAMAssetExportMetaData
                {
                    Title = damMetadata.Title ?? "",
                    Type = damMetadata.Type.HasValue ? (int) damMetadata.Type.Value : 0
                };
            }

            return null;
        }
    }

    public class DAMAssetIdentityExportData
    {
        public string ContentGuid { get; set; }

        public string ContentLink { get; set; }

        public string DAMAssetUri { get; set; }

        public DAMAssetExportMetaData Metadata { get; set; }

        public static implicit operator DAMAssetIdentityExportData(DAMAssetIdentity damAssetIdentity)
        {
            return new DAMAssetIdentityExportData
            {
                ContentGuid = damAssetIdentity?.ContentGuid.ToString("N"),
                ContentLink = damAssetIdentity?.ContentLink.ToString(),
                DAMAssetUri = damAssetIdentity?.DAMAssetUri.ToString(),
                Metadata = damAssetIdentity?.Metadata
            };
        }
    }
}
