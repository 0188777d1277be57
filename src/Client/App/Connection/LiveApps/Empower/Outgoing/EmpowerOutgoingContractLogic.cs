/*
 * Subscribes to four StatusProvider events on construction and turns each one into a single
 * message through EmpowerContractSender. Every send goes through Send, which holds one lock and
 * checks the disposed flag. Messages to this connection are therefore serialized, and none is sent
 * after Dispose has set the flag. On each state change the whole model is rebuilt from
 * StatusProvider. Pending actions are serialized by their runtime type through ActionOptions,
 * which renames properties with LeadingCapitalsLowerCase and strips secrets with LeaveOutSecrets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Cryptography;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing;

/// <summary>
/// Pushes the client's state to one UI connection: setModel on every state change, storedSettings, webLink and
/// samlLink (a SAML link with an instance goes only to the connection that asked for it). Dispose unsubscribes.
/// </summary>
public class EmpowerOutgoingContractLogic : IDisposable
{
    /// <summary>
    /// Properties the model never carries: what the user typed and what only the client uses.
    /// </summary>
    private static readonly HashSet<string> SecretNames = new(StringComparer.OrdinalIgnoreCase) { "Password", "Pin", "Otp", "Fido2Pin" };

    /// <summary>
    /// Shared by every instance. Enums are written as strings, and LeaveOutSecrets runs on each
    /// contract the resolver builds, so a new action type needs no registration to have its secret
    /// properties dropped.
    /// </summary>
    private static readonly JsonSerializerOptions ActionOptions = new()
    {
        PropertyNamingPolicy = new LeadingCapitalsLowerCase(),
        Converters = { new JsonStringEnumConverter() },
        TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { LeaveOutSecrets } }
    };

    private readonly StatusProvider _statusProvider;
    private readonly EmpowerContractSender _contractSender;
    private readonly Guid _logLineage;
    /// <summary>
    /// Guards both _disposed and every send, so a send in progress always finishes before Dispose
    /// can mark the object disposed.
    /// </summary>
    private readonly object _sendLock = new();
    private bool _disposed;

    public EmpowerOutgoingContractLogic(StatusProvider statusProvider, EmpowerContractSender contractSender, Guid logLineage)
    {
        _statusProvider = statusProvider;
        _contractSender = contractSender;
        _logLineage = logLineage;

        // Handlers run on whichever thread raises the event; Send is what orders them.
        _statusProvider.OnSendCurrentState += SendCurrentState;
        _statusProvider.OnSendStoredSettings += SendStoredSettings;
        _statusProvider.OnSendWeblink += SendWeblink;
        _statusProvider.OnSendSamlLink += SendSamlLink;
    }

    public void Dispose()
    {
        lock (_sendLock)
        {
            if (_disposed)
            {
                return;
            }

            // Once this flag is set under the lock, later sends are skipped. The unsubscriptions
            // below happen outside the lock, so an event raised in between reaches Send and is
            // dropped there.
            _disposed = true;
        }

        _statusProvider.OnSendCurrentState -= SendCurrentState;
        _statusProvider.OnSendStoredSettings -= SendStoredSettings;
        _statusProvider.OnSendWeblink -= SendWeblink;
        _statusProvider.OnSendSamlLink -= SendSamlLink;
    }

    /// <summary>
    /// The model is built under the send lock, so models go out in the order they were built. A model read while
    /// another thread changed one of its collections is built again rather than dropped.
    /// </summary>
    private void SendCurrentState()
    {
        Send(() =>
        {
            // On attempts 1 and 2, an InvalidOperationException or ArgumentException, such as a
            // collection modified while it was enumerated, is logged and the model is built again.
            // On attempt 3 the filter is false, so the exception leaves Send and reaches whoever
            // raised the event. Trace: fails at 1, continue; fails at 2, continue; fails at 3,
            // thrown.
            for (var attempt = 1; ; attempt++)
            {
                SetModelContract model;
                try
                {
                    model = CreateModel();
                }
                catch (Exception e) when (e is InvalidOperationException or ArgumentException && attempt < 3)
                {
                    Log.Debug($"[{_logLineage}] Model read while it changed: {e.Message}");
                    continue;
                }

                _contractSender.SendSetModel(model);
                return;
            }
        });
    }

    private void SendStoredSettings(string secureStorageBlob)
    {
        // Built before taking the lock, so ClientSettings is read when the event fires. The blob
        // itself is passed on unchanged.
        var contract = new StoredSettingsContract
        {
            StoredSettingsBlob = secureStorageBlob,
            ControllerSettings = UiControllerSettingsContract.From(_statusProvider.ClientSettings)
        };
        Send(() => _contractSender.SendStoredSettings(contract));
    }

    private void SendWeblink(string url)
    {
        Send(() => _contractSender.SendWeblink(new WeblinkContract { Url = url }));
    }

    private void SendSamlLink(string url, Guid? liveAppInstance)
    {
        // A null instance means the link goes to every connection. Otherwise only the logic whose
        // _logLineage equals the instance sends it, so the lineage Guid also serves as this
        // connection's instance id.
        if (liveAppInstance != null && liveAppInstance != _logLineage)
        {
            return;
        }

        Send(() => _contractSender.SendSamlLink(new WeblinkContract { Url = url }));
    }

    private void Send(System.Action send)
    {
        lock (_sendLock)
        {
            if (!_disposed)
            {
                send();
            }
        }
    }

    /// <summary>
    /// Reads StatusProvider without any lock of its own, so a collection can change in the middle
    /// of a read; SendCurrentState's retry covers that. With no selected profile, profile switch or
    /// error, the matching fields stay null. AppShortcuts is assigned from the store without a copy
    /// being made here.
    /// </summary>
    private SetModelContract CreateModel()
    {
        var setupLogic = _statusProvider.SetupLogic;
        var details = _statusProvider.SessionDetailsHandler.SessionDetails;
        var lastSwitch = _statusProvider.AppSettings.LastProfileSwitch;

        return new SetModelContract
        {
            ConnectionStatus = _statusProvider.ConnectionStatus.ToString(),
            Suspended = _statusProvider.Suspended,
            Profiles = setupLogic.Profiles.Select(ProfileModel.From).ToList(),
            SelectedProfile = setupLogic.SelectedProfile?.ExtractedId,
            ProfileSelectionOngoing = _statusProvider.ProfileSelectionOngoing,
            ProfileSwitching = lastSwitch?.SwitchingStatus.ToString(),
            ProfileSwitchingTime = lastSwitch?.Timestamp,
            PendingActions = _statusProvider.GetPendingConsumerActions().Select(ToModel).ToList(),
            Sites = SiteModel.From(_statusProvider),
            Entitlements = EntitlementModel.From(_statusProvider),
            AppShortcuts = _statusProvider.AppShortcutStore.Apps,
            Settings = AppSettingsModel.From(_statusProvider.AppSettings),
            HasUserApproval = setupLogic.SettingsManager.HasUserApproval,
            ControllerSettings = UiControllerSettingsContract.From(_statusProvider.ClientSettings),
            HelpUrl = _statusProvider.HelpUrl,
            PortalBannerShown = details.PortalBannerShown,
            ErrorMessage = details.ErrorMessage?.Message,
            ProfileErrorMessage = setupLogic.ErrorMessage?.Message
        };
    }

    /// <summary>
    /// The action's public properties (its type among them), without secrets.
    /// </summary>
    private static JsonElement ToModel(IAction action)
    {
        try
        {
            // Serializing by the runtime type includes the concrete action's properties, not only
            // those declared on IAction.
            return JsonSerializer.SerializeToElement(action, action.GetType(), ActionOptions);
        }
        catch (NotSupportedException e)
        {
            // Thrown when a property's type cannot be serialized. The fallback uses default
            // options and carries only the literal "type" key, so the UI still sees the action.
            Log.Warn($"Action '{action.Type}' sent without its fields: {e.Message}");
            return JsonSerializer.SerializeToElement(new { type = action.Type });
        }
    }

    private static void LeaveOutSecrets(JsonTypeInfo typeInfo)
    {
        // Only object contracts have properties. Collections, primitives and other kinds pass
        // through unchanged.
        if (typeInfo.Kind != JsonTypeInfoKind.Object)
        {
            return;
        }

        // ToList copies the properties so Remove does not change the list being enumerated. Name
        // is the JSON name after LeadingCapitalsLowerCase, for example Fido2Pin becomes fido2Pin,
        // and that is why SecretNames ignores case.
        foreach (var property in typeInfo.Properties.ToList())
        {
            var type = property.PropertyType;
            if (SecretNames.Contains(property.Name) || typeof(Delegate).IsAssignableFrom(type) ||
                type == typeof(SecureBytes) || type == typeof(SecureString))
            {
                typeInfo.Properties.Remove(property);
            }
        }
    }

    /// <summary>
    /// camelCase that lowers a whole leading abbreviation: FIDO2 -> fido2, FIDO2PinRequired -> fido2PinRequired.
    /// </summary>
    private sealed class LeadingCapitalsLowerCase : JsonNamingPolicy
    {
        public override string ConvertName(string name)
        {
            // Counts leading characters that are not lowercase; digits count. FIDO2PinRequired: F,
            // I, D, O, 2 and P are counted and stop at i, so run is 6.
            var run = 0;
            while (run < name.Length && !char.IsLower(name[run]))
            {
                run++;
            }

            // When lowercase letters follow the run, its last capital starts the next word and
            // keeps its case. FIDO2PinRequired gives end 5, so fido2 + PinRequired. FIDO2 fills
            // the whole name and becomes fido2. Type has run 1 and becomes type. An empty name
            // stays empty.
            var end = run == name.Length || run <= 1 ? run : run - 1;
            return name[..end].ToLowerInvariant() + name[end..];
        }
    }
}
