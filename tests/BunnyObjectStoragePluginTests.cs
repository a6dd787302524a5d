using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dorravel.Workspace.Abstractions;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Plugin.Object.Storage.Bunny;
using Dorravel.Workspace.Plugin.Object.Storage.Bunny.Extensions;
using Dorravel.Workspace.Plugin.Object.Storage.Bunny.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Dorravel.Workspace.Plugin.Object.Storage.Bunny.Tests;

/// <summary>
/// Starts the server stand-in once on a free port and points the plug-in at it.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the system pick a free port. The two keys match those in Settings, and the
    /// Warning level keeps per-request logs out of the output.
    /// </summary>
    private readonly WebApplication _server = BunnyServer.Build(
        ["--urls", "http://127.0.0.1:0", "--AccessKey", "store-key", "--MasterKey", "master-key", "--Logging:LogLevel:Default=Warning"]);

    public async Task InitializeAsync()
    {
        await _server.StartAsync();
        // Urls is read only after StartAsync, because with port 0 the actual port is known only
        // then. The variables are process-wide, and the storage client reads BUNNY_STORAGE_URL on
        // every request.
        Environment.SetEnvironmentVariable("BUNNY_API_URL", _server.Urls.First());
        Environment.SetEnvironmentVariable("BUNNY_STORAGE_URL", _server.Urls.First());
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();
}

public class BunnyObjectStoragePluginTests : IClassFixture<ServerFixture>
{
    private static readonly BunnyObjectStorageHWSConfiguration Keys = HWSConfiguration.Get().Plugin().BunnyObjectStorage();
    /// <summary>
    /// Settings are written and read under this component code; the save test finds the plug-in's
    /// stored values under it.
    /// </summary>
    private const string Code = "HWS_PLUGIN_OBJECT_STORAGE_BUNNY";

    /// <summary>
    /// The CDN URL ends in a slash, and the upload and presign tests expect exactly one slash after
    /// the host. The default zone "main" is never created, so calls that reach storage name their
    /// own zone.
    /// </summary>
    private static Dictionary<string, object> Settings(string zone = "main") => new()
    {
        [Keys.ApiKey] = "store-key", [Keys.CdnUrl] = "https://cdn.example.test/", [Keys.StorageZoneName] = zone,
        [Keys.MainReplicationRegion] = "DE", [Keys.MasterKey] = "master-key"
    };

    private static string NewSettingsFile() => Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");

    /// <summary>Builds the plug-in as the host does, on a fresh settings file holding the given settings.</summary>
    private static BunnyObjectStoragePlugin NewPlugin(Dictionary<string, object>? settings = null, string? file = null)
    {
        var context = new ComponentContext(file ?? NewSettingsFile());
        // Settings go into the context before the plug-in is built, so Load finds them. Each
        // SetConfig also rewrites the whole file.
        foreach (var (key, value) in settings ?? Settings()) context.SetConfig(Code, key, value);
        var plugin = new BunnyObjectStoragePlugin(context, new HttpContextAccessor(), NullLogger<BunnyObjectStoragePlugin>.Instance);
        plugin.Load();
        return plugin;
    }

    private static async Task<(BunnyObjectStoragePlugin Plugin, string Zone)> NewZone()
    {
        // Eight lower-case hex digits of a GUID, e.g. "zone-3f2a9c1b", keep zones apart on the
        // shared server. Because the name is lower case, the later ToUpperInvariant really changes
        // it.
        var zone = "zone-" + Guid.NewGuid().ToString("N")[..8];
        var plugin = NewPlugin();
        Assert.Equal("BUCKET_CREATED", (await plugin.CreateBucket(zone)).Code);
        return (plugin, zone);
    }

