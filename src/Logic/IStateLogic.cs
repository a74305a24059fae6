using System.Threading.Tasks;

namespace Shared.Client.Logic;

/// <summary>
/// The owner of a state machine: on each accepted transition the old state is discarded, then the
/// new one prepared.
/// </summary>
public interface IStateLogic
{
    Task PrepareStateAsync(IInternalState internalState);

    Task DiscardStateAsync(IInternalState internalState);
}
