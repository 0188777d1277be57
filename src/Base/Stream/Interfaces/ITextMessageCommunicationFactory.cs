namespace Shared.Base.Stream.Interfaces
{
    /// <summary>
    /// Opens the text message channel to one site (its gateway's control channel).
    /// </summary>
    public interface ITextMessageCommunicationFactory
    {
        ITextMessageCommunication Create(string siteId);
    }
}
