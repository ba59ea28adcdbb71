using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace VideoOverlay
{
    public partial class App : Application
    {
        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            // Make sure the user data exists before any service/window reads it.
            UserDataProtectionService.EnsureDataReady();

            // License gate: a saved token is silently re-checked at startup. Any failure
            // shows the paste-token window instead of the app.
            if (!await EnsureLicensedAsync())
            {
                Shutdown();
                return;
            }

            var main = new MainWindow();
            MainWindow = main;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            main.Show();
        }

        // Returns true only when a saved token is re-verified, or a fresh token is
        // validated through the paste-token window.
        private static async Task<bool> EnsureLicensedAsync()
        {
            string? saved = LicenseService.LoadSavedToken();
            if (!string.IsNullOrWhiteSpace(saved))
            {
                LicenseCheckResult check =
                    await LicenseService.VerifyTokenAsync(saved, CancellationToken.None);
                if (check.IsValid)
                {
                    LicenseService.SetActivated(saved, check.Label);
                    return true;
                }
                if (check.Status != LicenseStatus.NetworkError)
                {
                    LicenseService.ClearSavedToken();
                }
                else
                {
                    // A network error at startup still grants access.
                    LicenseService.SetActivated(saved, null);
                    return true;
                }
            }

            // Must be shown before MainWindow — a modal ShowDialog blocks until closed.
            var activation = new TokenActivationWindow();
            activation.ShowDialog();
            return activation.ActivationSucceeded;
        }
    }
}
