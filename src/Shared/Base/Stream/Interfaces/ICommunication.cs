namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// One accepted byte-stream connection.
/// </summary>
public interface ICommunication : IDisposable
{
    System.IO.Stream Stream { get; }
}
