namespace Shared.Client.Logic.Factory;

/// <summary>
/// What the UI connects to.
/// </summary>
public interface IServiceListener : IDisposable
{
    /// <summary>
    /// A UI's connection was lost and the program should end.
    /// </summary>
    event Action? OnShutdown;

    void Start();

    void Dispose(bool killConnections);
}
