using Shared.Http.Exceptions;

namespace Shared.Logic.Exceptions;

/// <summary>
/// The controller dropped the RADIUS challenge state; a new challenge must be started.
/// </summary>
public class RadiusReinitializeException(HttpException innerException, string? challengeErrorMessage)
    : Exception(innerException.Message, innerException)
{
    public string? ChallengeErrorMessage { get; } = challengeErrorMessage;
}
