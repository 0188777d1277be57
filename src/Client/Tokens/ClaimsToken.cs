namespace Shared.Client.Tokens;

/// <summary>
/// The controller's claims token: the raw JWT and what the client reads from its payload.
/// </summary>
public class ClaimsToken
{
    public ClaimsToken(string token, ClaimsTokenInfo info)
    {
        Token = token;
        Info = info;
    }

    public string Token { get; }

    public ClaimsTokenInfo Info { get; }
}
