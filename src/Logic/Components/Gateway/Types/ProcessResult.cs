namespace Shared.Client.Logic.Components.Gateway.Types;

/// <summary>
/// The outcome of one gateway step: Continue while a reply is pending, Aborted when there was
/// nothing to send or the entitlement token expired.
/// </summary>
public enum ProcessResult
{
    Success,
    Failed,
    Continue,
    Aborted
}
