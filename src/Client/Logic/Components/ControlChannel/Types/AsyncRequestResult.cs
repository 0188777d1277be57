using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// The outcome of an asynchronous request: its result, or the error it failed with (may be null).
    /// </summary>
    public class AsyncRequestResult<T>
    {
        public AsyncRequestResult(T result, Exception error)
        {
            Result = result;
            Error = error;
        }

        public T Result { get; }
        public Exception Error { get; }
    }
}
