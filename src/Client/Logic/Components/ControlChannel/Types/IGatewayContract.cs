namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Parameters of a request to a gateway; Version is the site's API version.
    /// </summary>
    public interface IGatewayContract
    {
        int Version { get; set; }
    }
}
