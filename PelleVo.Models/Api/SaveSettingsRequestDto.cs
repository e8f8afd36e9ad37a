using System.Text.Json.Serialization;

namespace PelleVo.Models.Api;

/// <summary>Body of <c>PUT /settings</c>: the business settings to change, as flat keys and values.</summary>
public sealed class SaveSettingsRequestDto(IReadOnlyDictionary<string, string> settings)
{
    [JsonPropertyName("settings")]
    public IReadOnlyDictionary<string, string> Settings { get; } = settings;
}
