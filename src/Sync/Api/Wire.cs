using System.Text.Json;

namespace IxviTix.Sync.Api;

/// <summary>The serializer options shared by every decode of a service answer.</summary>
internal static class Wire
{
    /// <summary>
    /// Matching is case-sensitive, so a property whose casing differs from the JsonPropertyName is
    /// left at its default.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = false };
}
