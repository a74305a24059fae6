namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// One pending action in the UI's list.
/// </summary>
public interface IAction;

/// <summary>
/// An action the UI answers by its id.
/// </summary>
public interface IUserAction : IAction
{
    string Id { get; }
}
