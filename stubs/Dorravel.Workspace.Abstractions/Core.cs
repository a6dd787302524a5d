// Stand-in for the workspace host's settings: the configuration root and a component context that
// keeps each component's settings, by code and then key, in one JSON file.
using System.Text.Json;

namespace Dorravel.Workspace.Abstractions.Core;

public interface IComponentContext
{
    object? GetConfig(string code, string key);
    void SetConfig(string code, string key, object value);
}

public class ComponentContext(string path) : IComponentContext
{
    private readonly Dictionary<string, Dictionary<string, string?>> _settings = File.Exists(path)
        ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string?>>>(File.ReadAllText(path)) ?? new()
        : new();

    public object? GetConfig(string code, string key) => _settings.GetValueOrDefault(code)?.GetValueOrDefault(key);

    public void SetConfig(string code, string key, object value)
    {
        if (!_settings.TryGetValue(code, out var component)) _settings[code] = component = new();
        component[key] = value?.ToString();
        File.WriteAllText(path, JsonSerializer.Serialize(_settings, new JsonSerializerOptions { WriteIndented = true }));
    }
}

public class HWSConfiguration
{
    public static HWSConfiguration Get() => new();
    public PluginHWSConfiguration Plugin() => new();
}

public class PluginHWSConfiguration;
