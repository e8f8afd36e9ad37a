/*
 * Drives AuthService against the StandIn object's Api through several sign-in paths: direct login,
 * a wrong password, an unreachable server, choosing a business and then a branch, impersonation,
 * and refreshing the bootstrap. Results are assigned to the static SessionContext.Bootstrap, and
 * the session properties checked here are read from it, so each assignment must come before the
 * assertions that depend on it. One test passes a login bootstrap to
 * LicenseCheckService.ValidateAsync to show that a successful login can still be refused.
 */
using PelleVo.Services;
using Xunit;

namespace PelleVo.Tests;

public class AuthServiceTests
{
    [Fact]
    public async Task LoginGivesTokenAndBootstrapThatTheSubscriptionCheckRefuses()
    {
        using var standIn = new StandIn();
        var auth = new AuthService(standIn.Api);

        // For this user, login finishes in one step, so RequiresBusinessSelection is false and a
        // token comes back directly.
        var (ok, _, result) = await auth.LoginAsync("owner", "pw1");

        Assert.True(ok);
        Assert.False(result!.RequiresBusinessSelection);
        Assert.NotEmpty(result.Token);
        // BusinessName, BusinessId and IsPowerUser are read from the bootstrap assigned here, so
        // they reflect this login only after the assignment.
        SessionContext.Bootstrap = result.Bootstrap;
        Assert.Equal("Test Traders", SessionContext.BusinessName);
        Assert.Equal(1, SessionContext.BusinessId);
        Assert.False(SessionContext.IsPowerUser);
        // Login succeeded, yet the subscription check on the same bootstrap returns false with a
        // message about the ended subscription.
        var (allow, message) = await LicenseCheckService.ValidateAsync(result.Bootstrap);
        Assert.False(allow);
        Assert.Contains("subscription ended", message);
    }

    [Fact]
    public async Task WrongPasswordIsRefusedWithTheServerMessage()
    {
        using var standIn = new StandIn();
        var (ok, message, result) = await new AuthService(standIn.Api).LoginAsync("owner", "wrong");

        Assert.False(ok);
        Assert.Null(result);
        Assert.Equal("Invalid username or password.", message);
    }

    [Fact]
    public async Task UnreachableServerGivesTheConnectionMessage()
    {
        using var standIn = new StandIn();
        // Disposing the server before login makes the request fail at the connection, and
        // AuthService reports that as ConnectionFailed rather than a server message.
        standIn.Server.Dispose();
        var (ok, message, _) = await new AuthService(standIn.Api).LoginAsync("owner", "pw1");

        Assert.False(ok);
        Assert.Equal(PelleVo.ApiClient.ApiUserMessages.ConnectionFailed, message);
    }

    [Fact]
    public async Task UserWithSeveralBusinessesChoosesOneThenABranch()
    {
        using var standIn = new StandIn();
        var auth = new AuthService(standIn.Api);

        // A user with two businesses gets a selection token and the business list instead of a
        // session; each entry's ToString gives name, place and ID.
        var (ok, _, selection) = await auth.LoginAsync("multi", "pw2");
        Assert.True(ok);
        Assert.True(selection!.RequiresBusinessSelection);
        Assert.Equal(new long[] { 1, 2 }, selection.Businesses.Select(b => b.BusinessId));
        Assert.Equal("Test Dairy — Madurai (ID 2)", selection.Businesses[1].ToString());

        var (chosen, _, session) = await auth.SelectBusinessAsync(selection.SelectionToken, 2);
        Assert.True(chosen);
        SessionContext.Bootstrap = session!.Bootstrap;
        Assert.Equal(2, SessionContext.BusinessId);

        // Selecting branch 2 issues a new token, different from the business session's, and a
        // bootstrap whose Branch carries the branch name.
        var (branched, _, branch) = await auth.SelectBranchAsync(2);
        Assert.True(branched);
        Assert.Equal("Town", branch!.Bootstrap!.Branch!.Value.GetProperty("BranchName").GetString());
        Assert.NotEqual(session.Token, branch.Token);
    }

    [Fact]
    public async Task BusinessOutsideTheUsersListIsRefused()
    {
        using var standIn = new StandIn();
        var auth = new AuthService(standIn.Api);
        var (_, _, selection) = await auth.LoginAsync("multi", "pw2");

        // Business 9 is not in this user's list of 1 and 2, so the selection is refused with the
        // server's message and no result.
        var (ok, message, result) = await auth.SelectBusinessAsync(selection!.SelectionToken, 9);

        Assert.False(ok);
        Assert.Null(result);
        Assert.Equal("You do not have access to this business.", message);
    }

    [Fact]
    public async Task ImpersonateAUserAndStop()
    {
        using var standIn = new StandIn();
        var auth = new AuthService(standIn.Api);
        // Impersonation runs only after the owner has signed in through StandIn.
        await standIn.SignInAsync("owner", "pw1");

        var (ok, message, asClerk) = await auth.ImpersonateUserAsync(3);
        Assert.True(ok, message);
        SessionContext.Bootstrap = asClerk!.Bootstrap;
        // The impersonation bootstrap sets the impersonating flag and switches UserName to the
        // target; the label combines the display name with the user name in brackets.
        Assert.True(SessionContext.IsImpersonating);
        Assert.Equal("Clerk Kumar (clerk)", SessionContext.ImpersonationTargetLabel);
        Assert.Equal("clerk", SessionContext.UserName);

        // Stopping returns the owner's bootstrap, and assigning it clears the impersonation flag.
        var (stopped, _, back) = await auth.StopImpersonationAsync();
        Assert.True(stopped);
        SessionContext.Bootstrap = back!.Bootstrap;
        Assert.False(SessionContext.IsImpersonating);
        Assert.Equal("owner", SessionContext.UserName);
    }

    [Fact]
    public async Task BusinessListAndBootstrapRefresh()
    {
        using var standIn = new StandIn();
        var auth = new AuthService(standIn.Api);
        var (_, _, selection) = await auth.LoginAsync("multi", "pw2");
        await auth.SelectBusinessAsync(selection!.SelectionToken, 1);

        var (ok, _, businesses) = await auth.GetPowerUserBusinessesAsync();
        Assert.True(ok);
        Assert.Equal(2, businesses.Count);

        // Bootstrap is cleared first, so the business name and invoice prefix checked next can
        // only have been set by RefreshBootstrapAsync itself.
        SessionContext.Bootstrap = null;
        var (refreshed, _) = await auth.RefreshBootstrapAsync();
        Assert.True(refreshed);
        Assert.Equal("Test Traders", SessionContext.BusinessName);
        Assert.Equal("INV", SessionContext.Bootstrap!.Settings!["invoiceprefix"]);
    }

    [Fact]
    public async Task CallsWithoutATokenAreRefused()
    {
        using var standIn = new StandIn();
        // No login has happened on this StandIn, so the refresh has no token and is refused with
        // the session-ended message.
        var (ok, message) = await new AuthService(standIn.Api).RefreshBootstrapAsync();

        Assert.False(ok);
        Assert.Equal("Your session has ended. Please sign in again.", message);
    }
}
