using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Hands the credentials to the sign-in form; the login logic signs in with them on its next pass
/// and shows the outcome in the state. The login logic stores remembered credentials in the data
/// folder's storage, which takes no crypto key.
/// </summary>
public class LoginCredentialsContractLogic(LoginCredentialsContract contract, string? cryptoKey) : IncomingContractLogic<LoginCredentialsContract>(contract)
{
    public override Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        LoginAction(statusProvider).LoginCredentials(Contract.Username, Contract.Password, Contract.RememberMe, Contract.UseStoredCredentials);
        return Task.FromResult<object?>(null);
    }
}
