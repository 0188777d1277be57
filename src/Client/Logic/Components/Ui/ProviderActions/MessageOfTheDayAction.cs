/*
 * User action of type messageOfTheDay. Every instance shares the fixed id message-of-the-day, and
 * each one also records the collective it belongs to.
 */
using System;
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class MessageOfTheDayAction : UserAction
    {
        private const string FixedId = "message-of-the-day";
        public readonly string? Collective;

        public MessageOfTheDayAction(string collective, string message)
            : base(FixedId, message, null!, null!, false)
        {
            Collective = collective;
        }

        public override string ToString()
        {
            return "Message: " + Message;
        }

        public override string Type => "messageOfTheDay";
    }
}
