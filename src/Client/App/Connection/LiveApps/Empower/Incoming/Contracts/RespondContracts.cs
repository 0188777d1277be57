/*
 * Holds the bodies of the UI's answers to pending user actions. Each Id names the action that the
 * contract logic resolves, and the other fields carry the value that action asked for.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// Answer to the user action with this id.
/// </summary>
public class RespondGenericContract
{
    [JsonPropertyName("id")] public string Id { get; set; }
}

public class UserActionContract
{
    [JsonPropertyName("id")] public string Id { get; set; }
}

public class MessageOfTheDayContract
{
    [JsonPropertyName("id")] public string Id { get; set; }
}

public class AppTriggeredContract
{
    [JsonPropertyName("id")] public string Id { get; set; }
}

public class AppCancelledContract
{
    [JsonPropertyName("id")] public string Id { get; set; }
}

public class RespondCredentialsContract
{
    [JsonPropertyName("id")] public string Id { get; set; }
    [JsonPropertyName("password")] public string Password { get; set; }
}

/// <summary>
/// Shared by the gateway certificate PIN answer and the renewal certificate PIN answer; both write
/// the value to the action's Pin.
/// </summary>
public class RespondCertificatePinContract
{
    [JsonPropertyName("id")] public string Id { get; set; }
    [JsonPropertyName("pin")] public string Pin { get; set; }
}

public class RespondMfaContract
{
    [JsonPropertyName("id")] public string Id { get; set; }
    /// <summary>
    /// The code answer writes this to OtpAction.Otp, and the FIDO2 PIN answer writes it to
    /// OtpAction.Fido2Pin.
    /// </summary>
    [JsonPropertyName("pin")] public string Pin { get; set; }
}

public class RespondReasonContract
{
    [JsonPropertyName("id")] public string Id { get; set; }
    [JsonPropertyName("reason")] public string Reason { get; set; }
}
