/*
 * Hands out a callback that stores the outcome of an asynchronous request, and lets a caller check
 * for that outcome and take it. Writing, checking and taking all lock one object, so a result is
 * always stored and read as a whole. Taking the result clears it, so each collected result can be
 * read only once.
 */
using System;
using System.Threading;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel
{
    using Debug = Shared.Debug.Log;
    public class ControlChannelRequestHandler : IControlChannelRequestHandler
    {
        private readonly string _debugName;
        private AsyncRequestResult<bool>? _result;
        private readonly object _requestLock;
        private readonly AutoResetEvent _waitForResult;

        public ControlChannelRequestHandler(string debugName)
        {
            _debugName = debugName;
            _requestLock = new object();
            _waitForResult = new AutoResetEvent(false);
        }

        /// <summary>
        /// Returns CollectResult as a delegate. Every request created here writes into the same
        /// slot, so a newer result overwrites one that has not been read yet.
        /// </summary>
        public Action<AsyncRequestResult<bool>, string> CreateRequest()
        {
            return CollectResult;
        }

        private void CollectResult(AsyncRequestResult<bool> requestResult, string requesterName)
        {
            lock (_requestLock)
            {
                Debug.Trace(_debugName.CreateCallerLog($"Collected result for '{requesterName}' with result '{requestResult.Result}' and exception '{requestResult.Exception}'."));
                if (!requestResult.Result)
                {
                    Debug.Debug(_debugName.CreateCallerLog($"Request for '{requesterName}' failed with exception '{requestResult.Exception}'."));
                }
                // A fresh copy is stored instead of the caller's object.
                _result = new AsyncRequestResult<bool>(requestResult.Result, requestResult.Exception);
                _waitForResult.Set();
            }
        }

        /// <summary>
        /// Clears the slot before answering. A stored exception is rethrown instead of returning
        /// Result, and with nothing collected the answer is false.
        /// </summary>
        public bool GetResult()
        {
            lock (_requestLock)
            {
                var result = _result;
                _result = null;
                if (result?.Exception != null)
                {
                    throw result.Exception;
                }

                return result?.Result ?? false;
            }
        }

        public bool ResultCollected()
        {
            lock (_requestLock)
            {
                return _result is not null;
            }
        }
    }
}
