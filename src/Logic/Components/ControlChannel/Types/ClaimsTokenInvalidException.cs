using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// Exception thrown regarding invalid ClaimsToken state.
/// </summary>
public class ClaimsTokenInvalidException : TokenException
{
    /// <inheritdoc cref="TokenException"/>
    public ClaimsTokenInvalidException(string message, Exception innerException, string tokenId) : base(message, innerException, tokenId)
    {
    }
}