    private static Stream Text(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Flattens a listing to two levels: each top node's name, then "node/child" for each of its
    /// children. A node docs holding a.txt gives ["docs", "docs/a.txt"]. Deeper entries are
    /// dropped, and Data that is not a node list gives an empty list.
    /// </summary>
    private static List<string> Names(APIResult listed) =>
        (listed.Data as List<BunnyObjectNode> ?? []).SelectMany(n => n.Children.Select(c => n.Name + "/" + c.Name).Prepend(n.Name)).ToList();

    [Fact]
    public void Load_WithTheFourSettings_IsLoaded_AndWithABlankOneIsNot()
    {
        var settings = Settings();
        // Without the master key, the other four settings still load.
        settings.Remove(Keys.MasterKey);
        Assert.Equal("COMPONENT_LOADED", NewPlugin(settings).Status.Code);

        // NewPlugin writes a new file on each call, so changing settings here leaves the first
        // plug-in untouched. A region of one space counts as blank.
        settings[Keys.MainReplicationRegion] = " ";
        Assert.Equal("COMPONENT_NOT_LOADED", NewPlugin(settings).Status.Code);
    }

    [Fact]
    public async Task TestConfiguration_ProbesTheZoneWithTheGivenKey()
    {
        var (plugin, zone) = await NewZone();
        var result = await plugin.TestConfiguration(Settings(zone));
        Assert.True(result.Success, result.Message);
        Assert.Equal("CONFIGURATION_VALIDATION_SUCCESS", result.Code);
    }

    [Fact]
    public async Task TestConfiguration_SkipsWhenEmpty_AndRejectsAMissingValueOrAWrongKey()
    {
        var (plugin, zone) = await NewZone();
        // Settings holding only the region pass as a success whose message says the check is
        // skipped.
        var skipped = await plugin.TestConfiguration(new Dictionary<string, object> { [Keys.MainReplicationRegion] = "DE" });
        Assert.True(skipped.Success);
        Assert.Contains("skipping", skipped.Message);

        var missing = Settings(zone);
        missing.Remove(Keys.StorageZoneName);
        var result = await plugin.TestConfiguration(missing);
        Assert.Equal(("INVALID_CONFIGURATION", "StorageZoneName missing"), (result.Code, result.Message));

        var wrongKey = Settings(zone);
        wrongKey[Keys.ApiKey] = "wrong";
        result = await plugin.TestConfiguration(wrongKey);
        Assert.Equal("INVALID_CONFIGURATION", result.Code);
        Assert.Contains("Unauthorized", result.Message);
    }

    [Fact]
    public void SaveConfiguration_StoresEveryNonBlankValue_MasterKeyIncluded()
    {
        var file = NewSettingsFile();
        var plugin = NewPlugin(new Dictionary<string, object>(), file);
        var settings = Settings();
        // A blank value is not stored, so reading it back from a new context on the same file
        // gives null.
        settings[Keys.CdnUrl] = "";
        Assert.Equal("CONFIGURATION_SET_SUCCESSFULLY", plugin.SaveConfiguration(settings).Code);

        var stored = new ComponentContext(file);
        Assert.Equal("master-key", stored.GetConfig(Code, Keys.MasterKey));
        Assert.Equal("store-key", stored.GetConfig(Code, Keys.ApiKey));
        Assert.Null(stored.GetConfig(Code, Keys.CdnUrl));
    }

    [Fact]
    public async Task InstallAndUnInstall_Succeed()
    {
        var plugin = NewPlugin();
        Assert.Equal("COMPONENT_INSTALLED", (await plugin.Install(HWSInstallationPhase.PostInstall, new ComponentContext(NewSettingsFile()), [])).Code);
        Assert.Equal("COMPONENT_UNINSTALLED", (await plugin.UnInstall(HWSUnInstallationPhase.PreUnInstall, new ComponentContext(NewSettingsFile()))).Code);
    }

    [Fact]
    public async Task CreateBucket_ThenListBucketsAndBucketExistsSeeIt_AndDeleteBucketRemovesIt()
    {
        var (plugin, zone) = await NewZone();
        // ListBuckets gives zone names. Data of another type becomes an empty list, so the check
        // fails instead of throwing.
        Assert.Contains(zone, (await plugin.ListBuckets()).Data as List<string> ?? []);
        // The upper-cased name is still found, so the zone lookup ignores case.
        Assert.Equal("BUCKETS_EXISTS", (await plugin.BucketExists(zone.ToUpperInvariant())).Code);

        Assert.Equal("BUCKETS_DELETED", (await plugin.DeleteBucket(zone)).Code);
        Assert.Equal("BUCKET_NOT_FOUND", (await plugin.BucketExists(zone)).Code);
    }

    [Fact]
    public async Task ZoneCalls_NeedTheMasterKey_AndRefuseADuplicateOrAnUnknownZone()
    {
        var settings = Settings();
        settings.Remove(Keys.MasterKey);
        var noMaster = NewPlugin(settings);
        // Without the master key, every zone call is refused as DATA_NOT_VALID.
        Assert.Equal("DATA_NOT_VALID", (await noMaster.ListBuckets()).Code);
        Assert.Equal("DATA_NOT_VALID", (await noMaster.CreateBucket("other")).Code);
        Assert.Equal("DATA_NOT_VALID", (await noMaster.DeleteBucket("other")).Code);

        var (plugin, zone) = await NewZone();
        // Creating the same name twice gives BUCKET_ALREADY_EXISTS. Deleting an unknown zone gives
        // DATA_NOT_VALID with a message saying it does not exist.
        Assert.Equal("BUCKET_ALREADY_EXISTS", (await plugin.CreateBucket(zone)).Code);
        var unknown = await plugin.DeleteBucket("no-such-zone");
        Assert.Equal("DATA_NOT_VALID", unknown.Code);
        Assert.Contains("does not exist", unknown.Message);
    }

    [Fact]
    public async Task UploadObject_StoresTheFile_AndAnswersItsCdnUrl()
    {
        var (plugin, zone) = await NewZone();
        var result = await plugin.UploadObject(zone, "docs/a.txt", Text("hello"));
        // The message is the CDN URL: the configured base, then zone and key, with one slash
        // between each part.
        Assert.Equal(("OBJECT_UPLOADED", $"https://cdn.example.test/{zone}/docs/a.txt"), (result.Code, result.Message));
        Assert.Equal(["docs", "docs/a.txt"], Names(await plugin.ListObjects(zone)));
    }

    [Fact]
    public async Task UploadObjects_UploadsEveryFileUnderTheDirectory()
    {
        var (plugin, zone) = await NewZone();
        var dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllText(Path.Combine(dir, "one.txt"), "1");
        File.WriteAllText(Path.Combine(dir, "sub", "two.txt"), "2");

        var result = await plugin.UploadObjects(zone, "site", dir);
        Assert.Equal("OBJECTS_UPLOADED", result.Code);
        // Data is read through JSON, so its Uploaded count is checked without naming its type;
        // one.txt and sub/two.txt make 2.
        Assert.Equal(2, JsonSerializer.SerializeToElement(result.Data).GetProperty("Uploaded").GetInt32());
        // sub/two.txt was uploaded, but Names stops at two levels, so only the folder site/sub
        // appears.
        Assert.Equal(["site", "site/one.txt", "site/sub"], Names(await plugin.ListObjects(zone)));
    }

    [Fact]
    public async Task DownloadObject_ReturnsTheBytes()
    {
        var (plugin, zone) = await NewZone();
        await plugin.UploadObject(zone, "a.txt", Text("hello"));
        var result = await plugin.DownloadObject(zone, "a.txt");
        Assert.Equal("OBJECT_DOWNLOADED", result.Code);
        // Data is the raw file bytes, here the five UTF-8 bytes of "hello".
        Assert.Equal("hello", Encoding.UTF8.GetString((byte[])result.Data!));
    }

    [Fact]
    public async Task DeleteObject_RemovesAFile_AndAFolderWithItsFiles()
    {
        var (plugin, zone) = await NewZone();
        await plugin.UploadObject(zone, "docs/a.txt", Text("a"));
        await plugin.UploadObject(zone, "docs/b.txt", Text("b"));

        Assert.Equal("OBJECT_DELETED", (await plugin.DeleteObject(zone, "docs/a.txt")).Code);
        Assert.Equal(["docs", "docs/b.txt"], Names(await plugin.ListObjects(zone)));
        // Deleting "docs/" removes the folder and b.txt, leaving the zone empty. An empty zone
        // lists as CANNOT_LOAD_LIST, not as an empty success.
        Assert.Equal("OBJECT_DELETED", (await plugin.DeleteObject(zone, "docs/")).Code);
        Assert.Equal("CANNOT_LOAD_LIST", (await plugin.ListObjects(zone)).Code);
    }

    [Fact]
    public async Task DeleteObjects_RemovesAFolderUnderTheZone_WithOrWithoutTrailingSlash_AndAnswersNotFoundForAnUnknownOne()
    {
        var (plugin, zone) = await NewZone();
        await plugin.UploadObject(zone, "docs/a.txt", Text("a"));
        await plugin.UploadObject(zone, "img/p.txt", Text("p"));
        await plugin.UploadObject(zone, "keep.txt", Text("k"));

        Assert.Equal("OBJECT_NOT_FOUND", (await plugin.DeleteObjects(zone, "other/")).Code);
        Assert.Equal("OBJECTS_DELETED", (await plugin.DeleteObjects(zone, "docs/")).Code);
        // "img" without a trailing slash also removes the img folder, and the top-level keep.txt
        // stays.
        Assert.Equal("OBJECTS_DELETED", (await plugin.DeleteObjects(zone, "img")).Code);
        Assert.Equal(["keep.txt"], Names(await plugin.ListObjects(zone)));
    }

    [Fact]
    public async Task ListObjects_UnderAPrefix_GivesThatFoldersTree()
    {
        var (plugin, zone) = await NewZone();
        await plugin.UploadObject(zone, "docs/sub/a.txt", Text("a"));
        await plugin.UploadObject(zone, "top.txt", Text("t"));

        var result = await plugin.ListObjects(zone, "docs");
        Assert.Equal("OBJECTS_LISTED", result.Code);
        // Names come relative to the prefix, and top.txt outside it is not listed.
        Assert.Equal(["sub", "sub/a.txt"], Names(result));
    }

    [Fact]
    public async Task GetPresignedUrl_SignsTheUrlPathAndExpiry_UnderTheTrimmedCdnUrl()
    {
        // No zone is created here; the test checks only the URL the plug-in builds.
        var plugin = NewPlugin();
        var result = await plugin.GetPresignedUrl("zone", "docs/a.txt", TimeSpan.FromMinutes(5));
        var url = JsonSerializer.SerializeToElement(result.Data).GetProperty("Url").GetString()!;

        var match = Regex.Match(url, @"^https://cdn\.example\.test/zone/docs/a\.txt\?token=([0-9a-f]{32})&expires=(\d+)$");
        Assert.True(match.Success, url);
        // The token is the lower-case MD5 hex of the API key, the URL path and the expiry digits;
        // for this URL the path is "/zone/docs/a.txt".
        var signed = MD5.HashData(Encoding.UTF8.GetBytes("store-key" + new Uri(url).AbsolutePath + match.Groups[2].Value));
        Assert.Equal(Convert.ToHexStringLower(signed), match.Groups[1].Value);
    }

    [Fact]
    public async Task ObjectCalls_WithAnEmptyKey_AreRefused()
    {
        var (plugin, zone) = await NewZone();
        Assert.Equal("DATA_NOT_VALID", (await plugin.UploadObject(zone, "", Text("a"))).Code);
        Assert.Equal("DATA_NOT_VALID", (await plugin.UploadObjects(zone, "", Path.GetTempPath())).Code);
        Assert.Equal("DATA_NOT_VALID", (await plugin.DownloadObject(zone, "")).Code);
        Assert.Equal("DATA_NOT_VALID", (await plugin.DeleteObject(zone, "")).Code);
        Assert.Equal("DATA_NOT_VALID", (await plugin.DeleteObjects(zone, "")).Code);
        Assert.Equal("DATA_NOT_VALID", (await plugin.GetPresignedUrl(zone, "", TimeSpan.FromMinutes(1))).Code);
    }

    [Fact]
    public async Task ObjectsInASecondZone_StayInThatZone()
    {
        var (plugin, first) = await NewZone();
        var (_, second) = await NewZone();
        await plugin.UploadObject(first, "one.txt", Text("1"));
        await plugin.UploadObject(second, "two.txt", Text("2"));

        Assert.Equal(["one.txt"], Names(await plugin.ListObjects(first)));
        Assert.Equal(["two.txt"], Names(await plugin.ListObjects(second)));
    }
}
