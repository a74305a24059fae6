namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// Stands, by its identity, for the control channel whose remedies carry it.
/// </summary>
public class ConsumableProperties;
