// Stand-in for the storage client package: a small HttpClient client of the storage API, with only
// the members the plug-in calls. Requests go to BUNNY_STORAGE_URL (default the public endpoint).
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using BunnyCDN.Net.Storage.Models;

namespace BunnyCDN.Net.Storage;

public class BunnyCDNStorage
{
    private readonly HttpClient _httpClient;

    public string StorageZoneName { get; }

    /// <summary>
    /// The region is unused in this stub. The package's client picks its storage host from the
    /// region.
    /// </summary>
    public BunnyCDNStorage(string storageZoneName, string apiAccessKey, string mainReplicationRegion, HttpMessageHandler? handler)
    {
        StorageZoneName = storageZoneName;
        _httpClient = handler == null ? new HttpClient() : new HttpClient(handler);
        _httpClient.DefaultRequestHeaders.Add("AccessKey", apiAccessKey);
    }

    public async Task<List<StorageObject>> GetStorageObjectsAsync(string path)
    {
        var response = EnsureSuccess(await _httpClient.GetAsync(Url(path.TrimEnd('/') + "/")), "list", path);
        return await response.Content.ReadFromJsonAsync<List<StorageObject>>() ?? new();
    }

    public async Task<bool> DeleteObjectAsync(string path) =>
        (await _httpClient.DeleteAsync(Url(path))).IsSuccessStatusCode;

    public async Task UploadAsync(Stream stream, string path) =>
        EnsureSuccess(await _httpClient.PutAsync(Url(path), new StreamContent(stream)), "upload", path);

    public async Task DownloadObjectAsync(string path, string localFilePath)
    {
        var response = EnsureSuccess(await _httpClient.GetAsync(Url(path)), "download", path);
        await File.WriteAllBytesAsync(localFilePath, await response.Content.ReadAsByteArrayAsync());
    }

    private static string Url(string path) =>
        (Environment.GetEnvironmentVariable("BUNNY_STORAGE_URL") ?? "https://storage.bunnycdn.com").TrimEnd('/')
        + Regex.Replace("/" + path, "/{2,}", "/");

    /// <summary>
    /// Failures throw HttpRequestException here. The package throws its own storage exception types
    /// instead.
    /// </summary>
    private static HttpResponseMessage EnsureSuccess(HttpResponseMessage response, string action, string path) =>
        response.IsSuccessStatusCode ? response
            : throw new HttpRequestException($"Storage {action} failed with {(int)response.StatusCode} {response.StatusCode} for {path}");
}
