using Shared.Client.Logic.Components.Profiles;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// One signed-in (or signing-in) session to one profile's controller.
/// </summary>
public interface ISessionLogic
{
    Profile? Profile { get; }

    DateTimeOffset UnavailableAt { get; set; }
}
