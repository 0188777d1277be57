// Stand-in for the external identity providers (SAML and OIDC sign-in services): plain HTTP on
// 127.0.0.1. The sign-in page checks a configured user's password and sends the browser back the way
// the client's handler waits for it: SAML to returnUrl with a
// SAMLResponse, OIDC to redirect_uri with a code that the token endpoint exchanges for an id_token.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Hosts;

internal sealed class IdentityProviderHost : IAsyncDisposable
{
    private readonly StandInHosts _hosts;
    private readonly WebApplication _app;
    private readonly ConcurrentDictionary<string, (string User, string Provider, string RedirectUri)> _codes = new();
    private readonly ConcurrentDictionary<string, (string User, string Provider)> _refreshTokens = new();

    public int Port { get; }

    public IdentityProviderHost(StandInHosts hosts, int port)
    {
        _hosts = hosts;
        _app = HttpHost.Create(hosts.Dir, port, null);
        _app.MapGet("/saml/{provider}", (HttpContext ctx, string provider) => SignIn(ctx, provider, "Saml"));
        _app.MapGet("/oidc/{provider}", (HttpContext ctx, string provider) => SignIn(ctx, provider, "Oidc"));
        _app.MapPost("/oidc/{provider}/token", Token);
        Port = HttpHost.Start(_app);
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    /// <summary>
    /// Without username the sign-in form (a GET form back to this page, keeping the client's
    /// query); with a configured user's password the redirect back to the client.
    /// </summary>
    private IResult SignIn(HttpContext ctx, string providerName, string type)
    {
        var query = ctx.Request.Query;
        var provider = _hosts.Config.Provider(providerName);
        var back = type == "Saml" ? query["returnUrl"].ToString() : query["redirect_uri"].ToString();
        if (provider?.Type != type || !Uri.TryCreate(back, UriKind.Absolute, out var backUri) || !IPAddress.TryParse(backUri.Host, out var ip) || !IPAddress.IsLoopback(ip))
            return Results.BadRequest("Unknown identity provider or return address.");
        var username = query["username"].ToString();
        var user = _hosts.Config.User(username);
        if (username.Length == 0 || user?.Password == null || user.Password != query["password"].ToString())
            return Results.Content(Form(query, username.Length > 0), "text/html");

        var separator = back.Contains('?') ? "&" : "?";
        string location;
        if (type == "Saml")
        {
            // SAMLResponse here is a compact JWT signed with the identity provider key, holding
            // username, provider and exp. In SAML 2.0 it is a base64-encoded XML Response that
            // carries a signed assertion.
            var response = _hosts.IdentityProviderKey.Sign(Assertion(user.Username, provider.Name, 300));
            location = back + separator + "SAMLResponse=" + Uri.EscapeDataString(response);
        }
        else
        {
            var code = Jwt.B64(RandomNumberGenerator.GetBytes(24));
            _codes[code] = (user.Username, provider.Name, back);
            location = back + separator + "code=" + code + "&state=" + Uri.EscapeDataString(query["state"].ToString());
        }
        _hosts.Record("idp.sign-in", user.Username, new JsonObject { ["provider"] = provider.Name, ["type"] = type });
        return Results.Redirect(location);
    }

    private static string Form(IQueryCollection query, bool failed)
    {
        var hidden = string.Concat(query.Where(q => q.Key is not ("username" or "password"))
            .Select(q => $"<input type=\"hidden\" name=\"{WebUtility.HtmlEncode(q.Key)}\" value=\"{WebUtility.HtmlEncode(q.Value.ToString())}\">"));
        return "<!DOCTYPE html><html><body><h1>Stand-in identity provider</h1>" +
               (failed ? "<p>Wrong user name or password.</p>" : "") +
               $"<form method=\"get\">{hidden}<input name=\"username\" placeholder=\"User name\">" +
               "<input name=\"password\" type=\"password\" placeholder=\"Password\"><button type=\"submit\">Sign in</button></form></body></html>";
    }

    /// <summary>OIDC token endpoint: authorization_code and refresh_token grants.</summary>
    private async Task<IResult> Token(HttpContext ctx, string provider)
    {
        var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
        var p = _hosts.Config.Provider(provider);
        string Field(string name) => form?[name].ToString();
        string grant = Field("grant_type"), user = null;
        if (p?.Type == "Oidc" && Field("client_id") == p.ClientId)
        {
            if (grant == "authorization_code" && _codes.TryRemove(Field("code"), out var code) &&
                code.Provider == p.Name && code.RedirectUri == Field("redirect_uri"))
                user = code.User;
            else if (grant == "refresh_token" && _refreshTokens.TryGetValue(Field("refresh_token"), out var refresh) &&
                     refresh.Provider == p.Name)
                user = refresh.User;
        }
        _hosts.Record("idp.token", user, new JsonObject { ["provider"] = provider, ["grant"] = grant, ["accepted"] = user != null });
        if (user == null)
            return Results.Json(new { error = "invalid_grant" }, statusCode: 400);

        var refreshToken = Jwt.B64(RandomNumberGenerator.GetBytes(24));
        _refreshTokens[refreshToken] = (user, p.Name);
        // This id_token has no iat claim, and it does not carry over any nonce from the sign-in
        // query. OpenID Connect requires iat in every ID token, and it requires the nonce whenever
        // the authentication request sent one.
        var idToken = Assertion(user, p.Name, 3600);
        idToken["sub"] = user;
        idToken["preferred_username"] = user;
        idToken["aud"] = p.ClientId;
        idToken["iss"] = _hosts.IdentityProviderUrl(p);
        return Results.Text(new JsonObject
        {
            ["id_token"] = _hosts.IdentityProviderKey.Sign(idToken), ["refresh_token"] = refreshToken,
            ["access_token"] = Jwt.B64(RandomNumberGenerator.GetBytes(24)), ["token_type"] = "Bearer", ["expires_in"] = 3600
        }.ToJsonString(), "application/json");
    }

    private static JsonObject Assertion(string user, string provider, int seconds) => new()
    {
        ["username"] = user, ["provider"] = provider, ["exp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + seconds
    };
}
