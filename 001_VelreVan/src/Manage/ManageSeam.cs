namespace VelreVan.Manage;

/// <summary>
/// A validated inbound manage launch request.
/// </summary>
/// <param name="Url">The validated request URL.</param>
/// <param name="Origin">The requesting page's Origin.</param>
/// <param name="Page">The surface the URL asks for.</param>
public sealed record ManageLaunch(
    string Url,
    string Origin,
    ManagePage Page);

/// <summary>A command decoded from the web page.</summary>
public abstract record ManageBridgeCommand
{
    /// <summary>The operator closed the manage dashboard.</summary>
    public sealed record Close(string? Reason) : ManageBridgeCommand;

    /// <summary>The operator saved one deployment step.</summary>
    public sealed record StepSaved(
        string LocationId,
        string Step,
        long Revision) : ManageBridgeCommand;

    /// <summary>The operator asked to open the device-connect surface.</summary>
    public sealed record OpenDeviceConnect(string LocationId, string OperatorId) : ManageBridgeCommand;
}

/// <summary>The host's decision on one inbound manage request or command.</summary>
public abstract record ManageVerdict
{
    /// <summary>Hand the command to the host for processing.</summary>
    public sealed record Accept(ManageBridgeCommand Command) : ManageVerdict;

    /// <summary>Reject with a reason.</summary>
    public sealed record Reject(string Reason) : ManageVerdict;
}
