// Stand-in for the controller (the server that signs users in and hands out tokens and
// certificates): HTTPS on 127.0.0.1 with a certificate from the stand-in CA, the REST endpoints the
// client's ControllerFetcher calls, answering from hosts.json and the request.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Hosts;

internal sealed class ControllerHost : IAsyncDisposable
{
    /// <summary>One request: its JSON body, and for AUTH calls the verified claims and their user.</summary>
    private sealed record Req(HttpContext Ctx, JsonNode Body, JsonObject Claims, UserConfig User)
    {
        public string this[string name] => Jwt.Str(Body, name);
        public string Provider => Jwt.Str(Claims, "providerName");
        public List<string> Mfa => (Claims?["mfa"] as JsonArray)?.Select(n => (string)n).ToList() ?? [];
    }

    private readonly StandInHosts _hosts;
    private readonly WebApplication _app;
    private readonly ConcurrentDictionary<string, string> _otpSecrets = new();   // user -> TOTP seed (base32)
    private readonly ConcurrentDictionary<string, string> _otpStates = new();    // user -> RADIUS state / FIDO2 challenge
    private readonly ConcurrentDictionary<string, string> _onBoarded = new();    // on-boarding cookie -> user
    private readonly ConcurrentDictionary<string, string> _addresses = new();    // user -> allocated address
    private readonly ConcurrentDictionary<string, (string Id, byte[] Key)> _fido2 = new(); // user -> registered key

    private HostsConfig Config => _hosts.Config;

    public int Port { get; }

