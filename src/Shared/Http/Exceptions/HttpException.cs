/*
 * Wraps a failed controller response's status and body as an exception, with one subclass for each
 * status that callers handle specially, so they can catch by type.
 */
namespace Shared.Http.Exceptions;

/// <summary>
/// A non-success HTTP status from the controller, with the response body.
/// </summary>
public class HttpException(int statusCode, string message, string? body) : Exception(message)
{
    public int StatusCode { get; } = statusCode;

    public string? Body { get; } = body;

    /// <summary>
    /// Picks the subclass that matches the status: 404 gives HttpNotFoundException, while 500 or
    /// any other unlisted code gives a plain HttpException with StatusCode set to that code.
    /// </summary>
    public static HttpException FromStatus(int statusCode, string message, string? body) => statusCode switch
    {
        303 => new HttpSeeOtherException(message, body),
        401 => new HttpUnauthorizedException(message, body),
        402 => new HttpLicenseException(message, body),
        404 => new HttpNotFoundException(message, body),
        405 => new HttpNotAllowedException(message, body),
        406 => new HttpNotAcceptableException(message, body),
        412 => new HttpPreconditionFailedException(message, body),
        _ => new HttpException(statusCode, message, body),
    };
}

/// <summary>
/// Each subclass fixes its own status code, so StatusCode agrees with the type whether the
/// exception is built directly or through FromStatus.
/// </summary>
public class HttpSeeOtherException(string message, string? body) : HttpException(303, message, body);

public class HttpUnauthorizedException(string message, string? body) : HttpException(401, message, body);

public class HttpLicenseException(string message, string? body) : HttpException(402, message, body);

public class HttpNotFoundException(string message, string? body) : HttpException(404, message, body);

public class HttpNotAllowedException(string message, string? body) : HttpException(405, message, body);

public class HttpNotAcceptableException(string message, string? body) : HttpException(406, message, body);

public class HttpPreconditionFailedException(string message, string? body) : HttpException(412, message, body);
