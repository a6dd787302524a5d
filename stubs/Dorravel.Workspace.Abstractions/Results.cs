// Stand-in for the workspace host's result codes and plug-in base class: only the members the
// plug-in uses. The host itself is not rebuilt.
using System.Runtime.CompilerServices;
using Dorravel.Workspace.Abstractions.Core;

namespace Dorravel.Workspace.Abstractions;

public record APIResult(string Code, bool Success, string? Message, object? Data);

public class APICode(string name, bool success)
{
    public APIResult GetAPIResult(string? message = null, object? data = null) => new(name, success, message, data);
    public APIResult GetAPIResult(object data) => new(name, success, null, data);

    internal static APICode Ok([CallerMemberName] string name = "") => new(name, true);
    internal static APICode Fail([CallerMemberName] string name = "") => new(name, false);
}

public class SuccessCodes
{
    public static SuccessCodes Get() => new();
    public DorravelWorkspaceSuccessCodes DorravelWorkspace() => new();
    public CoreSuccessCodes Core() => new();
}

public class DorravelWorkspaceSuccessCodes
{
    public APICode COMPONENT_LOADED => APICode.Ok();
    public APICode COMPONENT_INSTALLED => APICode.Ok();
    public APICode COMPONENT_UNINSTALLED => APICode.Ok();
}

public class CoreSuccessCodes
{
    public APICode CONFIGURATION_VALIDATION_SUCCESS => APICode.Ok();
    public APICode CONFIGURATION_SET_SUCCESSFULLY => APICode.Ok();
}

public class ErrorCodes
{
    public static ErrorCodes Get() => new();
    public CoreErrorCodes Core() => new();
    public GenericErrorCodes Generic() => new();
    public ComponentErrorCodes ComponentError() => new();
}

public class CoreErrorCodes
{
    public APICode INVALID_CONFIGURATION => APICode.Fail();
}

public class GenericErrorCodes
{
    public APICode GENERIC => APICode.Fail();
}

public class ComponentErrorCodes
{
    public APICode COMPONENT_NOT_LOADED => APICode.Fail();
}

public class DorravelWorkspaceException(string message) : Exception(message)
{
    public APIResult GetAPIResult() => ErrorCodes.Get().Generic().GENERIC.GetAPIResult(Message);
}

public enum HWSInstallationPhase { PreInstall, PostInstall }

public enum HWSUnInstallationPhase { PreUnInstall, PostUnInstall }

public abstract class DorravelWorkspacePluginBase
{
    public APIResult Status { get; set; } = ErrorCodes.Get().ComponentError().COMPONENT_NOT_LOADED.GetAPIResult();
    public abstract string GetCode();
    public abstract string GetProvider();
    public abstract void Load();
    public abstract Task<APIResult> TestConfiguration(Dictionary<string, object> configs);
    public abstract APIResult SaveConfiguration(Dictionary<string, object> configs);
    public abstract Task<APIResult> Install(HWSInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user);
    public abstract Task<APIResult> UnInstall(HWSUnInstallationPhase phase, IComponentContext componentContext);
}
