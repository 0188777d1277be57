using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream
{
    public static class TextMessageCommunicationExtensions
    {
        /// <summary>
        /// A byte stream over the channel for newline-delimited protocols: each message read comes
        /// back as one line ending in '\n', each complete line written goes out as one message
        /// (with its '\n'). Disposing the stream disposes the channel.
        /// </summary>
        public static System.IO.Stream AsStream(this ITextMessageCommunication communication, string name)
        {
            return new TextMessageStream(communication, name);
        }
    }
}
