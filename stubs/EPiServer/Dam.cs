/*
 * Stand-in for the DAM core (EPiServer.Cms.WelcomeIntegration.Core), which is not served here.
 * AddDAMCore registers a resolver that keeps asset identities in memory: the same URL always gives
 * the same identity, and a new URL gets a new one only when the caller asks to create it.
 */
using EPiServer.Cms.WelcomeIntegration.Core;
using EPiServer.Core;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace EPiServer.Cms.WelcomeIntegration.Core
{
    public enum DAMAssetType
    {
        Image,
        Video,
        Asset
    }

    public record DAMMetadata(string? Title, DAMAssetType Type);

    public record DAMAssetIdentity(Guid ContentGuid, ContentReference ContentLink, Uri DAMAssetUri);

    public interface IDAMAssetIdentityResolver
    {
        DAMAssetIdentity? Get(Uri assetUri, string metadata, bool createIfMissing);
    }

    public class DAMAssetIdentityResolver : IDAMAssetIdentityResolver
    {
        private readonly Dictionary<Uri, DAMAssetIdentity> _identities = new();

        public DAMAssetIdentity? Get(Uri assetUri, string metadata, bool createIfMissing)
        {
            lock (_identities)
            {
                if (!_identities.TryGetValue(assetUri, out var identity) && createIfMissing)
                {
                    _identities[assetUri] = identity = new(Guid.NewGuid(), new(_identities.Count + 1), assetUri);
                }

                return identity;
            }
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class DAMServiceCollectionExtensions
    {
        public static IServiceCollection AddDAMCore(this IServiceCollection services)
        {
            services.TryAddSingleton<IDAMAssetIdentityResolver, DAMAssetIdentityResolver>();
            return services;
        }
    }
}
