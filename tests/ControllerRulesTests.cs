/*
 * Tests ControllerLoginApi without a network, using Fake proxies whose members answer by name.
 * Initialize builds the API on a fake controller and runs InitializeController with Cas[0]'s
 * fingerprint as the stored one. Each test's controller function overrides the defaults for chosen
 * members. Expected errors are compared with DisplayMessages texts read by reflection. JWT
 * verification and the mapping of OTP seed kinds by exact type name are tested alongside.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Hosts;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Xunit;

namespace Tests;

/// <summary>Rules under profiles, sign-in and two-factor sign-in: controller answers as the user sees them, CA checks, tokens, OTP seeds.</summary>
public class ControllerRulesTests
{
    /// <summary>
    /// Three self-signed EC certificates in PEM, valid from now for one day. Index 0 is the stored
    /// CA, 1 is offered as the next one, and 2 matches neither.
    /// </summary>
    private static readonly string[] Cas = new[] { "current", "next", "other" }.Select(name =>
        new CertificateRequest("CN=" + name, ECDsa.Create(), HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1)).ExportCertificatePem()).ToArray();

    [Theory]
    [InlineData(0, false, false, false, 0, null)]
    [InlineData(1, true, false, false, 1, null)]
    [InlineData(1, false, false, false, null, "InvalidCertificateError")]
    [InlineData(2, true, false, false, null, "InvalidCertificateError")]
    [InlineData(0, false, true, true, null, null)]
    [InlineData(0, false, true, false, null, "InvalidCertificateError")]
    [InlineData(404, false, false, false, null, "NotAController")]
    [InlineData(500, false, false, false, null, "InternalError")]
    [InlineData(406, false, false, false, null, "ApiIncompatibleError")]
    public void InitializeControllerChecksTheControllersCa(int served, bool withNext, bool caRejected, bool migrates, int? expectedCa, string? error)
    {
        // Served is a Cas index or, above 2, an HTTP status. Serving 1 passes only when its
        // fingerprint is given as next, and the result is then Cas[1]. Index 2 fails even with a
        // next. When Initialize rejects the CA, a true migration gives a null fingerprint and a
        // false one gives InvalidCertificateError. Status 406 is thrown as its own exception.
        var init = () => Initialize(name => name switch
        {
            "GetCaCertificate" when served > 2 => throw (served == 406 ? new ControllerApiVersionIncompatibleException("406", null, null) : HttpException.FromStatus(served, "")),
            "GetCaCertificate" => Cas[served],
            "Initialize" when caRejected => throw new CertificateInvalidException(true),
            "MigrateNextCaCertificate" => migrates,
            _ => null
        }, withNext ? Cas[1].GetSha256ThumbprintLower() : null).Fingerprint;
        if (error != null)
            Assert.Equal(Message(error), Assert.Throws<ErrorMessageException>(init).Message);
        else
            Assert.Equal(expectedCa is { } i ? Cas[i].GetSha256ThumbprintLower() : null, init());
    }

    [Theory]
    [InlineData(401, 0, null, "InvalidPassword")]
    [InlineData(406, 0, null, "ApiIncompatibleError")]
    [InlineData(412, 0, "{\"otpRequired\":false}", "OnBoardingFailedError")]
    [InlineData(412, 0, "{\"otpRequired\":true,\"username\":\"bob\"}", null)]
    [InlineData(500, 0, null, "InternalError")]
    [InlineData(0, 0, null, "NoEntitlementToken")]
    public async Task LoginShowsTheControllersRefusal(int authentication, int authorization, string? body, string? error)
    {
        var provider = new CredentialProvider(new ProviderNameObject { Name = "local" }) { Credentials = new Credentials("alice", "pw") };
        var api = Initialize(name => name switch
        {
            "UpdateClaimsTokenAsync" when authentication > 0 => throw HttpException.FromStatus(authentication, body),
            "UpdateClaimsTokenAsync" => Task.FromResult(new PostAuthenticationResponse()),
            "UpdateEntitlementTokens" when authorization > 0 => throw HttpException.FromStatus(authorization, body),
            "UpdateEntitlementTokens" => new AuthorizationData(),
            _ => null
        }).Api;
        // Login rows: a 412 with otpRequired true throws OnBoardingOtpException with the body's
        // username, and empty AuthorizationData gives NoEntitlementToken.
        var login = () => api.LoginAsync(new LoginData(provider, new ControllerUrl("https://127.0.0.1")), new AuthenticationDisplayMessages(DisplayMessages.InvalidPassword));
        if (error == null)
            Assert.Equal("bob", (await Assert.ThrowsAsync<OnBoardingOtpException>(login)).Username);
        else
            Assert.Equal(Message(error), (await Assert.ThrowsAsync<ErrorMessageException>(login)).Message);
        // Only a 401 clears the stored password.
        Assert.Equal(authentication == 401 ? null : "pw", provider.Credentials.Password);
    }

    [Fact]
    public void ParseJwtAcceptsOnlyTheSignersKey()
    {
        var signer = new Jwt();
        var jwt = signer.Sign(Json("""{"names":["controller"]}"""));
        Assert.Equal("controller", (string)TokenParser.ParseJwt<JsonObject>(jwt, signer.PublicKeyPem)["names"]![0]);
        // A key from another Jwt instance must fail the signature check.
        Assert.Throws<CryptographicException>(() => TokenParser.ParseJwt<JsonObject>(jwt, new Jwt().PublicKeyPem));
    }

    [Theory]
    [InlineData("Secret", "SecretOtp")]
    [InlineData("RadiusChallenge", "RadiusChallenge")]
    [InlineData("Push", "PushOtp")]
    [InlineData("Fido2", "FIDO2Otp")]
    [InlineData("secret", "NoSeed")]
    public void OtpSeedFollowsTheExactKind(string type, string expected) =>
        Assert.Equal(expected, new OtpInitializationResponseContract { Type = type }.ToSeed().GetType().Name);

    private static (ControllerLoginApi Api, string Fingerprint) Initialize(Func<string, object> controller, string nextFingerprint = null)
    {
        // Storage and token provider answer null, or the default value, for every member.
        ISecureStorage storage = Fake<ISecureStorage>.Create(_ => null);
        ITokenProvider tokens = Fake<ITokenProvider>.Create(_ => null);
        // The test's answers come first. The fallback serves Cas[0], a "local" provider and a
        // successful VPN certificate update.
        var api = new ControllerLoginApi(Fake<IControllerApi>.Create(name => controller(name) ?? name switch
        {
            "GetCaCertificate" => Cas[0], "FetchIdentityProviderByName" => new ProviderNameObject { Name = "local" }, "UpdateVpnCertificate" => true, _ => null
        }), new Shared.Client.Logic.Provider.CertificateProvider(storage, tokens), storage, tokens, false);
        api.InitializeController(new ControllerUrl("https://127.0.0.1"), Cas[0].GetSha256ThumbprintLower(), "local", nextFingerprint, out _, out _, out var fingerprint);
        return (api, fingerprint);
    }

    /// <summary>
    /// Reads a static DisplayMessages property by name, such as InvalidPassword.
    /// </summary>
    private static string Message(string name) => (string)typeof(DisplayMessages).GetProperty(name)!.GetValue(null);

    private static JsonObject Json(string text) => (JsonObject)JsonNode.Parse(text);

    /// <summary>An interface whose members answer by member name (null: the type's default).</summary>
    public class Fake<T> : DispatchProxy
    {
        /// <summary>
        /// The answer gets only the member name; arguments are ignored.
        /// </summary>
        private Func<string, object> _answer;

        public static T Create(Func<string, object> answer)
        {
            var fake = DispatchProxy.Create<T, Fake<T>>();
            ((Fake<T>)(object)fake)._answer = answer;
            return fake;
        }

        /// <summary>
        /// A null answer gives the default of a value return type and null for reference and void
        /// returns. An async member therefore needs an explicit Task answer, as
        /// UpdateClaimsTokenAsync gets above.
        /// </summary>
        protected override object Invoke(MethodInfo method, object[] args) => _answer(method.Name) ??
            (method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null);
    }
}
