namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// The UI side's view of the current session's actions.
/// </summary>
public interface IActionCenterConsumer
{
    IActionCenter ActionCenter { get; }

    List<IAction> GetPendingConsumerActions();

    IUserAction GetUserActionFromId(string id);
}
