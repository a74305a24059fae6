namespace Shared.Client.Logic.Interfaces.Ui;

/// <summary>
/// A profile switch, or a logout, has ended.
/// </summary>
public delegate void FinishProfileSwitchDelegate();
