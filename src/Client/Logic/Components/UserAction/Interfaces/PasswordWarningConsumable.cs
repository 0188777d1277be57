/*
 * A password expiry warning, which ConsumeAsync shows as the single pending
 * PasswordExpirationAction.
 */
using System;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

public class PasswordWarningConsumable(string message, DateTime expires) : IConsumable
{
    public string Message { get; } = message;
    public DateTime Expires { get; } = expires;
}
