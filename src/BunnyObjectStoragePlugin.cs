/*
 * Connects the workspace's object-storage provider interface to Bunny storage zones, treating each
 * bucket as a storage zone. Settings (API key, CDN URL, zone name, main replication region and
 * master key) are read and written through the injected component context under the plugin code;
 * Load reports whether four of them are set, TestConfiguration probes the storage API with a
 * proposed set, and SaveConfiguration stores the non-blank ones. Zone-level operations call the
 * account API with the master key, and BucketExists, CreateBucket and DeleteBucket each consult
 * ListBuckets first. Object operations get a storage client from BunnyStorageHelper.GetStorage and
 * address objects as "/zone/key". Each bucket and object operation catches exceptions and returns
 * them as error APIResults instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Providers.Object.Storage;
using Dorravel.Workspace.Plugin.Object.Storage.Bunny.Extensions;
using Dorravel.Workspace.Plugin.Object.Storage.Bunny.Helpers;
using Dorravel.Workspace.Plugin.Object.Storage.Bunny.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BunnyCDN.Net.Storage;
using BunnyCDN.Net.Storage.Models;
using Dorravel.Workspace.Abstractions;


namespace Dorravel.Workspace.Plugin.Object.Storage.Bunny;

public class BunnyObjectStoragePlugin : DorravelWorkspacePluginBase, IObjectStorageProviderPlugin
{
    public IHttpContextAccessor _httpContextAccessor;
    public ILogger<BunnyObjectStoragePlugin> _logger;
    /// <summary>
    /// Every configuration read and write goes through this context; the constructor rejects null,
    /// so later calls may rely on it.
    /// </summary>
    private readonly IComponentContext _componentContext;
    /// <summary>
    /// This code is the scope passed to every GetConfig and SetConfig call, so changing it changes
    /// where all of the plugin's settings are stored and looked up.
    /// </summary>
    public override string GetCode() => "HWS_PLUGIN_OBJECT_STORAGE_BUNNY";
    public override string GetProvider() => "HWS_PROVIDER_OBJECT_STORAGE";
    // Base URLs of the account and storage APIs, read from the environment at each call.
    public static string ApiUrl => Environment.GetEnvironmentVariable("BUNNY_API_URL") ?? "https://api.bunny.net";
    /// <summary>
    /// Only TestConfiguration uses this URL; zone management uses ApiUrl, and object operations go
    /// through the storage client from BunnyStorageHelper.
    /// </summary>
    public static string StorageUrl => Environment.GetEnvironmentVariable("BUNNY_STORAGE_URL") ?? "https://storage.bunnycdn.com";
    /// <summary>
    /// Only the API key, CDN URL, zone name and region are checked here. A missing master key still
    /// leaves Status as loaded, but the zone-level methods then return DATA_NOT_VALID.
    /// </summary>
    public override void Load()
    {
        // Status starts true and any blank value turns it false; all four checks run even after
        // one fails, and no message says which value is missing.
        var status = true;
        // The explicit cast throws if the stored value is an object that is not a string; a null
        // value passes through and counts as blank.
        var apiKey = (string)_componentContext.GetConfig(GetCode(), HWSConfiguration.Get().Plugin().BunnyObjectStorage().ApiKey);
        if (string.IsNullOrWhiteSpace(apiKey))
            status = false;
        var cdnUrl = (string)_componentContext.GetConfig(GetCode(), HWSConfiguration.Get().Plugin().BunnyObjectStorage().CdnUrl);
        if (string.IsNullOrWhiteSpace(cdnUrl))
            status = false;
        var storageZoneName = (string)_componentContext.GetConfig(GetCode(), HWSConfiguration.Get().Plugin().BunnyObjectStorage().StorageZoneName);
        if (string.IsNullOrWhiteSpace(storageZoneName))
            status = false;
        var mainReplicationRegion = (string)_componentContext.GetConfig(GetCode(), HWSConfiguration.Get().Plugin().BunnyObjectStorage().MainReplicationRegion);
        if (string.IsNullOrWhiteSpace(mainReplicationRegion))
            status = false;
        Status = status
            ? SuccessCodes.Get().DorravelWorkspace().COMPONENT_LOADED.GetAPIResult()
            : ErrorCodes.Get().ComponentError().COMPONENT_NOT_LOADED.GetAPIResult();
    }
    /// <summary>
    /// Validates the dictionary passed in, not the stored settings, so it can check values before
    /// SaveConfiguration writes them.
    /// </summary>
    public override async Task<APIResult> TestConfiguration(Dictionary<string, object> configs)
    {
        try
        {
            // A null dictionary is treated as empty, which leads to the skip branch below and a
            // success result.
            if (configs == null) configs = new Dictionary<string, object>();
            var apiKeyKey = HWSConfiguration.Get().Plugin().BunnyObjectStorage().ApiKey;
            var cdnUrlKey = HWSConfiguration.Get().Plugin().BunnyObjectStorage().CdnUrl;
            var storageZoneNameKey = HWSConfiguration.Get().Plugin().BunnyObjectStorage().StorageZoneName;
            var regionKey = HWSConfiguration.Get().Plugin().BunnyObjectStorage().MainReplicationRegion;

            var apiKey = configs.GetValueOrDefault(apiKeyKey)?.ToString();
            var cdnUrl = configs.GetValueOrDefault(cdnUrlKey)?.ToString();
            var storageZone = configs.GetValueOrDefault(storageZoneNameKey)?.ToString();
            var region = configs.GetValueOrDefault(regionKey)?.ToString();

            // If no config is provided, allow save (user setup mode)
            var hasAny =
                !string.IsNullOrWhiteSpace(apiKey) ||
                !string.IsNullOrWhiteSpace(cdnUrl) ||
                !string.IsNullOrWhiteSpace(storageZone);

            // The region is not part of this test, so a dictionary holding only a region, or only
            // whitespace values, still skips validation and succeeds.
            if (!hasAny)
            {
                Console.WriteLine("[BUNNY TEST] No config provided → skipping validation");
                return SuccessCodes.Get()
                    .Core()
                    .CONFIGURATION_VALIDATION_SUCCESS
                    .GetAPIResult("Bunny config not provided, skipping test");
            }

            // Validation only when user is actually trying to save config

            if (string.IsNullOrWhiteSpace(apiKey))
                return ErrorCodes.Get().Core().INVALID_CONFIGURATION
                    .GetAPIResult("ApiKey missing");

            // Checks run in the order API key, zone name, CDN URL, and only the first missing
            // value is reported.
            if (string.IsNullOrWhiteSpace(storageZone))
                return ErrorCodes.Get().Core().INVALID_CONFIGURATION
                    .GetAPIResult("StorageZoneName missing");

            if (string.IsNullOrWhiteSpace(cdnUrl))
                return ErrorCodes.Get().Core().INVALID_CONFIGURATION
                    .GetAPIResult("CDN URL missing");

            try
            {
                // A new client is created per call and disposed when the inner try ends.
                using var client = new HttpClient();
                // The zone's API key is sent as the AccessKey header; the master key is not used
                // for this probe.
                client.DefaultRequestHeaders.Add("AccessKey", apiKey);

                var url = $"{StorageUrl}/{storageZone}/";
                var response = await client.GetAsync(url);

                // Any non-success status, such as 401 for a wrong key, becomes
                // INVALID_CONFIGURATION carrying the status code and the response body.
                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();

                    return ErrorCodes.Get().Core().INVALID_CONFIGURATION
                        .GetAPIResult($"Bunny API error: {response.StatusCode} - {error}");
                }

                return SuccessCodes.Get()
                    .Core()
                    .CONFIGURATION_VALIDATION_SUCCESS
                    .GetAPIResult();
            }
            catch (Exception ex)
            {
                // Covers transport failures such as an unresolvable host or a malformed URL built
                // from the zone name.
                return ErrorCodes.Get().Core().INVALID_CONFIGURATION
                    .GetAPIResult("Bunny connection failed: " + ex.Message);
            }
        }
        catch (Exception ex)
        {
            // The outer catch covers failures before the request, such as the configuration key
            // lookups.
            return ErrorCodes.Get().Core().INVALID_CONFIGURATION
                .GetAPIResult(ex.Message);
        }
    }

        /// <summary>
        /// Each value is written only when it is present and non-blank, so a missing or blank entry
        /// leaves the previously stored setting unchanged and no setting can be cleared through
        /// this method. Values are stored as their ToString form, and nothing is tested here.
        /// </summary>
        public override APIResult SaveConfiguration(Dictionary<string, object> configs)
{
    var code = GetCode();

    if (configs == null) configs = new Dictionary<string, object>();

    var apiKeyKey = HWSConfiguration.Get().Plugin().BunnyObjectStorage().ApiKey;
    var cdnUrlKey = HWSConfiguration.Get().Plugin().BunnyObjectStorage().CdnUrl;
    var storageZoneNameKey = HWSConfiguration.Get().Plugin().BunnyObjectStorage().StorageZoneName;
    var mainReplicationRegionKey = HWSConfiguration.Get().Plugin().BunnyObjectStorage().MainReplicationRegion;
    var masterKeyKey = HWSConfiguration.Get().Plugin().BunnyObjectStorage().MasterKey;

    if (configs.GetValueOrDefault(apiKeyKey)?.ToString() is string apiKey && !string.IsNullOrWhiteSpace(apiKey))
    {
        _componentContext.SetConfig(code, apiKeyKey, apiKey);
    }

    if (configs.GetValueOrDefault(cdnUrlKey)?.ToString() is string cdnUrl && !string.IsNullOrWhiteSpace(cdnUrl))
    {
        _componentContext.SetConfig(code, cdnUrlKey, cdnUrl);
    }

    if (configs.GetValueOrDefault(storageZoneNameKey)?.ToString() is string storageZoneName && !string.IsNullOrWhiteSpace(storageZoneName))
    {
        _componentContext.SetConfig(code, storageZoneNameKey, storageZoneName);
    }

    if (configs.GetValueOrDefault(mainReplicationRegionKey)?.ToString() is string mainReplicationRegion && !string.IsNullOrWhiteSpace(mainReplicationRegion))
    {
        _componentContext.SetConfig(code, mainReplicationRegionKey, mainReplicationRegion);
    }

    // The master key is saved here but is not checked by Load or TestConfiguration; only the
    // zone-level methods read it.
    if (configs.GetValueOrDefault(masterKeyKey)?.ToString() is string masterKey && !string.IsNullOrWhiteSpace(masterKey))
    {
        _componentContext.SetConfig(code, masterKeyKey, masterKey);
    }

    return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
}

    /// <summary>
    /// Returns COMPONENT_INSTALLED for every phase.
    /// </summary>
    public override async Task<APIResult> Install(HWSInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user)
    {
        try
        {

            return SuccessCodes.Get().DorravelWorkspace().COMPONENT_INSTALLED.GetAPIResult();
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    public override async Task<APIResult> UnInstall(HWSUnInstallationPhase phase, IComponentContext componentContext)
    {
        try
        {
            return SuccessCodes.Get().DorravelWorkspace().COMPONENT_UNINSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Only the component context is required; the accessor and logger are stored as given, and the
    /// logger is used in Install's error path.
    /// </summary>
    public BunnyObjectStoragePlugin(IComponentContext componentContext, IHttpContextAccessor httpContextAccessor, ILogger<BunnyObjectStoragePlugin> logger)
    {
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in BunnyObjectStoragePlugin");
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
    }
    /// <summary>
    /// Depends on ListBuckets, so it needs the master key, and a failed listing result is returned
    /// unchanged instead of BUCKET_NOT_FOUND.
    /// </summary>
    public async Task<APIResult> BucketExists(string bucket)
    {
        try
        {
            var listResult = await ListBuckets();
            if (!listResult.Success)
            {
                return listResult;
            }

            // If Data is not a List<string>, the empty fallback makes every name report
            // BUCKET_NOT_FOUND.
            var bucketList = listResult.Data as List<string> ?? new List<string>();
            // Comparison ignores case, so "Media" matches a zone named "media".
            bool exists = bucketList.Any(b => b.Equals(bucket, StringComparison.OrdinalIgnoreCase));

            return exists
                ? ObjectStorageSuccessCodeExtension.Get().ObjectStorage().BUCKETS_EXISTS.GetAPIResult(bucket)
                : ObjectStorageErrorCodesExtension.Get().ObjectStorage().BUCKET_NOT_FOUND.GetAPIResult(bucket);
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Unhandled exception: " + ex.Message);
        }
    }

    public async Task<APIResult> ListBuckets()
    {
        try
        {
            // The master key is trimmed, so surrounding whitespace in the stored value does not
            // reach the header; null or empty stops before any request.
            string bunnyMasterKey = ((string)_componentContext.GetConfig(GetCode(), HWSConfiguration.Get().Plugin().BunnyObjectStorage().MasterKey))?.Trim();
            if (string.IsNullOrEmpty(bunnyMasterKey))
            {
                return ObjectStorageErrorCodesExtension.Get().ObjectStorage().DATA_NOT_VALID.GetAPIResult($"Missing Bunny Master key.Please add it in you config to get list buckets");
            }

            using var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Add("AccessKey", bunnyMasterKey);

            // Lists every storage zone on the account that the master key can see.
            var response = await httpClient.GetAsync($"{ApiUrl}/storagezone");
            if (!response.IsSuccessStatusCode)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Bunny API error: {response.StatusCode} {await response.Content.ReadAsStringAsync()}");
            }
            var content = await response.Content.ReadAsStringAsync();
            // Case-insensitive matching lets JSON property names in any casing fill
            // BunnyStorageZone.
            var storageZones = JsonSerializer.Deserialize<List<BunnyStorageZone>>(content,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
            // An account without zones is a failure (CANNOT_LOAD_LIST), not an empty success.
            // BucketExists passes this failure on, CreateBucket goes ahead with creation, and
            // DeleteBucket turns it into DATA_NOT_VALID.
            if (storageZones == null || storageZones.Count == 0)
            {
                return ObjectStorageErrorCodesExtension.Get().ObjectStorage().CANNOT_LOAD_LIST.GetAPIResult("No storage zones found");
            }
            // Only zone names are returned; callers compare buckets against these names.
            var zoneNames = storageZones.Select(z => z.Name).ToList();

            return ObjectStorageSuccessCodeExtension.Get().ObjectStorage().LIST_LOADED_SUCCESSFULLY.GetAPIResult(data: zoneNames);


        }
        catch (DorravelWorkspaceException e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }


    public async Task<APIResult> CreateBucket(string bucket)
    {
        try
        {
            // The region is read without a blank check; whatever is stored is sent as both the
            // main and the replication region.
            string bunnyMainReplicationRegion = (string)_componentContext.GetConfig(GetCode(), HWSConfiguration.Get().Plugin().BunnyObjectStorage().MainReplicationRegion);
            var bunnyMasterKey = (string)_componentContext.GetConfig(GetCode(), HWSConfiguration.Get().Plugin().BunnyObjectStorage().MasterKey);

            if (string.IsNullOrEmpty(bunnyMasterKey))
            {
                return ObjectStorageErrorCodesExtension.Get().ObjectStorage().DATA_NOT_VALID.GetAPIResult("Missing Bunny Master key. Please add it in your config to create storage zone");
            }

            // The duplicate check runs only when the listing succeeds, so with no zones yet, or a
            // listing error, creation goes ahead and the API decides.
            var listResult = await ListBuckets();
            if (listResult.Success)
            {
                var existingZones = listResult.Data as List<string> ?? new List<string>();
                if (existingZones.Any(z => z.Equals(bucket, StringComparison.OrdinalIgnoreCase)))
                {
                    return ObjectStorageErrorCodesExtension.Get().ObjectStorage().BUCKET_ALREADY_EXISTS.GetAPIResult("Bucket '" + bucket + "' already exists.");
                }
            }

            using var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Add("AccessKey", bunnyMasterKey);
            // Serialized with default options, the keys stay PascalCase:
            // {"Name":…,"Region":…,"ReplicationRegions":…}, with the same region string in both
            // region fields.
            var payload = new
            {
                Name = bucket,
                Region = bunnyMainReplicationRegion,
                ReplicationRegions = bunnyMainReplicationRegion
            };

            var json = JsonSerializer.Serialize(payload);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await httpClient.PostAsync($"{ApiUrl}/storagezone", content);

            if (!response.IsSuccessStatusCode)
            {
                var errorMsg = await response.Content.ReadAsStringAsync();
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to create storage zone. Status: {response.StatusCode}, Response: {errorMsg}");
            }

            // The success data is a message string, not the created zone.
            return ObjectStorageSuccessCodeExtension.Get().ObjectStorage().BUCKET_CREATED.GetAPIResult(data: $"Storage zone '{bucket}' created successfully.");


        }
        catch (DorravelWorkspaceException ex)
        {
            return ObjectStorageErrorCodesExtension.Get().ObjectStorage().BUCKET_CREATION_FAILED.GetAPIResult(ex.Message);
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Unhandled exception: " + ex.Message);
        }
    }

    /// <summary>
    /// Unlike CreateBucket, a failed listing here stops the operation, so a zone is deleted only
    /// after it has been seen in the account listing.
    /// </summary>
    public async Task<APIResult> DeleteBucket(string bucket)
    {
        try
        {
            string bunnyMasterKey = ((string)_componentContext.GetConfig(GetCode(), HWSConfiguration.Get().Plugin().BunnyObjectStorage().MasterKey))?.Trim();
            if (string.IsNullOrEmpty(bunnyMasterKey))
            {
                return ObjectStorageErrorCodesExtension.Get().ObjectStorage().DATA_NOT_VALID.GetAPIResult("Missing Bunny Master key. Please add it in your config to create storage zone");
            }


            var listResult = await ListBuckets();
            if (!listResult.Success) return ObjectStorageErrorCodesExtension.Get().ObjectStorage().DATA_NOT_VALID.GetAPIResult("Cannot verify storage zones: " + listResult.Message);

            var existingZones = listResult.Data as List<string> ?? new List<string>();
            // The name check ignores case, but the DELETE below sends the bucket exactly as the
            // caller passed it.
            if (!existingZones.Any(z => z.Equals(bucket, StringComparison.OrdinalIgnoreCase))) return ObjectStorageErrorCodesExtension.Get().ObjectStorage().DATA_NOT_VALID.GetAPIResult("Bucket '" + bucket + "' does not exist.");

            using var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Add("AccessKey", bunnyMasterKey);

            // The bucket name is used directly as the path segment identifying the zone.
            var response = await httpClient.DeleteAsync($"{ApiUrl}/storagezone/{bucket}");

            if (!response.IsSuccessStatusCode)
            {
                var errorMsg = await response.Content.ReadAsStringAsync();
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to delete storage zone. Status: {response.StatusCode}, Response: {errorMsg}");

            }
            return ObjectStorageSuccessCodeExtension.Get().ObjectStorage().BUCKETS_DELETED.GetAPIResult(data: $"Bucket '{bucket}' deleted successfully.");

        }
        catch (DorravelWorkspaceException ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Error: {ex.Message}");
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Unhandled exception: " + ex.Message);
        }
    }

    /// <summary>
    /// Lists "/" + folderPath, deletes each file at "folderPath/name" and recurses into subfolders;
    /// folder entries themselves are never deleted, only the files under them.
    /// </summary>
    private static async Task DeleteFolderRecursive(BunnyCDNStorage storage, string folderPath)
    {
        List<StorageObject> items = await storage.GetStorageObjectsAsync("/" + folderPath);
        foreach (var item in items)

        {
            string itemPath = $"{folderPath}/{item.ObjectName}";

            if (item.IsDirectory)
            {
                await DeleteFolderRecursive(storage, itemPath);
            }
            else
            {
                await storage.DeleteObjectAsync(itemPath);
            }
        }
    }
    /// <summary>
    /// The object is read as "/zone/key", with the zone taken from the storage client that
    /// GetStorage returns for the bucket.
    /// </summary>
    public async Task<APIResult> DownloadObject(string bucket, string key)
    {
        try
        {
            if (string.IsNullOrEmpty(key))
            {
                return ObjectStorageErrorCodesExtension.Get().ObjectStorage().DATA_NOT_VALID.GetAPIResult("Key");
            }
            var bunnyStorage = BunnyStorageHelper.GetStorage(bucket, _componentContext);
            // The key is appended exactly as given, with no trimming of slashes.
            var fullPath = "/" + bunnyStorage.StorageZoneName + "/" + key;
            // The library downloads to a file, so the bytes pass through a temp file that is
            // deleted once read, or when the download throws.
            var tempFilePath = Path.GetTempFileName();
            byte[] bytes;
            try
            {
                await bunnyStorage.DownloadObjectAsync(fullPath, tempFilePath);
                bytes = await File.ReadAllBytesAsync(tempFilePath);
            }
            finally
            {
                File.Delete(tempFilePath);
            }
            // A zero-length download is reported as OBJECT_NOT_FOUND, so an empty object can never
            // be downloaded successfully.
            if (bytes == null || bytes.Length == 0)
            {
                return ObjectStorageErrorCodesExtension.Get().ObjectStorage().OBJECT_NOT_FOUND.GetAPIResult("The document '" + key + "' is not found");
            }
            // The whole object is held in memory as one byte array in the result.
            return ObjectStorageSuccessCodeExtension.Get().ObjectStorage().OBJECT_DOWNLOADED.GetAPIResult(bytes);

        }
        catch (DorravelWorkspaceException e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    /// <summary>
    /// A stream takes precedence over a path; with neither given, the call fails with
    /// DATA_NOT_VALID. The public URL returned is built from the CDN URL, not taken from the upload
    /// response.
    /// </summary>
    public async Task<APIResult> UploadObject(string bucket, string objectKey, Stream? stream = null, string? path = null, string? contentType = null)
    {
        try
        {
            var bunnyCdnUrl = (string)_componentContext.GetConfig(GetCode(), HWSConfiguration.Get().Plugin().BunnyObjectStorage().CdnUrl);

            if (string.IsNullOrWhiteSpace(objectKey))
            {
                return ObjectStorageErrorCodesExtension.Get().ObjectStorage().DATA_NOT_VALID.GetAPIResult("BunnyCDN credentials");
            }

            // Create BunnyCDN storage helper for the target storage zone/container
            var bunnyCDNStorage = BunnyStorageHelper.GetStorage(bucket, _componentContext);

            // Construct full object path relative to BunnyCDN storage zone
            var objectPath = $"/{bunnyCDNStorage.StorageZoneName.Trim('/')}/{objectKey.TrimStart('/')}";

            if (stream != null)
            {
                // Resetting Position needs a seekable stream; a non-seekable one throws, and the
                // error is reported as OBJECT_COULD_NOT_BE_UPLOADED. Callers that just wrote to a
                // MemoryStream do not need to rewind it.
                stream.Position = 0; // Ensure stream is at the beginning
                await bunnyCDNStorage.UploadAsync(stream, objectPath);
            }
            else if (!string.IsNullOrWhiteSpace(path))
            {
                if (!File.Exists(path))
                {
                    return ObjectStorageErrorCodesExtension.Get().ObjectStorage().DATA_NOT_VALID.GetAPIResult($"File not found: {path}");
                }
                // The file stream stays open until the method returns.
                using var fs = File.OpenRead(path);
                await bunnyCDNStorage.UploadAsync(fs, objectPath);
            }
            else
            {
                return ObjectStorageErrorCodesExtension.Get().ObjectStorage().DATA_NOT_VALID.GetAPIResult("No stream or file path provided");
            }
            //We are doing like this , so we can get the public url to the bunny cdn uploaded file .
            var finalUrl = $"{bunnyCdnUrl.TrimEnd('/')}/{bucket.Trim('/')}/{objectKey.TrimStart('/')}";
            return ObjectStorageSuccessCodeExtension.Get().ObjectStorage().OBJECT_UPLOADED.GetAPIResult(finalUrl);
        }
        catch (DorravelWorkspaceException e)
        {
            return e.GetAPIResult();
        }
        catch (Exception e)
        {
            return ObjectStorageErrorCodesExtension.Get().ObjectStorage().OBJECT_COULD_NOT_BE_UPLOADED.GetAPIResult(e.Message);
        }
    }

    /// <summary>
    /// Uploads every file under the directory tree one at a time through UploadObject; a failing
    /// file is recorded and the loop goes on, and the result is OBJECTS_UPLOADED even when every
    /// file fails.
    /// </summary>
    public async Task<APIResult> UploadObjects(string bucket, string objectKey, string path, string? contentType = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(objectKey))
            {
                return ObjectStorageErrorCodesExtension.Get().ObjectStorage().DATA_NOT_VALID.GetAPIResult("ObjectKey");
            }

            // Validate directory
            if (!Directory.Exists(path))
            {
                return ObjectStorageErrorCodesExtension.Get().ObjectStorage().DATA_NOT_VALID.GetAPIResult($"Directory not found: {path}");
            }

            var localFiles = Directory.GetFiles(path, "*", SearchOption.AllDirectories);
            int totalFiles = localFiles.Length;
            int uploadedCount = 0;
            var failedFiles = new List<string>();

            foreach (var file in localFiles)
            {
                // Build relative path (so structure is preserved)
                var relativePath = file.Substring(path.Length).TrimStart(Path.DirectorySeparatorChar);

                // S3-style object key
                var keyName = objectKey.TrimEnd('/') + "/" + relativePath.Replace("\\", "/").Replace(" ", "_");

                // Open stream
                using var fs = File.OpenRead(file);
                // UploadObject seeks the stream to 0 and catches its own errors, so one bad file
                // shows up as a failed result, not an exception.
                var result = await UploadObject(bucket, keyName, fs, null, contentType);
                if (result.Success)
                {
                    uploadedCount++;
                }
                else
                {
                    // Failures are recorded as full local paths, not as object keys.
                    failedFiles.Add(file);
                }
            }

            // The counts let callers check the outcome; for example, TotalFiles 3, Uploaded 2 and
            // Failed holding one path.
            return ObjectStorageSuccessCodeExtension.Get().ObjectStorage().OBJECTS_UPLOADED.GetAPIResult(new
            {
                TotalFiles = totalFiles,
                Uploaded = uploadedCount,
                Failed = failedFiles
            });
        }
        catch (DorravelWorkspaceException e)
        {
            return e.GetAPIResult();
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }
    public async Task<APIResult> DeleteObject(string bucket, string objectKey)
    {
        try
        {
            var bunnyCdnUrl = (string)_componentContext.GetConfig(GetCode(), HWSConfiguration.Get().Plugin().BunnyObjectStorage().CdnUrl);
            if (string.IsNullOrWhiteSpace(objectKey))
            {
                return ObjectStorageErrorCodesExtension.Get().ObjectStorage().DATA_NOT_VALID.GetAPIResult("ObjectKey");
            }

            // Initialize BunnyCDN client
            var bunnyCDNStorage = BunnyStorageHelper.GetStorage(bucket, _componentContext);

            // Build path for the object in storage zone
            var objectPath = $"/{bunnyCDNStorage.StorageZoneName}/{objectKey}".Replace("//", "/");

            // Handle folder deletion
            if (objectKey.EndsWith("/"))
            {
                // A trailing "/" marks a folder. Its files are deleted under zone/key, the same
                // root as the single-file path above.
                await DeleteFolderAsync(bunnyCDNStorage, bunnyCDNStorage.StorageZoneName, bucket, objectKey);
                return ObjectStorageSuccessCodeExtension.Get().ObjectStorage().OBJECT_DELETED.GetAPIResult(data: $"Deleted folder and its contents: {objectKey}");
            }
            // Delete file
            var deleteResult = await bunnyCDNStorage.DeleteObjectAsync(objectPath);
            // The library reports a failed delete as false instead of throwing, and this maps it
            // to a GENERIC error.
            if (!deleteResult)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Could not delete: " + objectKey);
            }

            return ObjectStorageSuccessCodeExtension.Get().ObjectStorage().OBJECT_DELETED.GetAPIResult(data: $"Deleted: {objectKey}");
        }
        catch (DorravelWorkspaceException ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Bunny error: " + ex.Message);
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Unhandled exception: " + ex.Message);
        }
    }

    /// <summary>
    /// folderKey must end with "/", because child names are appended directly: "a/" plus "b" gives
    /// "a/b", and subfolders recurse as "a/b/". Only files are deleted; folder entries are recursed
    /// into but not removed themselves.
    /// </summary>
    private static async Task DeleteFolderAsync(BunnyCDNStorage bunnyCDNStorage, string storageZone, string bucket, string folderKey)
    {
        // The folder is listed from the zone root, so folderKey is relative to the zone, not to
        // the CDN URL.
        var objects = await bunnyCDNStorage.GetStorageObjectsAsync($"/{storageZone}/{folderKey}");

        foreach (var obj in objects)
        {
            if (obj.IsDirectory)
            {
                await DeleteFolderAsync(bunnyCDNStorage, storageZone, bucket, folderKey + obj.ObjectName + "/");
            }
            else
            {
                var objectPath = $"/{storageZone}/{folderKey}{obj.ObjectName}";
                await bunnyCDNStorage.DeleteObjectAsync(objectPath);
            }
        }

    }


    /// <summary>
    /// Only a folder directly under the zone root is matched, ignoring case and a trailing "/". A
    /// nested prefix such as "a/b/" never matches and returns OBJECT_NOT_FOUND.
    /// </summary>
    public async Task<APIResult> DeleteObjects(string bucket, string prefix)
    {
        try
        {
            // An empty prefix is rejected before any listing is made.
            if (string.IsNullOrEmpty(prefix))
            {
                return ObjectStorageErrorCodesExtension.Get().ObjectStorage().DATA_NOT_VALID.GetAPIResult("Prefix");
            }

            var bunnyStorage = BunnyStorageHelper.GetStorage(bucket, _componentContext);
            // Only the zone root is listed, which is why nested prefixes cannot be found.
            var objects = await bunnyStorage.GetStorageObjectsAsync($"/{bunnyStorage.StorageZoneName}/");
            // Prefix "Docs/" is compared as "Docs" against root directory names, ignoring case.
            bool exists = objects.Any(o => o.IsDirectory && o.ObjectName.Equals(prefix.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));

            if (!exists)
            {
                return ObjectStorageErrorCodesExtension.Get().ObjectStorage().OBJECT_NOT_FOUND.GetAPIResult("Folder not found: " + prefix);
            }

            // The prefix is passed on with one trailing "/", so the child paths are joined correctly.
            await DeleteFolderAsync(bunnyStorage, bunnyStorage.StorageZoneName, bucket, prefix.TrimEnd('/') + "/");
            return ObjectStorageSuccessCodeExtension.Get().ObjectStorage().OBJECTS_DELETED.GetAPIResult(data: $"Deleted folder '{prefix}'.");


        }
        catch (DorravelWorkspaceException e)
        {
            // Workspace exceptions keep their own result code; any other exception becomes
            // GENERIC.
            return e.GetAPIResult();
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    public async Task<APIResult> ListObjects(string bucket, string? prefix = null)
    {
        try
        {
            var bunnyCDNStorage = BunnyStorageHelper.GetStorage(bucket, _componentContext);

            // A null prefix lists from the zone root, and a given prefix is appended exactly as
            // passed.
            var fullPath = "/" + bunnyCDNStorage.StorageZoneName + "/" + (prefix ?? string.Empty);

            // Recurses into every directory, so the call makes one list request per directory in
            // the tree and returns the complete nested structure in a single result.
            async Task<List<BunnyObjectNode>> BuildTreeAsync(string path)
            {
                var objects = await bunnyCDNStorage.GetStorageObjectsAsync(path);
                var result = new List<BunnyObjectNode>();

                // A null or empty listing yields an empty list, which ends the recursion for that
                // branch.
                if (objects == null || objects.Count == 0) return result;

                foreach (var o in objects)
                {
                    var node = new BunnyObjectNode
                    {
                        Name = o.ObjectName,
                        Length = o.Length,
                        LastChanged = o.LastChanged,
                        IsDirectory = o.IsDirectory
                    };

                    if (o.IsDirectory)
                    {
                        node.Children = await BuildTreeAsync(path + "/" + o.ObjectName);
                    }
                    result.Add(node);
                }

                return result;
            }

            var tree = await BuildTreeAsync(fullPath);

            // An empty tree is a failure (CANNOT_LOAD_LIST), not an empty success, so callers
            // cannot tell an empty folder from a listing problem by Success alone.
            if (tree.Count == 0) return ObjectStorageErrorCodesExtension.Get().ObjectStorage().CANNOT_LOAD_LIST.GetAPIResult("No objects found.");
            return ObjectStorageSuccessCodeExtension.Get().ObjectStorage().OBJECTS_LISTED.GetAPIResult(data: tree);

        }
        catch (DorravelWorkspaceException ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("BunnyCDN error: " + ex.Message);
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Unhandled exception: " + ex.Message);
        }
    }



    /// <summary>
    /// Builds a token URL without any request. The token covers the API key, the URL's path
    /// (container segment and object key) and the expiry.
    /// </summary>
    public async Task<APIResult> GetPresignedUrl(string bucket, string objectKey, TimeSpan expiry)
    {
        try
        {
            // The configured zone is used only as the fallback when the bucket is blank.
            var storageZone = (string)_componentContext.GetConfig(GetCode(), HWSConfiguration.Get().Plugin().BunnyObjectStorage().StorageZoneName);

            var cdnUrl = (string)_componentContext.GetConfig(GetCode(), HWSConfiguration.Get().Plugin().BunnyObjectStorage().CdnUrl);
            var accessKey = (string)_componentContext.GetConfig(GetCode(), HWSConfiguration.Get().Plugin().BunnyObjectStorage().ApiKey);

            // The key is checked before the object key, so a call missing both reports the missing
            // credentials.
            if (string.IsNullOrEmpty(accessKey))
            {
                return ObjectStorageErrorCodesExtension.Get().ObjectStorage().DATA_NOT_VALID
                    .GetAPIResult("Missing BunnyCDN credentials");
            }

            // Auto-resolve: if no bucket is provided (like in plugin testing), fallback to configured storageZone
            var targetContainer = !string.IsNullOrWhiteSpace(bucket) ? bucket : storageZone;

            if (string.IsNullOrEmpty(objectKey))
            {
                return ObjectStorageErrorCodesExtension.Get().ObjectStorage().DATA_NOT_VALID
                    .GetAPIResult("ObjectKey");
            }

            // Ensure leading slash
            if (!objectKey.StartsWith("/"))
            {
                // The signed string and the URL must contain the same path, so the leading "/" is
                // added before both are built.
                objectKey = "/" + objectKey;
            }

            // Expiry timestamp (UNIX seconds)
            var expiryTimestamp = DateTimeOffset.UtcNow.Add(expiry).ToUnixTimeSeconds();

            // Compute MD5 hash for signature
            var signatureRaw = $"{accessKey}/{targetContainer}{objectKey}{expiryTimestamp}";
            var token = ComputeMD5Hash(signatureRaw);

            // A trailing "/" in the CDN URL is trimmed, as in UploadObject.
            var presignedUrl =
                $"{cdnUrl.TrimEnd('/')}/{targetContainer}{objectKey}?token={token}&expires={expiryTimestamp}";

            // ExpiresAt is derived from the rounded Unix seconds, so any fraction of a second in
            // the expiry is dropped.
            return ObjectStorageSuccessCodeExtension.Get().ObjectStorage().OBJECT_URL_GENERATED.GetAPIResult(data: new
            {
                Url = presignedUrl,
                ExpiresAt = DateTimeOffset.FromUnixTimeSeconds(expiryTimestamp).UtcDateTime
            });

        }
        catch (DorravelWorkspaceException e)
        {
            return e.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Hashes the UTF-8 bytes with MD5 and returns 32 lowercase hex characters; BitConverter yields
    /// "AB-CD-…", which is why dashes are removed and the case is lowered.
    /// </summary>
    private static string ComputeMD5Hash(string input)
    {
        using var md5 = MD5.Create();
        byte[] inputBytes = Encoding.UTF8.GetBytes(input);
        byte[] hashBytes = md5.ComputeHash(inputBytes);
        return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
    }
}
