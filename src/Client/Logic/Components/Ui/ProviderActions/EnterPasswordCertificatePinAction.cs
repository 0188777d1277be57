using System;

using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Certificate has password and needs user to interact with the UI to enter password and provide certificate
/// back to the provider.
/// </summary>
public class EnterPasswordCertificatePinAction(
    RemedyProperties remedyProperties,
    string message,
    Func<string, SignedData> createSignedData
    ) : UserAction(remedyProperties.Id, message, remedyProperties)
{
    public RemedyProperties RemedyProperties { get; } = remedyProperties;

    /// <summary>
    /// Unlike EnterPasswordCertificateAction, the factory takes a string argument, so the signed
    /// data is built from a value the UI supplies.
    /// </summary>
    public Func<string, SignedData> CreateSignedDataFunction { get; } = createSignedData;

    public string? Pin { get; set; }

    public override string Type => "enterPasswordCertificatePin";
}
