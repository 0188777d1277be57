namespace Shared.Communication.Rpc.Fetcher.Factory
{
    /// <summary>
    /// The value of a request's Authorization header ("Bearer ...").
    /// </summary>
    public class AuthorizationHeader
    {
        public string Authorization { get; set; }
    }
}
