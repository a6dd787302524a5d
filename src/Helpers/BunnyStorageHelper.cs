/*
 * Builds and caches one BunnyCDN storage client from the API key, storage zone and replication
 * region read through the component context under the plugin name. The static field is shared by
 * every caller, so asking for another zone replaces the cached client, and callers alternating
 * zones rebuild it each time.
 */
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Plugin.Object.Storage.Bunny.Extensions;
using BunnyCDN.Net.Storage;

namespace Dorravel.Workspace.Plugin.Object.Storage.Bunny.Helpers;

public static class BunnyStorageHelper
{
    private static BunnyCDNStorage? _bunnyCDNStorage;

    public static BunnyCDNStorage? GetStorage(string bucket, IComponentContext componentContext)
    {
        string pluginName = "HWS_PLUGIN_OBJECT_STORAGE_BUNNY";
        // The client is cached for the process and built anew when the zone asked for differs
        // from the cached client's zone. A blank bucket means the configured zone.
        string? storageZoneName = (string?)componentContext.GetConfig(
          pluginName,
          HWSConfiguration.Get().Plugin().BunnyObjectStorage().StorageZoneName
        );
        // Example: cached client on zone "a", blank bucket, configured zone "b", so the names
        // differ and a client for "b" is built.
        if (_bunnyCDNStorage == null || _bunnyCDNStorage.StorageZoneName != (!string.IsNullOrWhiteSpace(bucket) ? bucket : storageZoneName))
        {
            string? bunnyApiKey = (string?)componentContext.GetConfig(
              pluginName,
              HWSConfiguration.Get().Plugin().BunnyObjectStorage().ApiKey
            );
            string? mainReplicationRegion = (string?)componentContext.GetConfig(
              pluginName,
              HWSConfiguration.Get().Plugin().BunnyObjectStorage().MainReplicationRegion
            );

            // The configured zone is required even when a bucket is given; failing throws before
            // the cached client changes.
            if (string.IsNullOrEmpty(bunnyApiKey) || string.IsNullOrEmpty(storageZoneName))
            {
                throw new Exception("Missing Bunny credentials");
            }
            string bucketName = !string.IsNullOrWhiteSpace(bucket) ? bucket : storageZoneName;
            _bunnyCDNStorage = new BunnyCDNStorage(bucketName, bunnyApiKey, mainReplicationRegion, null);

        }
        // Not null here, since it was either already set or assigned just above.
        return _bunnyCDNStorage;
    }
}
