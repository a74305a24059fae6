/*
 * Base for client state objects: each state runs its step through the shared logic object and
 * picks which states may follow it.
 */
using System.Threading.Tasks;

namespace Shared.Client.Logic;

/// <summary>
/// Client bl process state.
/// </summary>
public abstract class InternalState<T>: IInternalState where T: IStateLogic
{
    protected readonly T Logic;
    public abstract Task ProcessAsync(Base.Types.Time currentTime);
    protected abstract bool IsValidTransition(IInternalState newState);

    internal InternalState(T logic) => Logic = logic;

    public async Task<bool> DoTransitionAsync(IInternalState newState)
    {
        if (!IsValidTransition(newState))
        {
            return false;
        }
        // The outgoing state is discarded before the new one is prepared, and a rejected
        // transition calls neither.
        await Logic.DiscardStateAsync(this).ConfigureAwait(false);
        await Logic.PrepareStateAsync(newState);
        return true;
    }
}
