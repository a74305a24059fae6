/*
 * Setup phase of the client state machine: each step runs the business logic's setup processing,
 * and only profile may follow.
 */
using System.Threading.Tasks;
using Shared.Base.Types;

namespace Shared.Client.Logic;

internal class SetupState: BusinessLogicState
{
    public SetupState(BusinessLogic businessLogic) : base(businessLogic) { }

    protected override bool IsValidTransition(IInternalState newState) => newState is ProfileState;

    public override async Task ProcessAsync(Time currentTime) => await Logic.ProcessSetupAsync(currentTime);

    public override string ToString() => "setup";
}
