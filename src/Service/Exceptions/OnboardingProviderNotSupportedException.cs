namespace Shared.Service.Exceptions;

/// <summary>
/// On-boarding with two-factor authentication cannot be answered without a user.
/// </summary>
public class OnboardingProviderNotSupportedException(string message) : ProviderNotSupportedException(message);
