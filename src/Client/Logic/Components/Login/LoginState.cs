namespace Shared.Client.Logic.Components.Login
{
    /// <summary>
    /// Where a sign-in stands: Setup (controller not initialized), Login (the login action waits for the user),
    /// NeedsProcessing (the user answered: call the handler's ProcessAsync), LoggingIn (signed in: tokens are
    /// there), OnBoardingOtp (the controller wants an on-boarding OTP: switch to the on-boarding OTP handler).
    /// </summary>
    public enum LoginState
    {
        Setup,
        Login,
        NeedsProcessing,
        LoggingIn,
        OnBoardingOtp
    }
}
