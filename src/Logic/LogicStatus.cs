namespace Shared.Client.Logic;

/// <summary>
/// Whether a logic has work under way.
/// </summary>
public enum LogicStatus
{
    Idle,
    Working
}
