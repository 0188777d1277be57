/*
 * Converts the controller's OTP initialization response into the matching seed object, chosen by
 * its `Type` string. "Secret", "RadiusChallenge", "Push" and "Fido2" each build their own seed
 * type from the fields relevant to that kind. Any other value, null included, yields a `NoSeed`
 * carrying only the input type.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Controller
{
    internal static class OtpSeedContractExtension
    {
        internal static IOtpSeed ToSeed(
            this OtpInitializationResponseContract otpInitializationResponseContract)
        {
            switch (otpInitializationResponseContract.Type)
            {
                // Matching is exact and case-sensitive, so "secret" would fall through to the
                // default branch.
                case "Secret":
                    Log.Info("New OTP Secret is received.");
                    return new SecretOtp(otpInitializationResponseContract.Secret,
                                               otpInitializationResponseContract.Barcode,
                                               otpInitializationResponseContract.OtpAuthUrl,
                                               otpInitializationResponseContract.InputType);
                case "RadiusChallenge":
                    Log.Info($"Radius Challenge received. Message: {otpInitializationResponseContract.ResponseMessage}");
                    return new RadiusChallenge(otpInitializationResponseContract.ResponseMessage,
                                               otpInitializationResponseContract.State,
                                               otpInitializationResponseContract.Timeout,
                                               otpInitializationResponseContract.InputType);
                case "Push":
                    Log.Info($"Push OTP received.");
                    return new PushOtp(otpInitializationResponseContract.SendPassword,
                                       otpInitializationResponseContract.Timeout);
                case "Fido2":
                    Log.Info($"FIDO2 OTP received.");
                    return new FIDO2Otp(otpInitializationResponseContract.Challenge,
                                        otpInitializationResponseContract.IsRegistrationFlow);
                // Reached for unknown or missing types, which the code treats as an already
                // initialized seed for this user.
                default:
                    Log.Info("OTP seed is already initialized for this user.");
                    return new NoSeed(otpInitializationResponseContract.InputType);
            }
        }
    }
}
