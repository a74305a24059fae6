using System.Threading.Tasks;

namespace Shared.Client.Logic;

/// <summary>
/// One state of a polling state machine.
/// </summary>
public interface IInternalState
{
    Task ProcessAsync(Shared.Base.Types.Time currentTime);

    Task<bool> DoTransitionAsync(IInternalState newState);
}
