// Stand-in for the workspace host's object-storage provider contract and its result codes.
using Dorravel.Workspace.Abstractions;

namespace Dorravel.Workspace.Abstractions.Providers.Object.Storage;

public interface IObjectStorageProviderPlugin
{
    Task<APIResult> BucketExists(string bucket);
    Task<APIResult> ListBuckets();
    Task<APIResult> CreateBucket(string bucket);
    Task<APIResult> DeleteBucket(string bucket);
    Task<APIResult> DownloadObject(string bucket, string key);
    Task<APIResult> UploadObject(string bucket, string objectKey, Stream? stream = null, string? path = null, string? contentType = null);
    Task<APIResult> UploadObjects(string bucket, string objectKey, string path, string? contentType = null);
    Task<APIResult> DeleteObject(string bucket, string objectKey);
    Task<APIResult> DeleteObjects(string bucket, string prefix);
    Task<APIResult> ListObjects(string bucket, string? prefix = null);
    Task<APIResult> GetPresignedUrl(string bucket, string objectKey, TimeSpan expiry);
}

public class ObjectStorageSuccessCodeExtension
{
    public static ObjectStorageSuccessCodeExtension Get() => new();
    public ObjectStorageSuccessCodes ObjectStorage() => new();
}

public class ObjectStorageSuccessCodes
{
    public APICode BUCKETS_EXISTS => APICode.Ok();
    public APICode LIST_LOADED_SUCCESSFULLY => APICode.Ok();
    public APICode BUCKET_CREATED => APICode.Ok();
    public APICode BUCKETS_DELETED => APICode.Ok();
    public APICode OBJECT_DOWNLOADED => APICode.Ok();
    public APICode OBJECT_UPLOADED => APICode.Ok();
    public APICode OBJECTS_UPLOADED => APICode.Ok();
    public APICode OBJECT_DELETED => APICode.Ok();
    public APICode OBJECTS_DELETED => APICode.Ok();
    public APICode OBJECTS_LISTED => APICode.Ok();
    public APICode OBJECT_URL_GENERATED => APICode.Ok();
}

public class ObjectStorageErrorCodesExtension
{
    public static ObjectStorageErrorCodesExtension Get() => new();
    public ObjectStorageErrorCodes ObjectStorage() => new();
}

public class ObjectStorageErrorCodes
{
    public APICode BUCKET_NOT_FOUND => APICode.Fail();
    public APICode DATA_NOT_VALID => APICode.Fail();
    public APICode CANNOT_LOAD_LIST => APICode.Fail();
    public APICode BUCKET_ALREADY_EXISTS => APICode.Fail();
    public APICode BUCKET_CREATION_FAILED => APICode.Fail();
    public APICode OBJECT_NOT_FOUND => APICode.Fail();
    public APICode OBJECT_COULD_NOT_BE_UPLOADED => APICode.Fail();
}
