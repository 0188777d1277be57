/*
 * Holds the request bodies of the UI's login calls, read with System.Text.Json under the camelCase
 * names in the attributes. A field that the JSON omits keeps its default: null for strings and
 * false for flags.
 */
using System;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class LoginCredentialsContract
{
    [JsonPropertyName("username")] public string Username { get; set; }
    [JsonPropertyName("password")] public string Password { get; set; }
    [JsonPropertyName("rememberMe")] public bool RememberMe { get; set; }
    [JsonPropertyName("useStoredCredentials")] public bool UseStoredCredentials { get; set; }
}

public class LoginCertificateContract
{
    [JsonPropertyName("thumbprint")] public string Thumbprint { get; set; }
    [JsonPropertyName("pin")] public string Pin { get; set; }
    [JsonPropertyName("cancelPin")] public bool CancelPin { get; set; }
    [JsonPropertyName("refresh")] public bool Refresh { get; set; }
}

public class LoginMfaCodeContract
{
    [JsonPropertyName("pin")] public string Pin { get; set; }
}

public class LoginSamlContract
{
    [JsonPropertyName("switchUser")] public bool SwitchUser { get; set; }
    /// <summary>
    /// This is nullable, so an absent instance is null rather than an empty Guid;
    /// LoginSamlContractLogic copies it, along with SwitchUser, onto the ExternalLoginAction.
    /// </summary>
    [JsonPropertyName("liveAppInstance")] public Guid? LiveAppInstance { get; set; }
}
