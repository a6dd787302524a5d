// Stand-in for the storage client package's listing entry.
namespace BunnyCDN.Net.Storage.Models;

public class StorageObject
{
    public string ObjectName { get; set; } = "";
    public long Length { get; set; }
    public DateTime LastChanged { get; set; }
    public bool IsDirectory { get; set; }
}
