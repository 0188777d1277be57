using System.Threading.Tasks;

namespace Shared.Base.Stream.Interfaces
{
    /// <summary>
    /// A channel of text messages. SendMessage takes text that may arrive in fragments; a message
    /// ends with '\n'. ReadMessage returns one message and throws IOException once the channel is
    /// closed.
    /// </summary>
    public interface ITextMessageCommunication
    {
        string ReadMessage();
        Task<string> ReadMessageAsync();
        void SendMessage(string message);
        Task SendMessageAsync(string message);
    }
}
