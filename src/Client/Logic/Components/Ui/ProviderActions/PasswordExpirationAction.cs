using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Warns that the user's password expires soon; acknowledged like any displayed message (respondMessage).
/// </summary>
public class PasswordExpirationAction : DisplayMessageAction
{
    private const string FixedId = "password-expiration";

    public PasswordExpirationAction(string message, DateTime expires)
        : base(FixedId, message, null)
    {
        Expires = expires;
    }

    public DateTime Expires { get; }

    public override string Type => "passwordExpiration";
}
