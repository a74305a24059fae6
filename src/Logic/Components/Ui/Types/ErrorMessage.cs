/*
 * Carries an error text with an optional numeric code defaulting to 0, plus an extension reporting
 * whether any text is present.
 */
namespace Shared.Client.Logic.Components.Ui.Types
{
    public class ErrorMessage
    {
        public ErrorMessage(string message, int code = 0)
        {
            Message = message;
            Code = code;
        }

        public string Message { get; }
        public int Code { get; }

        /// <summary>
        /// Returns the message, or an empty string when it is null or empty.
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrEmpty(Message))
            {
                return Message;
            }
            return "";
        }
    }

    public static class ErrorMessageExtensions
    {
        /// <summary>
        /// A null object and an empty message both count as no error.
        /// </summary>
        public static bool HasError(this ErrorMessage errorMessage)
        {
            return !string.IsNullOrEmpty(errorMessage?.Message);
        }
    }
}
