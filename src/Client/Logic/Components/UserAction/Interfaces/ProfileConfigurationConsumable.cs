using System;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// The controller has a new profile configuration; ApplyProfileConfiguration runs when the user accepts it.
/// </summary>
public class ProfileConfigurationConsumable(Func<Task> applyProfileConfiguration) : IConsumable
{
    public Func<Task> ApplyProfileConfiguration { get; } = applyProfileConfiguration;
}
