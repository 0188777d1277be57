namespace Shared.Client.App;

/// <summary>
/// Sent to the UI as its name, via ToString, in setModel's profileSwitching. Renaming a member
/// changes what the UI receives.
/// </summary>
public enum ProfileSwitching
{
    Switching,
    Done
}
