// Does the workspace host's part: builds the plug-in on settings.json in the working directory,
// loads it, runs the one job the arguments name and prints its result as JSON.
using System.Text.Encodings.Web;
using System.Text.Json;
using Dorravel.Workspace.Abstractions;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Plugin.Object.Storage.Bunny;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;

// Settings are read from the file once, here; a missing file starts with no settings.
var context = new ComponentContext(Path.Combine(Directory.GetCurrentDirectory(), "settings.json"));
var plugin = new BunnyObjectStoragePlugin(context, new HttpContextAccessor(), NullLogger<BunnyObjectStoragePlugin>.Instance);
plugin.Load();

// Missing arguments become empty strings, so a job given too few arguments still reaches the
// plug-in.
string Arg(int i) => i < args.Length ? args[i] : "";
// Each argument after the job name is read as KEY=VALUE split at the first '=': "a=b=c" maps a to
// "b=c", a bare "a" maps to an empty string, and a repeated key makes ToDictionary throw.
Dictionary<string, object> Settings() =>
    args.Skip(1).Select(a => a.Split('=', 2)).ToDictionary(p => p[0], p => (object)(p.Length > 1 ? p[1] : ""));

// An unknown job name gives null and so the usage text. The url job parses MINUTES with
// double.Parse, which throws on a missing or non-numeric value.
APIResult? result = Arg(0) switch
{
    "status" => plugin.Status,
    "test" => await plugin.TestConfiguration(Settings()),
    "save" => plugin.SaveConfiguration(Settings()),
    "install" => await plugin.Install(HWSInstallationPhase.PostInstall, context, new Dictionary<string, object>()),
    "uninstall" => await plugin.UnInstall(HWSUnInstallationPhase.PreUnInstall, context),
    "buckets" => await plugin.ListBuckets(),
    "exists" => await plugin.BucketExists(Arg(1)),
    "create" => await plugin.CreateBucket(Arg(1)),
    "drop" => await plugin.DeleteBucket(Arg(1)),
    "upload" => await plugin.UploadObject(Arg(1), Arg(2), path: Arg(3)),
    "upload-dir" => await plugin.UploadObjects(Arg(1), Arg(2), Arg(3)),
    "download" => await plugin.DownloadObject(Arg(1), Arg(2)),
    "delete" => await plugin.DeleteObject(Arg(1), Arg(2)),
    "delete-prefix" => await plugin.DeleteObjects(Arg(1), Arg(2)),
    "list" => await plugin.ListObjects(Arg(1), args.Length > 2 ? args[2] : null),
    "url" => await plugin.GetPresignedUrl(Arg(1), Arg(2), TimeSpan.FromMinutes(double.Parse(Arg(3)))),
    _ => null
};
if (result == null)
{
    Console.Error.WriteLine("usage: status | test|save KEY=VALUE... | install | uninstall | buckets | exists|create|drop ZONE"
        + " | upload ZONE KEY FILE | upload-dir ZONE KEY DIR | download ZONE KEY OUTFILE | delete ZONE KEY"
        + " | delete-prefix ZONE PREFIX | list ZONE [PREFIX] | url ZONE KEY MINUTES");
    // Exit code 2 means bad usage; 1 means the plug-in reported the job as failed.
    return 2;
}
// Only a download answers raw bytes. They go to the OUTFILE argument, and Data becomes a summary
// such as "5 bytes written to out.txt".
if (result.Data is byte[] bytes)
{
    File.WriteAllBytes(Arg(3), bytes);
    result = result with { Data = $"{bytes.Length} bytes written to {Arg(3)}" };
}
// Relaxed escaping leaves '&' and non-ASCII text as they are, so a presigned URL prints readably.
Console.WriteLine(JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
return result.Success ? 0 : 1;
