using System;

namespace Shared.Communication.Rpc
{
    /// <summary>
    /// A JSON-RPC request answered with an error.
    /// </summary>
    public class RpcException : Exception
    {
        public RpcException(RpcError rpcError) : base(rpcError?.Message)
        {
            RpcError = rpcError;
        }

        public RpcError RpcError { get; }
    }
}
