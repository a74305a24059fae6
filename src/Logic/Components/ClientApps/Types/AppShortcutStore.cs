namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// The user's app shortcuts, written into log packages.
/// </summary>
public class AppShortcutStore;
