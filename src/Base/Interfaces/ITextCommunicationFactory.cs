namespace Shared.Base.Interfaces
{
    /// <summary>
    /// Opens a byte stream to a local service that speaks a text protocol (e.g. newline-delimited JSON-RPC).
    /// </summary>
    public interface ITextCommunicationFactory
    {
        /// <summary>
        /// Throws IOException when the service cannot be reached.
        /// </summary>
        System.IO.Stream Connect();
    }
}
