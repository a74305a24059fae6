/*
 * Describes a UI setting change as a numeric type and a boolean value under the JSON names "type"
 * and "value", with default values skipped when written.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Ui.Types
{
    public class UiSettingsChanged
    {
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        [JsonPropertyName("type")]
        public int Type = default;
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        [JsonPropertyName("value")]
        public bool Value = default;
    }
}
