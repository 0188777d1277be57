using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error
{
    /// <summary>
    /// A 406 body: the controller does not serve the API version the client asked for.
    /// </summary>
    public class NotAcceptableRestErrorContract : RestErrorContract
    {
        /// <summary>
        /// An empty or non-JSON body gives a contract with only the body as message.
        /// </summary>
        public static NotAcceptableRestErrorContract FromBody(string body)
        {
            try
            {
                return Serializer.ToObject<NotAcceptableRestErrorContract>(body) ?? new NotAcceptableRestErrorContract { Message = body };
            }
            catch (FormatException)
            {
                return new NotAcceptableRestErrorContract { Message = body };
            }
        }
    }
}
