namespace Shared.Client.Tokens;

public enum TokenValidity
{
    Valid,
    AboutToExpire,
    Expiring,
    Expired
}
