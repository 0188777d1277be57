/*
 * Base login action whose Authenticating flag mirrors the processing state. PlapResponse forwards
 * to ServiceResponse, which throws ProviderNotSupportedException unless a subclass overrides it.
 * SubmitWithLinks records GoToLogin before it submits with processing.
 */
using Shared.Client.App.Interfaces;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public abstract class LoginAction : ProcessingAction, ILoginAction
{
    public bool GoToLogin { get; private set; }

    public bool Authenticating
    {
        get => Processing;
        set => Processing = value;
    }

    public void SubmitWithLinks(bool goToLogin = false)
    {
        GoToLogin = goToLogin;
        SubmitWithProcessing();
    }

    public void PlapResponse(IConfiguratorManager configurationManager)
    {
        ServiceResponse(configurationManager);
    }

    public virtual void ServiceResponse(IConfiguratorManager configurationManager)
    {
        throw new ProviderNotSupportedException("Identity provider is not supported");
    }
}
