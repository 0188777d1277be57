/*
 * Holds a user name and a plain-text password; JSON deserialization goes through the string
 * constructor.
 */
using System.Text.Json.Serialization;
using Shared.Cryptography;

namespace Shared.Client.Tokens;

/// <summary>
/// A user name and password (stored as JSON by the credential stores).
/// </summary>
public class Credentials
{
    [JsonConstructor]
    public Credentials(string username, string password)
    {
        Username = username;
        Password = password;
    }

    /// <summary>
    /// Converts the secure password to a plain string at once; a null password stays null.
    /// </summary>
    public Credentials(string username, SecureBytes securePassword)
        : this(username, securePassword?.ToUnsecureString())
    {
    }

    [JsonPropertyName("username")]
    public string Username { get; }

    [JsonPropertyName("password")]
    public string Password { get; }

    /// <summary>
    /// Builds a new SecureBytes on each read.
    /// </summary>
    [JsonIgnore]
    public SecureBytes SecurePassword => Password == null ? null : new SecureBytes(Password);

    /// <summary>
    /// True when either part is null or empty, e.g. a user name with an empty password.
    /// </summary>
    public bool IsNullOrEmpty() => string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password);
}
