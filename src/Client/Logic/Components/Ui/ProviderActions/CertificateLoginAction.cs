/*
 * Carries the UI state of a certificate login: the offered certificates, the current selection and
 * the PIN-entry flags; a service response submits it unchanged.
 */
using System.Collections.Generic;
using System.Security;

using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class CertificateLoginAction : AuthenticationLoginAction
{
    public List<SecureCertificate>? Certificates { get; set; }
    public SecureCertificate? SelectedCertificate { get; set; }
    public bool UsePinCaching { get; set; }
    public SecureString? Pin { get; set; }
    public bool ShowPinUi { get; set; }
    public bool CancelPinUi { get; set; }
    public bool CleanPin { get; set; }
    public bool Refresh { get; set; }

    /// <summary>
    /// Matches by Id. An unknown thumbprint or a null list clears the selection, and any change of
    /// the selected Id, including to or from none, sets CleanPin.
    /// </summary>
    public void SetCertificateThumbprint(string certificateThumbprint)
    {
        string? oldThumbprint = SelectedCertificate?.Id;
        SelectedCertificate = Certificates?.Find(cert => cert.Id == certificateThumbprint);

        if (oldThumbprint != SelectedCertificate?.Id)
        {
            CleanPin = true;
        }
    }

    /// <summary>
    /// Drops the PIN and tells the UI to cancel its prompt.
    /// </summary>
    public void SetCancelPin()
    {
        Pin = null;
        CancelPinUi = true;
    }

    public override void ServiceResponse(IConfiguratorManager configurationManager)
    {
        Submit();
    }
}
