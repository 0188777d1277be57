/*
 * Overrides JSON-RPC error creation so that the Data field, which by default can carry exception
 * details, is always null before an error is sent to the peer.
 */
using System;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Shared.Client.App.Connection.LiveApps.Empower;

public class NoStackTraceJsonRpc(IJsonRpcMessageHandler messageHandler, object target) : JsonRpc(messageHandler, target)
{
    protected override JsonRpcError.ErrorDetail CreateErrorDetails(JsonRpcRequest request, Exception exception)
    {
        var rpcErr = base.CreateErrorDetails(request, exception);
        rpcErr.Data = null;
        return rpcErr;
    }
}
