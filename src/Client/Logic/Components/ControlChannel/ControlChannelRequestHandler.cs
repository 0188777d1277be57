using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel
{
    /// <summary>
    /// Holds the outcome of one control-channel request. CreateRequest gives the callback that completes it (from
    /// any thread); the owner polls ResultCollected and then reads GetResult.
    /// </summary>
    public class ControlChannelRequestHandler : IControlChannelRequestHandler
    {
        private readonly string _debugName;
        private volatile AsyncRequestResult<bool> _result;

        public ControlChannelRequestHandler(string debugName)
        {
            _debugName = debugName;
        }

        public Action<AsyncRequestResult<bool>, string> CreateRequest()
        {
            return (result, method) =>
            {
                if (result.Error != null)
                {
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Request '{method}' failed: {result.Error.GetType().Name} {result.Error.Message}"));
                }

                _result = result;
            };
        }

        public bool ResultCollected()
        {
            return _result != null;
        }

        /// <summary>
        /// Throws the request's error when it has one (e.g. ClaimsTokenInvalidException); false when it failed
        /// without one or has no result yet.
        /// </summary>
        public bool GetResult()
        {
            var result = _result;
            if (result?.Error != null)
            {
                throw result.Error;
            }

            return result?.Result ?? false;
        }
    }
}
