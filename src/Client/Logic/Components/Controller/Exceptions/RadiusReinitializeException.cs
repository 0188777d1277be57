using System;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions
{
    /// <summary>
    /// A RADIUS challenge was rejected: it has to be started again. ErrorMessage is the
    /// controller's message, if any.
    /// </summary>
    public class RadiusReinitializeException : Exception
    {
        public RadiusReinitializeException(HttpException exception, string errorMessage)
            : base(errorMessage ?? exception.Message, exception)
        {
            ErrorMessage = errorMessage;
        }

        public string ErrorMessage { get; }
    }
}
