using System;
using System.Collections.Specialized;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// SAML sign-in: sends the UI the IdP link (samlLink) with the listener's address as returnUrl and takes the
/// SAMLResponse the browser brings back (query or form) as the provider's token.
/// </summary>
public class SamlHandler(SamlProvider provider, IActionCenter actionCenter) : ProviderHandler
{
    private string _returnUrl;

    /// <summary>
    /// The link is sent whether or not an auto-login is running: only the browser can sign in.
    /// </summary>
    public override bool RenewToken(System.Action onInput, Guid? liveAppInstance, bool switchUser, bool autoLoginOngoing)
    {
        if (string.IsNullOrEmpty(provider.RedirectUrl))
        {
            Log.Warn($"SAML provider '{provider.Name}' has no sign-in URL.");
            throw new ErrorMessageException(DisplayMessages.SamlFailed);
        }

        provider.DiscardToken();
        _returnUrl = StartListener("saml", parameters => Task.FromResult(HandleAnswer(parameters, onInput)));
        SendLink(liveAppInstance);
        return false;
    }

    /// <summary>
    /// Sends the link again (the UI may have lost it), for the same listener.
    /// </summary>
    public void Retry(SamlProvider samlProvider, Guid? liveAppInstance)
    {
        if (_returnUrl == null)
        {
            throw new ErrorMessageException(DisplayMessages.SamlFailed);
        }

        SendLink(liveAppInstance);
    }

    private System.Action HandleAnswer(NameValueCollection parameters, System.Action onInput)
    {
        var samlResponse = parameters["SAMLResponse"];
        if (string.IsNullOrEmpty(samlResponse))
        {
            return null;
        }

        Log.Info($"SAML response received for '{provider.Name}'.");
        provider.Token = samlResponse;
        return onInput;
    }

    private void SendLink(Guid? liveAppInstance)
    {
        var link = AppendQuery(provider.RedirectUrl, "returnUrl=" + Uri.EscapeDataString(_returnUrl));
        Log.Info($"Sending SAML sign-in link for '{provider.Name}' to the UI.");
        actionCenter.SendSamlLink(link, liveAppInstance);
    }

    public override void CleanUp()
    {
        base.CleanUp();
        _returnUrl = null;
    }
}
