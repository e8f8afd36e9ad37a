/*
 * Models a login reply: token fields with optional bootstrap data, plus a flag, selection token
 * and business list for picking a business; BusinessSummary renders one business as a display
 * line.
 */
namespace PelleVo.Models.Auth;

public sealed class LoginResult
{
    public bool RequiresBusinessSelection { get; set; }
    public string Token { get; set; } = "";
    public string TokenType { get; set; } = "Bearer";
    public int ExpiresInSeconds { get; set; }
    public string SelectionToken { get; set; } = "";
    public List<BusinessSummary> Businesses { get; set; } = new();
    public BootstrapPayload? Bootstrap { get; set; }
}

public sealed class BusinessSummary
{
    public long BusinessId { get; set; }
    public string BusinessName { get; set; } = "";
    public string City { get; set; } = "";
    public string State { get; set; } = "";
    public bool IsActive { get; set; }

    public override string ToString()
    {
        // Blank parts are dropped, so City "Springfield" and State "" give "Shop — Springfield (ID
        // 7)", and both blank give "Shop (ID 7)".
        var loc = string.Join(", ", new[] { City, State }.Where(x => !string.IsNullOrWhiteSpace(x)));
        return $"{BusinessName}{(loc.Length > 0 ? " — " + loc : "")} (ID {BusinessId})";
    }
}
