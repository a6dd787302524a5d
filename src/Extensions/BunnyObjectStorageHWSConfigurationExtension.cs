/*
 * Returns a new set of Bunny key names on each call; the plugin configuration argument is not
 * read.
 */
using Dorravel.Workspace.Abstractions.Core;

namespace Dorravel.Workspace.Plugin.Object.Storage.Bunny.Extensions;

public static class BunnyObjectStorageHWSConfigurationExtension
{
    public static BunnyObjectStorageHWSConfiguration BunnyObjectStorage(
      this PluginHWSConfiguration configuration
    ) => new();
}
