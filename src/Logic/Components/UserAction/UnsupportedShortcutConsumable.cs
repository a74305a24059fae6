using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// An app shortcut of the source could not be launched.
/// </summary>
public class UnsupportedShortcutConsumable(string source) : IConsumable
{
    public string Source { get; } = source;
}
