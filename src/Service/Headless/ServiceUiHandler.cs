using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Service.Configurator;
using Shared.Service.Exceptions;

namespace Shared.Service.Headless;

/// <summary>
/// Answers for the user of the headless service: whenever the session asks for a sign-in, the waiting login
/// action is answered from what the configurator set (LoginAction.ServiceResponse). An action whose last
/// attempt failed waits for a new configuration. Nothing is answered while the platform says the client
/// should not run; suspend and resume pause and unpause the platform tools.
/// </summary>
public class ServiceUiHandler : IDisposable
{
    private readonly StatusProvider _statusProvider;
    private readonly IConfiguratorManager _configuratorManager;
    private readonly IPlatformTools _platformTools;
    private readonly object _lock = new();
    private bool _configurationChanged;

    public ServiceUiHandler(StatusProvider statusProvider, IConfiguratorManager configuratorManager, IPlatformTools platformTools)
    {
        _statusProvider = statusProvider;
        _configuratorManager = configuratorManager;
        _platformTools = platformTools;

        _statusProvider.OnPendingConsumerActionsUpdated += AnswerPendingActionsLater;
        _statusProvider.OnSuspendOrResume += HandleSuspendOrResume;
    }

    public void Dispose()
    {
        _statusProvider.OnPendingConsumerActionsUpdated -= AnswerPendingActionsLater;
        _statusProvider.OnSuspendOrResume -= HandleSuspendOrResume;
    }

    /// <summary>
    /// The configurator changed the configuration: failed sign-ins are tried again with it.
    /// </summary>
    public void ConfigurationChanged()
    {
        _configuratorManager.ReloadConfiguration();
        _configurationChanged = true;
        AnswerPendingActions();
    }

    public ConfiguratorReply Status()
    {
        var actions = _statusProvider.GetPendingConsumerActions();
        var error = _statusProvider.SessionDetailsHandler.SessionDetails.ErrorMessage ??
                    actions.OfType<LoginAction>().Select(a => a.ErrorMessage).FirstOrDefault(e => e.HasError()) ??
                    _statusProvider.SetupLogic.ErrorMessage;
        return new ConfiguratorReply
        {
            Ok = true,
            ConnectionStatus = _statusProvider.ConnectionStatus.ToString(),
            Suspended = _statusProvider.Suspended,
            Profile = _statusProvider.SetupLogic.SelectedProfile?.ExtractedId,
            PendingActions = actions.Select(a => a.Type).ToList(),
            ErrorMessage = error?.Message
        };
    }

    private void AnswerPendingActionsLater()
    {
        // Answering submits the action, which raises this event again inside the login handler: answer
        // outside of it.
        Task.Run(AnswerPendingActions);
    }

    private void AnswerPendingActions()
    {
        if (!_platformTools.ShouldIBeRunning)
        {
            return;
        }

        lock (_lock)
        {
            // A failed sign-in is tried again once the configuration has changed, also when the change came
            // while that sign-in was still being processed.
            foreach (var action in PendingLoginActions().Where(a => !a.Processing))
            {
                if (action.ErrorMessage.HasError())
                {
                    if (!_configurationChanged)
                    {
                        continue;
                    }

                    action.RemoveErrorMessage();
                }

                _configurationChanged = false;
                Answer(action);
            }
        }
    }

    private void Answer(LoginAction action)
    {
        Log.Info($"Answering '{action.Type}' from the configuration.");
        if (action is CertificateLoginAction certificateAction)
        {
            SelectConfiguredCertificate(certificateAction);
        }

        try
        {
            action.ServiceResponse(_configuratorManager);
        }
        catch (ProviderNotSupportedException e)
        {
            Log.Error($"The headless service cannot sign in with '{action.Type}': {e.Message}");
            action.ErrorMessage = new ErrorMessage(e.Message);
        }
    }

    /// <summary>
    /// The certificate the configurator set becomes the action's choice, with its password as the PIN.
    /// </summary>
    private void SelectConfiguredCertificate(CertificateLoginAction action)
    {
        var certificate = _configuratorManager.GetAuthenticationCert();
        if (certificate == null)
        {
            return;
        }

        action.Certificates ??= new List<SecureCertificate>();
        if (action.Certificates.All(c => c.Id != certificate.Id))
        {
            action.Certificates.Add(certificate);
        }

        action.SetCertificateThumbprint(certificate.Id);
        action.Pin = certificate.Pin;
    }

    private IEnumerable<LoginAction> PendingLoginActions()
    {
        return _statusProvider.GetPendingConsumerActions().OfType<LoginAction>();
    }

    private void HandleSuspendOrResume()
    {
        _platformTools.Pause = _statusProvider.Suspended;
        if (!_statusProvider.Suspended)
        {
            AnswerPendingActionsLater();
        }
    }
}
