/*
 * UiSettings is empty. UiSettingsChanged is a JSON payload made of a numeric type and a boolean
 * value.
 */
namespace Shared.Client.Logic.Components.Ui.Types;

public class UiSettings { }

public class UiSettingsChanged
{
    public UiSettingsChanged()
    { }

    /// <summary>
    /// Default values are left out when writing, so a Type of 0 or a Value of false is omitted from
    /// the JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("type")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public int Type;

    [System.Text.Json.Serialization.JsonPropertyName("value")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool Value;
}
