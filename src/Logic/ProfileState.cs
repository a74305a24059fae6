/*
 * Profile phase of the client state machine: each step runs the business logic's profile
 * processing, and only setup may follow.
 */
using System.Threading.Tasks;
using Shared.Base.Types;

namespace Shared.Client.Logic;

internal class ProfileState: BusinessLogicState
{
    public ProfileState(BusinessLogic businessLogic) : base(businessLogic) { }
        
    protected override bool IsValidTransition(IInternalState newState) => newState is SetupState;

    public override async Task ProcessAsync(Time currentTime) => await Logic.ProcessProfileAsync(currentTime);

    public override string ToString() => "profile";
}
