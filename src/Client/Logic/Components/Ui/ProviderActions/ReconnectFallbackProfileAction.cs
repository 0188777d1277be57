namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks the user whether to reconnect with the fallback profile; the UI accepts with
/// respondReconnectFallbackProfile and declines with respondCancelReconnectFallbackProfile.
/// </summary>
public class ReconnectFallbackProfileAction(string id, string message) : UserAction(id, message, null)
{
    public override string Type => "reconnectFallbackProfile";
}
