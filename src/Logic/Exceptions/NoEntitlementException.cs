namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// The controller authorized the user but returned no entitlement token.
/// </summary>
public class NoEntitlementException : Exception;
