using System;

using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Certificate has password and needs user to interact with the UI to enter password and provide certificate
/// back to the provider.
/// </summary>
public class EnterPasswordCertificateAction(
    RemedyProperties remedyProperties,
    string message,
    Func<SignedData> createSignedData
) : UserAction(remedyProperties.Id, message, remedyProperties)
{
    public RemedyProperties RemedyProperties { get; } = remedyProperties;

    /// <summary>
    /// Builds the signed data handed back to the provider once the user has entered the certificate
    /// password.
    /// </summary>
    public Func<SignedData> CreateSignedDataFunction { get; } = createSignedData;

    public override string Type => "enterPasswordCertificate";
}
