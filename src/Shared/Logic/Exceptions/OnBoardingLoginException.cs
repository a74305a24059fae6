namespace Shared.Logic.Exceptions;

/// <summary>
/// The first authentication step of on-boarding has expired; the login must start again.
/// </summary>
public class OnBoardingLoginException : Exception;
