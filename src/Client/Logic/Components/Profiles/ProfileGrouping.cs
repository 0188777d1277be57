namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// Profiles with the same group name form one failover group; Weight is the selection weight
/// within the group (0 marks a fallback profile).
/// </summary>
public class ProfileGrouping
{
    public ProfileGrouping(string name, int weight)
    {
        Name = name;
        Weight = weight;
    }

    public string Name { get; }
    public int Weight { get; }
}
