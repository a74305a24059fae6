using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// Carries an already localized message up to the login and setup logic, and on to the UI.
/// </summary>
public class ErrorMessageException : Exception
{
    public ErrorMessageException(string message, int code = 0) : base(message)
    {
        ErrorMessage = new ErrorMessage(message, code);
    }

    /// <summary>
    /// The detail (such as the controller's own text) follows the message in brackets.
    /// </summary>
    public ErrorMessageException(string message, string? detail)
        : this(string.IsNullOrEmpty(detail) ? message : $"{message} ({detail})")
    {
    }

    public ErrorMessage ErrorMessage { get; }
}

/// <summary>
/// The controller could not be reached.
/// </summary>
public class IOErrorMessageException(string message) : ErrorMessageException(message);
