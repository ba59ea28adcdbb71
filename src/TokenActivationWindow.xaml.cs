/*
 * Collects a license token in a WPF dialog, checks it with LicenseService, and closes with a true
 * dialog result once the server accepts it. Typing enables the activate button only for trimmed
 * input of at least 10 characters. Enter or the button starts DoActivateAsync, and the _checking
 * flag keeps a second check from starting while one is running. During a check SetUiBusy locks the
 * input, and ShowStatus reports progress, success or the failure reason. Cancel requests
 * cancellation of any pending check and shuts down the whole application.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace VideoOverlay
{
    /// <summary>
    /// Window aktivasi token.
    /// </summary>
    public partial class TokenActivationWindow : Window
    {
        /// <summary>
        /// Set to true only after a valid token has been saved and activated, just before the
        /// window closes.
        /// </summary>
        internal bool ActivationSucceeded { get; private set; }

        /// <summary>
        /// Created fresh for each check; cancelling it makes the pending verification end in the
        /// OperationCanceledException branch.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// True while a server check is running; it makes DoActivateAsync return early and keeps
        /// the button disabled on text changes.
        /// </summary>
        private bool _checking;

        public TokenActivationWindow()
        {
            InitializeComponent();
        }

        // ── Keyboard / drag ───────────────────────────────────────────────────────
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void TokenInput_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Hanya centang ada tidaknya teks – tidak validasi format
            var text = TokenInput.Text.Trim();
            // For example, "  abc1234567 " trims to 10 characters and enables the button, while a
            // 9-character token does not; any edit also hides the previous status.
            ActivateBtn.IsEnabled = text.Length >= 10 && !_checking;
            HideStatus();
        }

        private void TokenInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Checking IsEnabled makes Enter follow the same length and busy rules as the button.
            if (e.Key == Key.Return && ActivateBtn.IsEnabled)
                _ = DoActivateAsync();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            _cts?.Cancel();
            // Ends the entire application rather than only closing this dialog.
            System.Windows.Application.Current.Shutdown();
        }

        private void ActivateBtn_Click(object sender, RoutedEventArgs e)
            => _ = DoActivateAsync();

        // ── Logika utama: cek token ke server ─────────────────────────────────────
        private async System.Threading.Tasks.Task DoActivateAsync()
        {
            if (_checking) return;

            string token = TokenInput.Text.Trim();
            if (string.IsNullOrWhiteSpace(token))
            {
                ShowStatus("Token tidak boleh kosong.", success: false);
                return;
            }

            // The flag is set before the first await, so a repeated Enter or click during the
            // check returns at the top.
            _checking = true;
            _cts = new CancellationTokenSource();
            SetUiBusy(true);
            ShowStatus("⏳  Memeriksa token ke server…", neutral: true);

            try
            {
                var result = await LicenseService.VerifyTokenAsync(token, _cts.Token);

                if (result.IsValid)
                {
                    // The token is persisted and marked active before the success message is
                    // shown.
                    LicenseService.SaveToken(token);
                    LicenseService.SetActivated(token, result.Label);

                    // A null ExpireAt means the token never expires; otherwise the date is shown
                    // in local time with invariant-culture month names.
                    string expiryInfo = result.ExpireAt == null
                        ? "Seumur hidup (Lifetime)"
                        : result.ExpireAt.Value.ToLocalTime()
                                         .ToString("dd MMM yyyy", 
                                             System.Globalization.CultureInfo.InvariantCulture);

                    string labelInfo = string.IsNullOrWhiteSpace(result.Label)
                        ? ""
                        : $"\nNama: {result.Label}";

                    ShowStatus($"✅  Token valid!{labelInfo}\nMasa berlaku: {expiryInfo}", success: true);

                    // Waits 1.2 seconds so the success message can be read before the dialog
                    // closes.
                    await System.Threading.Tasks.Task.Delay(1200);
                    ActivationSucceeded = true;
                    DialogResult = true;
                    Close();
                }
                else
                {
                    // Only a network error appends the service's message; any status not listed
                    // falls through to the generic invalid-token text.
                    string msg = result.Status switch
                    {
                        LicenseStatus.Inactive     => "❌  Token dinonaktifkan oleh admin.",
                        LicenseStatus.Expired      => "⚠️  Token sudah kedaluwarsa.",
                        LicenseStatus.NetworkError => $"🌐  Tidak dapat terhubung ke server.\n{result.Message}",
                        _                          => "❌  Token tidak valid. Periksa kembali token Anda.",
                    };
                    ShowStatus(msg, success: false);
                }
            }
            catch (OperationCanceledException)
            {
                ShowStatus("Pengecekan dibatalkan.", neutral: true);
            }
            catch (Exception ex)
            {
                ShowStatus($"Error: {ex.Message}", success: false);
            }
            finally
            {
                // Runs after success, failure and cancellation alike, so the controls are always
                // unlocked again.
                _checking = false;
                SetUiBusy(false);
            }
        }

        // ── UI helpers ────────────────────────────────────────────────────────────
        private void SetUiBusy(bool busy)
        {
            CheckProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            // Reapplies the 10-character rule from TokenInput_TextChanged, so the button
            // re-enables only for input of valid length.
            ActivateBtn.IsEnabled    = !busy && TokenInput.Text.Trim().Length >= 10;
            TokenInput.IsEnabled     = !busy;
            CancelBtn.IsEnabled      = !busy;
        }

        private void ShowStatus(string msg, bool success = false, bool neutral = false)
        {
            StatusText.Text       = msg;
            // neutral wins over success: grey when neutral, green on success, red otherwise.
            StatusText.Foreground = neutral
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x8B, 0x94, 0x9E))
                : success
                    ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x3F, 0xB9, 0x50))
                    : new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF8, 0x51, 0x49));
            StatusText.Visibility = Visibility.Visible;
        }

        private void HideStatus()
            => StatusText.Visibility = Visibility.Collapsed;
    }
}
