/*
 * Wraps one UI connection. The text-message channel is exposed as a stream, framed as
 * newline-delimited JSON, and served by a JSON-RPC endpoint whose target is an EmpowerRpcService.
 * The incoming and outgoing contract logic share the status provider. The owner subscribes to
 * OnDisconnect, calls Start to begin listening, and calls Dispose when done; any disconnect
 * reported by the JSON-RPC layer is forwarded as OnDisconnect.
 */
using System;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using Shared.Base;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Communication;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Shared.Client.App.Connection.LiveApps.Empower;

public class EmpowerLiveApp : IDisposable
{
    private readonly JsonRpc _jsonRpc;
    private readonly EmpowerIncomingContractLogic _incomingContractLogic;
    private readonly EmpowerOutgoingContractLogic _outgoingContractLogic;

    private object JsonRpcService { get; }

    public event Action OnDisconnect;

    public EmpowerLiveApp(ITextMessageCommunication communication, StatusProvider statusProvider, bool isWeb)
    {
        // One GUID per connection, passed to both the RPC service and the outgoing contract logic.
        var logLineage = Guid.NewGuid();
        _incomingContractLogic = new EmpowerIncomingContractLogic(statusProvider);
        JsonRpcService = new EmpowerRpcService(statusProvider, _incomingContractLogic, isWeb, logLineage);

        var stream = communication.AsStream("EmpowerRpc");
        var empowerMessageHandler = new NewLineDelimitedMessageHandlerWrapper(stream, stream, new SystemTextJsonFormatter());
        // ExceptionSettings.UntrustedData restricts which exception types are deserialized from
        // the peer, and NoStackTraceJsonRpc strips the error data from outgoing error replies.
        _jsonRpc = new NoStackTraceJsonRpc(empowerMessageHandler, JsonRpcService)
        {
            ExceptionOptions = ExceptionSettings.UntrustedData, TraceSource = LogTraceSourceCreator.CreateDefaultTraceSource("Empower")
        };
        _jsonRpc.Disconnected += JsonRpcOnDisconnected;

        var empowerContractSender = new EmpowerContractSender(_jsonRpc);
        _outgoingContractLogic = new EmpowerOutgoingContractLogic(statusProvider, empowerContractSender, logLineage);
    }

    private void JsonRpcOnDisconnected(object sender, JsonRpcDisconnectedEventArgs args)
    {
        // Stream errors and local disposal are treated as normal ends and are not logged as
        // warnings, but OnDisconnect fires in every case.
        if (args != null && args.Reason != DisconnectedReason.StreamError && args.Reason != DisconnectedReason.LocallyDisposed)
        {
            Log.Warn($"UI JSON-RPC connection has failed: '{args.Description}' ('{args.Reason}')");
        }

        OnDisconnect?.Invoke();
    }

    public void Start()
    {
        _jsonRpc.StartListening();
    }

    public async Task<bool> PingAsync(int timeoutMilliseconds)
    {
        try
        {
            using var tokenSource = CommunicationHelper.GetTimeoutTokenSource(timeoutMilliseconds);
            // Ping is a notification, so true means it was sent before the timeout, not that the
            // UI answered. Any exception, including the timeout, yields false.
            await _jsonRpc.NotifyWithParameterObjectAsync("ping", new { })
                .WithCancellation(tokenSource.Token);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void Dispose()
    {
        _incomingContractLogic.Dispose();
        _outgoingContractLogic.Dispose();
        _jsonRpc.Dispose();
    }
}