    public ControllerHost(StandInHosts hosts, int port)
    {
        _hosts = hosts;
        _app = HttpHost.Create(hosts.Dir, port, hosts.Pki.IssueServer("localhost"));
        Map("GET", "/certificate-authority/ca/", _ => Ok(new JsonObject { ["certificate"] = _hosts.Pki.CaPem }), false);
        Map("GET", "/certificate-authority/ca/next", _ => Error(404, "No next CA certificate."));
        Map("GET", "/identity-providers/by-id/{id}", r => ProviderObject((string)r.Ctx.GetRouteValue("id")), false);
        Map("GET", "/identity-providers/{name}", r => ProviderObject((string)r.Ctx.GetRouteValue("name")), false);
        Map("POST", "/authentication/", Authenticate, false);
        Map("GET", "/authentication/refresh-token", r => Ok(AuthResponse(r.User, r.Provider, r.Mfa)));
        Map("POST", "/authentication/otp/initialize/", r => OtpSeed(r.User, r.User.Otp, r["userPassword"]));
        Map("GET", "/authentication/otp/initialize/", r => OtpSeed(r.User, r.User.Otp, null));
        Map("POST", "/authentication/otp/", ValidateOtp);
        Map("POST", "/authentication/on-boarding/otp/initialize/", OnBoardingSeed, false);
        Map("POST", "/authentication/on-boarding/otp/", OnBoard, false);
        Map("POST", "/authentication/enter-password", EnterPassword);
        Map("GET", "/authorization/", Authorize);
        Map("POST", "/certificate-authority/csr/client/", SignCertificate);
        Map("GET", "/device-scripts/download", DeviceScripts);
        _app.MapPost("/logs/{id}", (HttpContext ctx, string id) => Handle(ctx, true, r => UploadLogs(r, id)));
        Map("POST", "/authentication/logout/", r =>
        {
            _hosts.Record("controller.logout", r.User.Username, new JsonObject { ["tokenId"] = Jwt.Str(r.Claims, "jti") });
            return Ok(new JsonObject());
        });
        Port = HttpHost.Start(_app);
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    private void Map(string verb, string path, Func<Req, IResult> handler, bool auth = true)
    {
        Func<Req, Task<IResult>> run = r => Task.FromResult(handler(r));
        _app.MapMethods(path, [verb], (HttpContext ctx) => Handle(ctx, auth, run));
    }

    /// <summary>Reads the JSON body, checks the claims token of AUTH calls (else 401) and runs the handler.</summary>
    private async Task Handle(HttpContext ctx, bool auth, Func<Req, Task<IResult>> handler)
    {
        JsonNode body = null;
        if (!ctx.Request.HasFormContentType)
        {
            var text = await new StreamReader(ctx.Request.Body, Encoding.UTF8).ReadToEndAsync();
            try
            {
                body = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
            }
            catch (System.Text.Json.JsonException)
            {
            }
        }
        body = body as JsonObject ?? new JsonObject();
        var claims = _hosts.ControllerKey.Verify(Jwt.Str(Bearer(ctx), "claimsToken"));
        var user = claims == null || Jwt.Expired(claims) ? null : Config.User(Jwt.Str(claims, "username"));
        var result = auth && user == null
            ? Error(401, "The claims token is not valid.", "ClaimsToken")
            : await handler(new Req(ctx, body, user == null ? null : claims, user));
        await Task.Delay(Config.ControllerDelayMilliseconds);
        await result.ExecuteAsync(ctx);
    }

    /// <summary>The AuthTokenContract of the Bearer header (base64 JSON).</summary>
    private static JsonNode Bearer(HttpContext ctx)
    {
        var value = ctx.Request.Headers.Authorization.ToString();
        try
        {
            return value.StartsWith("Bearer ") ? JsonNode.Parse(Convert.FromBase64String(value[7..].Trim())) : null;
        }
        catch (Exception e) when (e is FormatException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    // ---- sign-in --------------------------------------------------------------------------------

    private IResult Authenticate(Req r)
    {
        var (user, provider, failure) = FirstFactor(r.Body);
        if (failure != null)
            return failure;
        var recorded = r.Body.DeepClone();
        if (recorded["password"] != null)
            recorded["password"] = "*";
        _hosts.Record("controller.authentication", user.Username, recorded);
        var cookie = r["onBoardingCookie"];
        if (user.OnBoardingOtp != null && !(cookie != null && _onBoarded.TryGetValue(cookie, out var who) && who == user.Username))
            return Json(412, new JsonObject
            {
                ["otpRequired"] = true, ["otpMessage"] = "Enter the one-time code for this device.",
                ["username"] = user.Username, ["message"] = "On-boarding requires a one-time code."
            });
        return Ok(AuthResponse(user, provider.Name, []));
    }

    private IResult OnBoardingSeed(Req r)
    {
        var (user, _, failure) = FirstFactor(r.Body);
        return failure ?? (user.OnBoardingOtp == null
            ? Error(400, "The user needs no on-boarding.")
            : OtpSeed(user, user.OnBoardingOtp, null));
    }

    private IResult OnBoard(Req r)
    {
        var (user, provider, failure) = FirstFactor(r.Body);
        if (failure != null)
            return Error(401, "The first sign-in step has expired.", "Login");
        var otp = Jwt.Get(r.Body, "otp");
        if (user.OnBoardingOtp == null || !CheckOtp(user, user.OnBoardingOtp, Jwt.Str(otp, "otp"), Jwt.Str(otp, "state")))
            return Error(401, "The one-time code is not valid.", "Otp");
        var cookie = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        _onBoarded[cookie] = user.Username;
        _hosts.Record("controller.on-boarding", user.Username, new JsonObject { ["cookie"] = cookie });
        return Ok(AuthResponse(user, provider.Name, [], cookie));
    }

    /// <summary>The user a LoginContract proves, by the kind of its identity provider.</summary>
    private (UserConfig, ProviderConfig, IResult) FirstFactor(JsonNode login)
    {
        var provider = Config.Provider(Jwt.Str(login, "providerName") ?? "");
        if (provider == null)
            return (null, null, Error(401, "Unknown identity provider.", "Login"));
        string username = null;
        switch (provider.Type)
        {
            case "Credentials":
                var candidate = Config.User(Jwt.Str(login, "username") ?? "");
                if (candidate?.Password != null && candidate.Password == Jwt.Str(login, "password"))
                    username = candidate.Username;
                break;
            case "Saml":
                // Without a SAML response the controller sends the client to the IdP: 303 (no Location,
                // so an auto-redirecting HTTP client still sees the 303; the client has the IdP URL
                // from the provider's redirectUrl).
                var saml = Jwt.Str(login, "samlResponse");
                if (string.IsNullOrEmpty(saml))
                    return (null, provider, Error(303, "Sign in at the identity provider."));
                username = IdpUser(saml, provider);
                break;
            case "Oidc":
                username = IdpUser(Jwt.Str(login, "idToken"), provider);
                break;
            case "Certificate":
                username = SignedDataUser(Jwt.Get(login, "signedData"));
                break;
        }
        var user = username == null ? null : Config.User(username);
        return user == null ? (null, provider, Error(401, "Invalid credentials.", "Login")) : (user, provider, null);
    }

    private string IdpUser(string token, ProviderConfig provider)
    {
        var payload = _hosts.IdentityProviderKey.Verify(token);
        return payload == null || Jwt.Expired(payload) || Jwt.Str(payload, "provider") != provider.Name ? null : Jwt.Str(payload, "username");
    }

    /// <summary>The certificate's common name when the signature over the data verifies with it.</summary>
    private static string SignedDataUser(JsonNode signedData)
    {
        string pem = Jwt.Str(signedData, "certificate"), data = Jwt.Str(signedData, "data"), signature = Jwt.Str(signedData, "signature");
        if (pem == null || data == null || signature == null)
            return null;
        try
        {
            using var cert = X509Certificate2.CreateFromPem(pem);
            using var key = cert.GetRSAPublicKey();
            return key != null && key.VerifyData(Encoding.UTF8.GetBytes(data), Convert.FromBase64String(signature),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) ? cert.GetNameInfo(X509NameType.SimpleName, false) : null;
        }
        catch (Exception e) when (e is CryptographicException or ArgumentException or FormatException)
        {
            return null;
        }
    }

    // ---- one-time codes ------------------------------------------------------------------------

    private IResult OtpSeed(UserConfig user, OtpConfig otp, string password)
    {
        if (otp == null)
            return Error(400, "No one-time code is set up for this user.");
        if (password != null && user.Password != null && password != user.Password)
            return Error(401, "Invalid password.", "Login");
        var answer = new JsonObject { ["type"] = otp.Type, ["inputType"] = "numeric", ["timeout"] = 60 };
        switch (otp.Type)
        {
            case "Secret":
                var secret = _otpSecrets.GetOrAdd(user.Username,
                    _ => new string(RandomNumberGenerator.GetItems<char>(Base32Alphabet, 32)));
                answer["secret"] = secret;
                answer["otpAuthUrl"] = $"otpauth://totp/StandIn:{Uri.EscapeDataString(user.Username)}?secret={secret}&issuer=StandIn";
                break;
            case "RadiusChallenge":
                answer["state"] = _otpStates[user.Username] = Guid.NewGuid().ToString("N");
                answer["responseMessage"] = "Enter the code sent to you.";
                break;
            case "Push":
                answer["sendPassword"] = user.Password != null;
                break;
            case "Fido2":
                answer["challenge"] = _otpStates[user.Username] = Jwt.B64(RandomNumberGenerator.GetBytes(32));
                answer["isRegistrationFlow"] = !_fido2.ContainsKey(user.Username);
                break;
        }
        _hosts.Record("controller.otp-initialize", user.Username, answer.DeepClone());
        return Ok(answer);
    }

    private bool CheckOtp(UserConfig user, OtpConfig otp, string code, string state)
    {
        if (string.IsNullOrEmpty(code))
            return false;
        _otpStates.TryGetValue(user.Username, out var issued);
        return otp.Type switch
        {
            "Secret" => code == otp.Code ||
                        (_otpSecrets.TryGetValue(user.Username, out var secret) && Enumerable.Range(-1, 3).Any(step => Totp(secret, step) == code)),
            "RadiusChallenge" => state != null && state == issued && code == otp.Code,
            // The stand-in approves every push; with sendPassword the client proves the password.
            "Push" => code == "push" || code == user.Password,
            "Fido2" => issued != null && CheckFido2(user, code, issued),
            _ => code == otp.Code
        };
    }

    private IResult ValidateOtp(Req r)
    {
        // The empty provider id marks a reason (any text); otherwise the user's OTP must match.
        var ok = Guid.TryParse(r["providerId"], out var providerId) && providerId == Guid.Empty
            ? !string.IsNullOrWhiteSpace(r["otp"])
            : r.User.Otp != null && CheckOtp(r.User, r.User.Otp, r["otp"], r["state"]);
        _hosts.Record("controller.otp", r.User.Username, new JsonObject
        {
            ["accepted"] = ok, ["claimSuffix"] = r["claimSuffix"], ["providerId"] = r["providerId"]
        });
        return ok ? Ok(AuthResponse(r.User, r.Provider, [.. r.Mfa, r["claimSuffix"] ?? ""])) : Error(401, "The one-time code is not valid.", "Otp");
    }

    private IResult EnterPassword(Req r)
    {
        var user = r.User;
        var ok = (r["password"] != null && r["password"] == user.Password)
                 || Config.Providers.Any(p => IdpUser(r["samlResponse"] ?? r["idToken"], p) == user.Username)
                 || SignedDataUser(Jwt.Get(r.Body, "signedData")) == user.Username;
        _hosts.Record("controller.enter-password", user.Username, new JsonObject { ["accepted"] = ok, ["claimSuffix"] = r["claimSuffix"] });
        return ok ? Ok(AuthResponse(user, r.Provider, [.. r.Mfa, r["claimSuffix"] ?? ""])) : Error(401, "Invalid password.", "Password");
    }

    /// <summary>
    /// A security key's answer {"credentialId","publicKey" (registration: base64 SPKI),"signature"
    /// (base64 P1363 ECDSA P-256 SHA-256 over the challenge)}; a registration keeps the key for the user.
    /// </summary>
    private bool CheckFido2(UserConfig user, string answer, string challenge)
    {
        try
        {
            var json = JsonNode.Parse(answer);
            string id = Jwt.Str(json, "credentialId"), publicKey = Jwt.Str(json, "publicKey");
            var key = publicKey != null ? Convert.FromBase64String(publicKey)
                : _fido2.TryGetValue(user.Username, out var known) && known.Id == id ? known.Key : null;
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(key, out _);
            if (!ecdsa.VerifyData(Encoding.UTF8.GetBytes(challenge), Convert.FromBase64String(Jwt.Str(json, "signature") ?? ""), HashAlgorithmName.SHA256))
                return false;
            _fido2[user.Username] = (id, key);
            return true;
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or FormatException or CryptographicException or ArgumentException)
        {
            return false;
        }
    }

    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>RFC 6238 TOTP (SHA-1, 30 s, 6 digits) over a base32 seed, step offset from now.</summary>
    public static string Totp(string base32Secret, int stepOffset = 0)
    {
        var bits = string.Concat(base32Secret.TrimEnd('=').ToUpperInvariant()
            .Select(c => Convert.ToString(Base32Alphabet.IndexOf(c), 2).PadLeft(5, '0')));
        var key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
        var counter = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30 + stepOffset);
        if (BitConverter.IsLittleEndian)
            Array.Reverse(counter);
        var hash = HMACSHA1.HashData(key, counter);
        int o = hash[^1] & 0x0f;
        return (((hash[o] & 0x7f) << 24 | hash[o + 1] << 16 | hash[o + 2] << 8 | hash[o + 3]) % 1_000_000).ToString("D6");
    }

    // ---- tokens, certificates, scripts, logs ----------------------------------------------------

    private JsonObject AuthResponse(UserConfig user, string provider, List<string> mfa, string onBoardingCookie = null) => new()
    {
        ["claimsToken"] = _hosts.IssueClaimsToken(user, provider, mfa),
        ["onDemandClaims"] = Config.OnDemandClaims.DeepClone(), ["deviceScriptChecksums"] = new JsonArray(), ["verifiedDnsNamesJwts"] = new JsonArray(),
        ["onBoardingCookie"] = onBoardingCookie,
        ["dnsServers"] = Strings(Config.DnsServers), ["dnsSearchDomains"] = Strings(Config.DnsSearchDomains),
        ["blockLocalDnsRequests"] = false, ["enforceWindowsNetworkProfileAsDomain"] = false,
        ["passwordWarning"] = user.PasswordWarning == null ? null : new JsonObject
        {
            ["message"] = user.PasswordWarning, ["expires"] = DateTime.UtcNow.AddDays(7).ToString("o")
        },
        ["inactivityTimeoutMinutes"] = 0, ["networkInactivityTimeoutEnabled"] = false
    };

    internal static JsonArray Strings(IEnumerable<string> items) => new([.. items.Select(s => JsonValue.Create(s))]);

    private IResult Authorize(Req r)
    {
        var user = r.User;
        _hosts.Record("controller.authorization", user.Username, new JsonObject
        {
            ["deviceClaims"] = Jwt.Payload(Jwt.Str(Bearer(r.Ctx), "untrustedClaimsToken"))
        });
        if (user.LicenceExpired)
            return Error(402, "The user licence limit has been reached.");
        var address = _addresses.GetOrAdd(user.Username, _ => Config.AddressPrefix + (_addresses.Count + 10));
        var sites = Config.Sites.Where(s => user.Sites == null || user.Sites.Contains(s.Name)).ToList();
        return Ok(new JsonObject
        {
            ["entitlementTokens"] = Strings(sites.Select(s => _hosts.IssueEntitlementToken(user, s, address))),
            ["claimsToken"] = null,
            ["siteEntitlements"] = new JsonArray([.. sites.Select(s => new JsonObject
            {
                ["siteId"] = s.Id, ["siteName"] = s.Name,
                ["entitlements"] = new JsonArray([.. s.Routes.Select(route => new JsonObject
                {
                    ["name"] = route, ["host"] = route, ["policyNames"] = new JsonArray($"{s.Name} access")
                })])
            })]),
            ["ringfenceRules"] = new JsonArray(), ["proxyAutoConfigUrl"] = Config.ProxyAutoConfigUrl,
            ["trustedNetworkCheckDnsSuffix"] = Config.TrustedNetworkCheckDnsSuffix,
            ["messageOfTheDay"] = user.MessageOfTheDay
        });
    }

    private IResult SignCertificate(Req r)
    {
        try
        {
            var pem = _hosts.Pki.SignClient(r["publicKey"] ?? "", Jwt.Str(r.Claims, "distinguishedName"), TimeSpan.FromDays(Config.CertificateDays));
            _hosts.Record("controller.certificate", r.User.Username, new JsonObject { ["certificate"] = pem });
            return Ok(new JsonObject { ["certificate"] = pem });
        }
        catch (Exception e) when (e is CryptographicException or FormatException or ArgumentException)
        {
            return Error(400, "The public key is not valid: " + e.Message);
        }
    }

    /// <summary>The requested scripts that DIR/device-scripts holds.</summary>
    private IResult DeviceScripts(Req r)
    {
        var data = new JsonArray();
        foreach (var name in r.Ctx.Request.Query["name"].Select(n => Path.GetFileName(n ?? "")))
        {
            var file = Path.Combine(_hosts.Dir, "device-scripts", name);
            if (name.Length > 0 && File.Exists(file))
                data.Add(new JsonObject { ["name"] = name, ["filename"] = name, ["file"] = Convert.ToBase64String(File.ReadAllBytes(file)) });
        }
        return Ok(new JsonObject { ["data"] = data });
    }

    /// <summary>Keeps the uploaded log package as DIR/uploads/ID.zip.</summary>
    private async Task<IResult> UploadLogs(Req r, string id)
    {
        var request = r.Ctx.Request;
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(_hosts.Dir, "uploads")).FullName, Path.GetFileName(id) + ".zip");
        IFormFile part = null;
        if (request.HasFormContentType)
        {
            var files = (await request.ReadFormAsync()).Files;
            if ((part = files["file"] ?? files.FirstOrDefault()) == null)
                return Error(400, "No file part.");
        }
        await using (var file = File.Create(path))
            await (part?.OpenReadStream() ?? request.Body).CopyToAsync(file);
        _hosts.Record("controller.logs", r.User.Username, new JsonObject
        {
            ["id"] = id, ["hostname"] = request.Query["hostname"].ToString(), ["path"] = path, ["size"] = new FileInfo(path).Length
        });
        return Ok(new JsonObject());
    }

    private IResult ProviderObject(string nameOrId)
    {
        var p = Config.Provider(nameOrId);
        return p == null ? Error(404, "Unknown identity provider.") : Ok(new JsonObject
        {
            ["id"] = p.Id, ["name"] = p.Name, ["displayName"] = p.DisplayName ?? p.Name, ["type"] = p.Type,
            ["redirectUrl"] = p.Type is "Saml" or "Oidc" ? _hosts.IdentityProviderUrl(p) : null,
            ["tokenUrl"] = p.Type == "Oidc" ? _hosts.IdentityProviderUrl(p) + "/token" : null,
            ["clientId"] = p.Type == "Oidc" ? p.ClientId : null
        });
    }

    private static IResult Ok(JsonNode body) => Json(200, body);

    private static IResult Json(int status, JsonNode body) => Results.Text(body.ToJsonString(), "application/json", Encoding.UTF8, status);

    private static IResult Error(int status, string message, string failureType = null) =>
        Json(status, new JsonObject { ["message"] = message, ["failureType"] = failureType });
}
