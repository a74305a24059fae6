using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Components.ClientIdle;

/// <summary>
/// Hands the user's idle seconds, read from the given source, to every session on each pass.
/// </summary>
public class ClientIdleLogic(Func<int> userSecondsIdle) : IClientIdleLogic
{
    public async Task ProcessAsync(Time currentTime, List<ISessionLogic> sessionLogics)
    {
        var secondsIdle = userSecondsIdle();
        foreach (var sessionLogic in sessionLogics.ToList())
        {
            await sessionLogic.EvaluateIdleTimeoutAsync(secondsIdle, currentTime).ConfigureAwait(false);
        }
    }
}
