/*
 * Sends one-way JSON-RPC notifications to the UI over the supplied JsonRpc. Each public method
 * sends one kind of message, model updates, stored settings, web links or SAML links, under a
 * fixed method name.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Communication;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower;

public class EmpowerContractSender(JsonRpc jsonRpc)
{
    public void SendSetModel(SetModelContract contract)
    {
        SendContract("setModel", contract);
    }

    /// <summary>
    /// Send StoredSettingsContract with controller defined settings
    /// </summary>
    /// <param name="storedSettingsContract">UI can forward it on next service start</param>
    public void SendStoredSettings(StoredSettingsContract storedSettingsContract)
    {
        SendContract("storedSettings", storedSettingsContract);
    }

    public void SendWeblink(WeblinkContract weblinkContract)
    {
        SendContract("webLink", weblinkContract);
    }

    /// <summary>
    /// Uses the same contract type as SendWeblink and differs only in the method name.
    /// </summary>
    public void SendSamlLink(WeblinkContract weblinkContract)
    {
        SendContract("samlLink", weblinkContract);
    }

    /// <summary>
    /// Each notification is bounded by the timeout token from CommunicationHelper. IO, cancellation
    /// and aggregate exceptions thrown by this call are logged rather than rethrown, so callers
    /// need no error handling.
    /// </summary>
    private void SendContract(string method, object contract)
    {
        try
        {
            using var timeout = CommunicationHelper.GetTimeoutTokenSource();

            jsonRpc.NotifyWithParameterObjectAsync(method, contract)
                .WithCancellation(timeout.Token);
        }
        catch (Exception e) when (e is IOException or TaskCanceledException or AggregateException)
        {
            Log.Error($"Sending empower contract failed: {e.Message}");
        }
    }
}
