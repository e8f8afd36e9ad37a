/*
 * Application entry point. It builds one HTTP client and one API client, connects the API busy
 * hooks and the sort bar to them, sets the machine-id portal headers, shows a splash screen for
 * five seconds, and then runs an update check that can end startup. After that it loops through
 * login, a subscription check and the main form. The loop starts another pass only when the main
 * form leaves SessionContext.RequestRelogin set; any other exit path returns from Main.
 */
using System;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Speech.Synthesis;
using System.IO.Ports;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using PelleVo.ApiClient;
using PelleVo.Models;
using PelleVo.Services;
using PelleVo.UI;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            ApplicationConfiguration.Initialize();

            using var http = new System.Net.Http.HttpClient();
            using var api = new DorreViaApiClient(http);
            DorreViaApiClient.UiBusyScope = ApiRequestBusy.Begin;
            DorreViaApiClient.UiBusyScopeForRequest = ApiRequestBusy.Begin;
            ScreenSortBar.Api = api;
            // The headers are applied before the update check and login, so those requests already
            // carry the machine id.
            var machineId = MachineIdProvider.GetMachineId();
            api.ApplyPortalRequestHeaders(machineId);

            using (var splash = new UI.Forms.SplashForm())
            {
                splash.Show();
                Application.DoEvents();
                // Always show the logo for at least 5s before login/main app
                Thread.Sleep(5000);
            }

            if (WindowsAppUpdateCheck.Run(api))
                return;

            var auth = new AuthService(api);
            while (true)
            {
                // Each pass first clears the relogin flag, the access-denied latch and the bearer
                // token, so a relogin cannot inherit state from the previous session.
                SessionContext.RequestRelogin = false;
                api.ResetBusinessAccessDeniedLatch();
                api.SetBearerToken(null);
                using Form login = new UI.Forms.LoginForm(api, auth);
                // Cancelling or closing the login dialog ends the whole program, not just this
                // pass.
                if (login.ShowDialog() != DialogResult.OK)
                    return;

                bool licenseOk;
                string licenseMessage;
                // Power users bypass subscription license checks entirely.
                if (IsPowerUser())
                {
                    licenseOk = true;
                    licenseMessage = "";
                }
                else
                {
                    (licenseOk, licenseMessage) = LicenseCheckService
                        .ValidateAsync(SessionContext.Bootstrap, CancellationToken.None)
                        .GetAwaiter()
                        .GetResult();
                }

                // A failed check shows the message as an error, clears the session and goes back
                // to login instead of exiting.
                if (!licenseOk)
                {
                    MessageBox.Show(
                        licenseMessage,
                        "Subscription",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    SessionContext.Clear();
                    continue;
                }

                // A passing check may still carry a notice, which is shown as information.
                if (!string.IsNullOrWhiteSpace(licenseMessage))
                {
                    MessageBox.Show(
                        licenseMessage,
                        "Subscription",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }

                // The latch is reset again before the main form runs, so anything set during login
                // or the license check does not carry over.
                api.ResetBusinessAccessDeniedLatch();
                Form main = new UI.Forms.MainForm(api);
                Application.Run(main);
                // Application.Run returns when the main form closes.
                if (!SessionContext.RequestRelogin)
                    return;
                SessionContext.Clear();
                api.SetBearerToken(null);
            }
        }

        /// <summary>
        /// The flag is read from the bootstrap user JSON and accepts boolean, numeric or string
        /// forms. A missing user or property counts as false.
        /// </summary>
        private static bool IsPowerUser()
        {
            if (SessionContext.Bootstrap?.User is not { } user)
                return false;

            if (!user.TryGetProperty("IsPowerUser", out var powerElt))
                return false;

            // For example, true, 1 or "TRUE" give true, while 0, 2.5 (TryGetInt32 fails) or "yes"
            // give false.
            return powerElt.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number => powerElt.TryGetInt32(out var n) && n != 0,
                JsonValueKind.String => powerElt.GetString() is "1" || string.Equals(powerElt.GetString(), "true", StringComparison.OrdinalIgnoreCase),
                _ => false
            };
        }
    }
}
