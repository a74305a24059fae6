/*
 * Pairs a request's result with the exception that came with it.
 */
using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class AsyncRequestResult<T>(T result, Exception exception)
{
    public readonly Exception Exception = exception;
    public readonly T Result = result;
}
