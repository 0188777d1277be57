namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// Names the collective (controller, by its CA fingerprint) whose administrator sent a profile
/// configuration.
/// </summary>
public class ConfiguringCollectiveIdentifier
{
    public ConfiguringCollectiveIdentifier(string caFingerprint, string controllerHost)
    {
        CaFingerprint = caFingerprint;
        ControllerHost = controllerHost;
    }

    public string CaFingerprint { get; }
    public string ControllerHost { get; }

    public override string ToString() => $"{ControllerHost} ({CaFingerprint})";
}
