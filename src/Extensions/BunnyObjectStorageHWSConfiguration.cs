/*
 * Holds the configuration key names the Bunny object storage plugin passes to config lookup; each
 * field's value is a key name, not the setting itself.
 */
namespace Dorravel.Workspace.Plugin.Object.Storage.Bunny.Extensions;

public class BunnyObjectStorageHWSConfiguration
{
    public string MasterKey = "HWS_PLUGIN_OBJECT_STORAGE_BUNNY_MASTER_KEY";
    public string ApiKey = "HWS_PLUGIN_OBJECT_STORAGE_BUNNY_API_KEY";
    public string CdnUrl = "HWS_PLUGIN_OBJECT_STORAGE_BUNNY_CDN_URL";
    public string StorageZoneName = "HWS_PLUGIN_OBJECT_STORAGE_BUNNY_STORAGE_ZONE";
    public string MainReplicationRegion = "HWS_PLUGIN_OBJECT_STORAGE_BUNNY_MAIN_REPLICATION_REGION";
}
