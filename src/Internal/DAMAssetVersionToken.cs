/*
 * Derives a token that changes with the asset. It is the trimmed, URL-escaped VersionId, or else
 * the first 8 bytes of the URL's SHA-256 as 16 lowercase hex characters, and null when neither is
 * present.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace EPiServer.Cms.WelcomeIntegration.Core.Internal;

internal static class DAMAssetVersionToken
{
    public static string? Get(DamAssetInfoBase? assetInfo)
    {
        if (assetInfo == null)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(assetInfo.VersionId))
        {
            return Uri.EscapeDataString(assetInfo.VersionId.Trim());
        }

        return string.IsNullOrWhiteSpace(assetInfo.Url)
            ? null
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(assetInfo.Url)), 0, 8).ToLowerInvariant();
    }
}
