/*
 * Tests the subscription checks by building a bootstrap payload from a JSON business object and
 * asserting the allow flag and message returned. Dates are set relative to today, so the expected
 * results do not depend on the day the tests run.
 */
using System.Text.Json;
using PelleVo.Models.Auth;
using PelleVo.Services;
using Xunit;

namespace PelleVo.Tests;

public class SubscriptionCheckTests
{
    /// <summary>
    /// Clone gives an element that stays usable independently of the parsed JsonDocument, which is
    /// never disposed here.
    /// </summary>
    private static BootstrapPayload Business(string json) =>
        new() { Business = JsonDocument.Parse(json).RootElement.Clone() };

    /// <summary>
    /// Local date plus offset as yyyy-MM-dd, e.g. Day(-1) is yesterday.
    /// </summary>
    private static string Day(int offset) => DateTime.Today.AddDays(offset).ToString("yyyy-MM-dd");

    [Fact]
    public void InactiveBusinessIsRefusedEvenInsideItsWindow()
    {
        // IsActive is the string "0" while ValidTo lies 100 days ahead, so the refusal comes from
        // the flag alone.
        var (allow, message) = BusinessValidityService.ValidateBootstrap(Business($"{{\"IsActive\":\"0\",\"ValidTo\":\"{Day(100)}\"}}"));
        Assert.False(allow);
        Assert.Contains("inactive", message);
    }

    [Fact]
    public void SubscriptionNotYetActiveIsRefused()
    {
        var (allow, message) = BusinessValidityService.ValidateBootstrap(Business($"{{\"ValidFrom\":\"{Day(3)}\"}}"));
        Assert.False(allow);
        Assert.StartsWith("Your subscription is not active yet.", message);
    }

    [Fact]
    public async Task EndedSubscriptionIsRefusedAndFallbackNamesAreRead()
    {
        // ValidTo cannot be parsed as a date, and ValidToUtc holds the only real date (yesterday),
        // so the refusal shows that date was read.
        var (allow, message) = await LicenseCheckService.ValidateAsync(Business($"{{\"ValidTo\":\"soon\",\"ValidToUtc\":\"{Day(-1)}\"}}"));
        Assert.False(allow);
        Assert.StartsWith("Your subscription ended on", message);
    }

    [Fact]
    public void ReminderWindowNamesTodayTomorrowAndTheDaysLeft()
    {
        Assert.Contains("ends today", BusinessValidityService.ValidateBootstrap(Business($"{{\"ValidTo\":\"{Day(0)}\"}}")).Message);
        Assert.Contains("ends tomorrow", BusinessValidityService.ValidateBootstrap(Business($"{{\"ValidTo\":\"{Day(1)}\"}}")).Message);
        var (allow, message) = BusinessValidityService.ValidateBootstrap(Business($"{{\"ValidTo\":\"{Day(30)}\"}}"));
        Assert.True(allow);
        Assert.Contains("(30 days remaining)", message);
        // Day 30 still gets a reminder but day 31 gets an empty message, which places the window's
        // edge between them.
        Assert.Equal((true, ""), BusinessValidityService.ValidateBootstrap(Business($"{{\"ValidTo\":\"{Day(31)}\"}}")));
    }

    [Fact]
    public void NoExpiryAllowsWithoutAMessage()
    {
        Assert.Equal((true, ""), BusinessValidityService.ValidateBootstrap(Business("{\"IsActive\":true}")));
        // A null payload is allowed with no message, the same as a business without an expiry.
        Assert.Equal((true, ""), BusinessValidityService.ValidateBootstrap(null));
    }

    [Fact]
    public void RemainingBreakdownCountsYearsThenMonthsThenDays()
    {
        var today = DateTime.Today;
        var target = today.AddYears(1).AddMonths(2).AddDays(5);
        var (years, months, days, total, expired) = BusinessValidityService.RemainingBreakdown(target);
        Assert.Equal((1, 2, 5, (target - today).Days, false), (years, months, days, total, expired));
        // An end date that has passed reports zero parts, a total of 0 and expired, whereas a null
        // date gives a null total and is not expired.
        Assert.Equal((0, 0, 0, (int?)0, true), BusinessValidityService.RemainingBreakdown(today.AddDays(-1)));
        Assert.Equal((0, 0, 0, (int?)null, false), BusinessValidityService.RemainingBreakdown(null));
    }
}
