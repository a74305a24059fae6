/*
 * Declares a settings type that has only an empty parameterless constructor.
 */
namespace Shared.Client.Logic.Components.Ui.Types
{
    public class UiSettings
    {
        public UiSettings()
        {
        }
    }
}
