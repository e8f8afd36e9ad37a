/*
 * Wraps the bootstrap validity rules in a completed task. It uses the session's stored bootstrap
 * when none is passed, and the check itself runs synchronously.
 */
using PelleVo.Models.Auth;

namespace PelleVo.Services;

public static class LicenseCheckService
{
	public static Task<(bool Allow, string Message)> ValidateAsync(
		BootstrapPayload? bootstrap = null,
		CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();

		var payload = bootstrap ?? SessionContext.Bootstrap;
		var (allow, message) = BusinessValidityService.ValidateBootstrap(payload);
		return Task.FromResult((allow, message));
	}
}
