namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// The controller's message of the day for a collective, shown full screen until confirmed.
/// </summary>
public class MotdConsumable : IConsumable
{
    private MotdConsumable(string collective, string messageOfTheDay)
    {
        Collective = collective;
        MessageOfTheDay = messageOfTheDay;
    }

    public string Collective { get; }
    public string MessageOfTheDay { get; }

    public static MotdConsumable GetFullScreen(string collective, string messageOfTheDay)
    {
        return new MotdConsumable(collective, messageOfTheDay);
    }
}
