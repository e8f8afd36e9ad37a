/*
 * Carries startup data as raw, possibly null JSON elements for business, user, theme, screens,
 * permissions, license, impersonation and branches, plus string settings, and leaves their parsing
 * to the reader.
 */
using System.Text.Json;

namespace PelleVo.Models.Auth;

public sealed class BootstrapPayload
{
    public JsonElement? Business { get; set; }
    public JsonElement? User { get; set; }
    public Dictionary<string, string>? Settings { get; set; }
    public JsonElement? Theme { get; set; }
    public JsonElement? Screens { get; set; }
    public JsonElement? SettingPermissions { get; set; }
    public JsonElement? License { get; set; }
    public JsonElement? Impersonation { get; set; }
    public JsonElement? Branch { get; set; }
    public JsonElement? Branches { get; set; }
}
