using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// A site as the unreachable-sites call names it: its id and its name.
/// </summary>
public record SiteIdentifier([property: JsonPropertyName("id")] string Id, [property: JsonPropertyName("name")] string Name);
