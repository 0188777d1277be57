/*
 * User action of type displayMessage, built from an id, a text and an optional group id; ToString
 * prints only the message.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Display a message on the status page.
    /// </summary>
    public class DisplayMessageAction : UserAction
    {
        public DisplayMessageAction(string id, string message, string? groupId)
            : base(id, message, null!, groupId, false)
        {
        }

        public override string ToString()
        {
            return "Message: " + Message;
        }

        public override string Type => "displayMessage";
    }
}
