// Stand-in for the CDN's two web APIs on one address, with zones and files kept in memory:
// the account API (/storagezone, header AccessKey = the MasterKey setting) and the storage API
// (/{zone}/..., header AccessKey = the AccessKey setting).
// Start: dotnet run --project stubs/BunnyServer -- --urls http://127.0.0.1:5080 --AccessKey K --MasterKey M
BunnyServer.Build(args).Run();

public static class BunnyServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
        var app = builder.Build();
        var masterKey = app.Configuration["MasterKey"];
        // One storage key opens every zone here. The real service gives each storage zone its own
        // password.
        var accessKey = app.Configuration["AccessKey"];
        var gate = new object();
        var zones = new Dictionary<string, string?>(); // zone name -> region
        var files = new Dictionary<string, (byte[] Bytes, DateTime Changed)>(); // "zone/dir/file" -> content
        bool Allowed(HttpContext context, string? key) => !string.IsNullOrEmpty(key) && context.Request.Headers["AccessKey"] == key;
        int RemoveUnder(string prefix) => files.Keys.Where(k => k.StartsWith(prefix)).ToList().Count(files.Remove);

        app.MapGet("/storagezone", (HttpContext context) =>
        {
            if (!Allowed(context, masterKey)) return Results.Unauthorized();
            lock (gate) return Results.Ok(zones.Select(z => new Zone(z.Key, z.Value)).ToList());
        });
        app.MapPost("/storagezone", (HttpContext context, Zone zone) =>
        {
            if (!Allowed(context, masterKey)) return Results.Unauthorized();
            lock (gate)
            {
                if (string.IsNullOrWhiteSpace(zone.Name) || zones.ContainsKey(zone.Name)) return Results.BadRequest("Name is blank or already taken");
                zones[zone.Name] = zone.Region;
                return Results.Created($"/storagezone/{zone.Name}", zone);
            }
        });
        // Zones are deleted by name here. The real account API deletes a storage zone by its
        // numeric id.
        app.MapDelete("/storagezone/{name}", (HttpContext context, string name) =>
        {
            if (!Allowed(context, masterKey)) return Results.Unauthorized();
            lock (gate)
            {
                if (!zones.Remove(name)) return Results.NotFound();
                RemoveUnder(name + "/");
                return Results.NoContent();
            }
        });

        app.Map("/{zone}/{**path}", async (HttpContext context, string zone) =>
        {
            if (!Allowed(context, accessKey)) return Results.Unauthorized();
            var rest = context.Request.Path.Value!.Substring(zone.Length + 1).TrimStart('/');
            var key = zone + "/" + rest;
            var folder = rest == "" || rest.EndsWith('/');
            using var body = new MemoryStream();
            await context.Request.Body.CopyToAsync(body);
            lock (gate)
            {
                if (!zones.ContainsKey(zone)) return Results.NotFound();
                switch (context.Request.Method)
                {
                    case "GET" when folder:
                        return Results.Ok(files.Where(f => f.Key.StartsWith(key))
                            .Select(f => (Path: f.Key.Substring(key.Length), File: f.Value))
                            .GroupBy(f => (Name: f.Path.Split('/')[0], IsDirectory: f.Path.Contains('/')))
                            .Select(g => new Entry(g.Key.Name, g.Key.IsDirectory ? 0 : g.First().File.Bytes.Length, g.Max(f => f.File.Changed), g.Key.IsDirectory))
                            .ToList());
                    case "GET":
                        return files.TryGetValue(key, out var file) ? Results.Bytes(file.Bytes) : Results.NotFound();
                    case "PUT" when !folder:
                        files[key] = (body.ToArray(), DateTime.UtcNow);
                        return Results.StatusCode(StatusCodes.Status201Created);
                    case "DELETE" when folder:
                        return RemoveUnder(key) == 0 ? Results.NotFound() : Results.Ok();
                    case "DELETE":
                        return files.Remove(key) ? Results.Ok() : Results.NotFound();
                    default:
                        return Results.BadRequest();
                }
            }
        });
        return app;
    }

    /// <summary>
    /// A zone carries only a name and a region here. The real account API also returns an id and
    /// further fields for each zone.
    /// </summary>
    public record Zone(string? Name, string? Region);

    public record Entry(string ObjectName, long Length, DateTime LastChanged, bool IsDirectory);
}
