namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// Contract of the calls that carry no parameters.
/// </summary>
public class EmptyContract
{
}

public class VerifyUserApprovalContract
{
}
