using StreamJsonRpc;

namespace Shared.Base.Stream
{
    /// <summary>
    /// StreamJsonRpc's newline-delimited handler over a writer and a reader stream (which may be the
    /// same stream, as AsStream gives).
    /// </summary>
    public class NewLineDelimitedMessageHandlerWrapper : NewLineDelimitedMessageHandler
    {
        public NewLineDelimitedMessageHandlerWrapper(System.IO.Stream writer, System.IO.Stream reader,
                                                     IJsonRpcMessageTextFormatter formatter)
            : base(writer, reader, formatter)
        {
        }
    }
}
