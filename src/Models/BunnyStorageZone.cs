namespace Dorravel.Workspace.Plugin.Object.Storage.Bunny.Models
{
    /// <summary>
    /// One storage zone as the account API lists it; only the name is read.
    /// </summary>
    public class BunnyStorageZone
    {
        public string Name { get; set; } = "";
    }
}
