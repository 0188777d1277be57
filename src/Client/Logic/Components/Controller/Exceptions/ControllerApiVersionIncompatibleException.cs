using System;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions
{
    /// <summary>
    /// The controller answered 406: it does not serve this client's API version. An
    /// ApiVersionIncompatibleException, so the callers' handlers of that case catch it.
    /// </summary>
    public class ControllerApiVersionIncompatibleException : ApiVersionIncompatibleException
    {
        public ControllerApiVersionIncompatibleException(string message, Exception innerException,
            NotAcceptableRestErrorContract errorContract)
            : base(message, innerException)
        {
            ErrorContract = errorContract;
        }

        public NotAcceptableRestErrorContract ErrorContract { get; }
    }
}
