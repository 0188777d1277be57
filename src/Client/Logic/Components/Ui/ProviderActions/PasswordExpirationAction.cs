using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Warns that the user's password expires soon. Submit acknowledges it.
/// </summary>
public class PasswordExpirationAction : UserAction
{
    private const string FixedId = "password-expiration";

    public PasswordExpirationAction(string message, DateTime expires)
        : base(FixedId, message, null!, null!, false)
    {
        Expires = expires;
    }

    public DateTime Expires { get; }

    public override string Type => "passwordExpiration";
}
