namespace Shared.Client.DeviceClaims
{
    /// <summary>
    /// The kind of client the program runs as: a desktop client with a UI, a web client served to a
    /// browser, or a headless service.
    /// </summary>
    public enum ClientType
    {
        Desktop,
        Web,
        Service
    }
}
