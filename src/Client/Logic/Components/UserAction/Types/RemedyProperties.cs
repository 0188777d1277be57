using System;

namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// What a gateway remedy is about: the claim it grants (ClaimSuffix), the identity provider that grants it and
/// the name to show. Id identifies the remedy's action (the gateway's action identifier, else the claim suffix).
/// </summary>
public class RemedyProperties
{
    public RemedyProperties(string claimSuffix, Guid providerId, string displayName)
    {
        ClaimSuffix = claimSuffix;
        ProviderId = providerId;
        DisplayName = displayName;
        Id = claimSuffix;
    }

    /// <summary>
    /// A provider id that is not a GUID (or none) is Guid.Empty.
    /// </summary>
    public RemedyProperties(string claimSuffix, string providerId, string displayName)
        : this(claimSuffix, Guid.TryParse(providerId, out var id) ? id : Guid.Empty, displayName)
    {
    }

    public string Id { get; private set; }
    public string ClaimSuffix { get; }
    public Guid ProviderId { get; }
    public string DisplayName { get; }

    internal void SetActionIdentifier(string actionIdentifier)
    {
        if (!string.IsNullOrEmpty(actionIdentifier))
        {
            Id = actionIdentifier;
        }
    }

    public override string ToString()
    {
        return $"Id: {Id}, ClaimSuffix: {ClaimSuffix}, ProviderId: {ProviderId}, DisplayName: {DisplayName}";
    }
}
