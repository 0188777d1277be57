namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// The controller has a new profile configuration; Submit applies it.
/// </summary>
public class ProfileConfigurationUpdateAction : UserAction
{
    private const string FixedId = "profile-configuration-update";

    public ProfileConfigurationUpdateAction()
        : base(FixedId, null!, null!, null!, false)
    {
    }

    public override string Type => "profileConfigurationUpdate";
}
