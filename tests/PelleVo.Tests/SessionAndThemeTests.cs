/*
 * Checks how SessionContext reads flags, names and impersonation from the bootstrap JSON, what
 * ForceRelogin resets, and ThemeService's fetch, save and reset against a fresh server.
 */
using System.Text.Json;
using PelleVo.Models.Auth;
using PelleVo.Models.Theme;
using PelleVo.Services;
using Xunit;

namespace PelleVo.Tests;

public class SessionAndThemeTests
{
    /// <summary>
    /// Clone yields an element that does not depend on the parsed JsonDocument, so the bootstrap
    /// keeps a standalone value.
    /// </summary>
    private static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement.Clone();

    [Fact]
    public void FlagsAndNamesAreReadFromTheBootstrap()
    {
        // Keys come in mixed case, and the power flag is the string "yes", which the test expects
        // to read as true.
        SessionContext.Bootstrap = new BootstrapPayload
        {
            Business = Json("{\"businessname\":\"Acme\",\"BusinessId\":\"42\"}"),
            User = Json("{\"UserName\":\"ravi\",\"IsPowerUser\":\"yes\",\"IsSuperUser\":0}")
        };
        Assert.Equal("Acme", SessionContext.BusinessName);
        Assert.Equal(42, SessionContext.BusinessId);
        Assert.Equal("ravi", SessionContext.UserName);
        Assert.True(SessionContext.IsPowerUser);
        Assert.False(SessionContext.IsSuperUser);
        Assert.True(SessionContext.CanDeleteInvoices);

        // Expected outcome here: the lowercase key with boolean true does not make a power user,
        // while IsSuperUser "1" alone still allows deleting invoices.
        SessionContext.Bootstrap = new BootstrapPayload { User = Json("{\"ispoweruser\":true,\"IsSuperUser\":\"1\"}") };
        Assert.False(SessionContext.IsPowerUser);
        Assert.True(SessionContext.CanDeleteInvoices);
    }

    [Fact]
    public void ImpersonationLabelPrefersTheDisplayName()
    {
        SessionContext.Bootstrap = new BootstrapPayload { Impersonation = Json("{\"Active\":\"TRUE\",\"targetDisplayName\":\"Ravi\",\"targetUsername\":\"RAVI\"}") };
        Assert.True(SessionContext.IsImpersonating);
        Assert.Equal("Ravi", SessionContext.ImpersonationTargetLabel);

        // With active 0 and no display name, the label falls back to the target username.
        SessionContext.Bootstrap = new BootstrapPayload { Impersonation = Json("{\"active\":0,\"TargetUsername\":\"ravi\"}") };
        Assert.False(SessionContext.IsImpersonating);
        Assert.Equal("ravi", SessionContext.ImpersonationTargetLabel);
    }

    [Fact]
    public void ForceReloginClearsTheSessionAndAsksForAFreshLogin()
    {
        SessionContext.BearerToken = "t";
        SessionContext.Bootstrap = new BootstrapPayload();
        SessionContext.CurrentTheme = new AppTheme { ButtonColor = "#000000" };
        SessionContext.RequestRelogin = false;

        SessionContext.ForceRelogin();

        Assert.Null(SessionContext.BearerToken);
        Assert.Null(SessionContext.Bootstrap);
        // After ForceRelogin the theme is the default one again, whatever theme was set before.
        Assert.Equal("#2F64B3", SessionContext.CurrentTheme.ButtonColor);
        Assert.True(SessionContext.RequestRelogin);
    }

    [Fact]
    public async Task ThemeIsFetchedSavedAndReset()
    {
        using var standIn = new StandIn();
        await standIn.SignInAsync("owner", "pw1");
        var themes = new ThemeService(standIn.Api);

        var (ok, message, none) = await themes.FetchThemeAsync();
        Assert.True(ok, message);
        // A business with no saved theme fetches successfully with a null theme.
        Assert.Null(none);

        Assert.True((await themes.SaveThemeAsync(new AppTheme { ButtonColor = "#112233", FontSize = 12 })).Ok);
        var (_, _, saved) = await themes.FetchThemeAsync();
        Assert.Equal("#112233", saved!.ButtonColor);
        Assert.Equal(12, saved.FontSize);

        Assert.True((await themes.ResetThemeAsync()).Ok);
        // After a reset the fetch is back to no saved theme.
        Assert.Null((await themes.FetchThemeAsync()).Theme);
    }
}
