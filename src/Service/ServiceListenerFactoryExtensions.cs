/*
 * Extension that hands back the preferred service listener factory as it is, whatever flags and
 * factory are passed.
 */
using Shared.Client.Logic.Factory;

namespace Shared.Client.Service;

public static class ServiceListenerFactoryExtensions
{
    private const int DebugWebsocketPort = 29000;

    public static IServiceListenerFactory WithDebugWebsocketOverride(this IServiceListenerFactory preferred, bool useWebsocketOverride, bool quitOnConnectionLost, EmpowerLiveAppFactory empowerLiveAppFactory)
    {
        return preferred;
    }
}
