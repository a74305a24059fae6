namespace Shared.Client.Logic.Factory;

/// <summary>
/// A platform's way of making the UI listener; the start makes a TcpServiceListener itself.
/// </summary>
public interface IServiceListenerFactory;
