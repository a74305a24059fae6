using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions;

/// <summary>
/// The controller answered 406: it does not serve the API version this client speaks.
/// </summary>
public class ControllerApiVersionIncompatibleException(string message, Exception innerException, NotAcceptableRestErrorContract? responseBody)
    : ApiVersionIncompatibleException(message, innerException)
{
    public NotAcceptableRestErrorContract? ResponseBody { get; } = responseBody;
}
