/*
 * Base for onboarding login actions; a service response throws
 * OnboardingProviderNotSupportedException unless a subclass overrides ServiceResponse.
 */
using Shared.Client.App.Interfaces;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public abstract class OnboardingLoginAction : LoginAction
{
    public override void ServiceResponse(IConfiguratorManager configurationManager)
    {
        throw new OnboardingProviderNotSupportedException("On-boarding with two-factor authentication is not supported");
    }
}
