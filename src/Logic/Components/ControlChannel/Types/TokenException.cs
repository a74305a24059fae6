using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// Base of the token rejections a gateway reports; TokenId names the rejected token.
/// </summary>
public class TokenException : Exception
{
    public TokenException(string message, Exception innerException, string tokenId) : base(message, innerException)
    {
        TokenId = tokenId;
    }

    public string TokenId { get; }
}
