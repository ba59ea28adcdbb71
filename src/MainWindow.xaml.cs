/*
 * Runs the control bar, which owns at most one web overlay and one timer overlay. Each overlay is
 * created on demand, and its field is cleared when that window closes, so the next request builds
 * a fresh one. On load the bar launches the enabled start-up actions, restores the last page when
 * that preference is on, then runs a silent update check. The context menu is refreshed from
 * overlay state and the bookmark store each time it opens. Its handlers act on whichever overlay
 * exists and do nothing when it is absent. Closing the bar closes both overlays.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace VideoOverlay;

/// <summary>
/// The control bar: its context menu drives the web overlay, the timer, the start-up panel, the
/// update check and the licence.
/// </summary>
public partial class MainWindow : Window
{
    private const string Caption = "VideoOverlay";

    private WebOverlayWindow? _webOverlay;
    private TimerOverlayWindow? _timerOverlay;
    /// <summary>
    /// The stored copy replaces this in MainWindow_Loaded, so handlers that run earlier see
    /// defaults. Every change is written back through WebOverlayPreferencesStore.Save.
    /// </summary>
    private WebOverlayPreferences _preferences = new();
    /// <summary>
    /// The manifest address is read once, at construction. An empty address makes each check return
    /// Error with the message that no manifest is set, as UpdateServiceTests shows.
    /// </summary>
    private readonly UpdateService _updateService = new(ApplicationInfo.UpdateManifestUrl);

    public MainWindow()
    {
        InitializeComponent();
        var label = LicenseService.ActiveLabel;
        // The item reads, for example, "VideoOverlay v1.2.3". The " - label" suffix is added only
        // when the active licence label is not blank.
        VersionMenuItem.Header = string.IsNullOrWhiteSpace(label)
            ? $"VideoOverlay {ApplicationInfo.CurrentVersionBrandText}"
            : $"VideoOverlay {ApplicationInfo.CurrentVersionBrandText} - {label}";
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Start-up actions go first, and the loop does not wait for the launched programs to
        // finish.
        RunStartupActions();

        _preferences = WebOverlayPreferencesStore.Load();
        RememberLastPageMenuItem.IsChecked = _preferences.RememberLastPageEnabled;
        // A page is restored only when both the flag is on and a URL was saved. The navigation is
        // awaited before the update check starts.
        if (_preferences.RememberLastPageEnabled && !string.IsNullOrWhiteSpace(_preferences.LastOpenedUrl))
        {
            await OpenWebAsync(_preferences.LastOpenedUrl);
        }

        // The silent check stays quiet unless an update is available or required.
        await CheckForUpdateAsync(silent: true);
    }

    private static void RunStartupActions()
    {
        // Only enabled items run, in the order Load returns them.
        foreach (var item in StartupActionConfigService.Load().Where(item => item.IsEnabled))
        {
            try
            {
                // The target is passed unchanged, whether it is a program, a shortcut or a link.
                OpenWithShell(item.Target);
            }
            catch
            {
                // A missing app or broken shortcut must not stop the remaining actions.
            }
        }
    }

    /// <summary>
    /// Process.Start can return null when the shell hands the target to an already running handler,
    /// hence the null-conditional Dispose. Dispose only releases the process handle; the started
    /// program keeps running.
    /// </summary>
    private static void OpenWithShell(string target)
    {
        // The shell picks the handler: an app, a shortcut, or the default browser for a link.
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
    }

    // ── Web overlay ───────────────────────────────────────────────────

    private async void OpenButton_Click(object sender, RoutedEventArgs e) => await OpenFromAddressAsync();

    private async void AddressTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Return opens the page; other keys go to the text box as usual.
        if (e.Key == Key.Return) await OpenFromAddressAsync();
    }

    private async Task OpenFromAddressAsync()
    {
        // The typed text is normalized first. A blank result shows the prompt and opens nothing.
        var url = StartupActionConfigService.NormalizeLink(AddressTextBox.Text);
        if (string.IsNullOrWhiteSpace(url))
        {
            MessageBox.Show("Masukkan link terlebih dahulu.", Caption, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        await OpenWebAsync(url);
    }

    private async Task OpenWebAsync(string url)
    {
        // The overlay is created once and then reused. Its Closed handler clears the field and
        // unchecks the full-screen and frameless items, so the next open builds a new window.
        var overlay = _webOverlay;
        if (overlay is null)
        {
            overlay = new WebOverlayWindow(this);
            overlay.CurrentUrlChanged += WebOverlay_CurrentUrlChanged;
            overlay.Closed += (_, _) =>
            {
                _webOverlay = null;
                FullScreenMenuItem.IsChecked = false;
                FramelessMenuItem.IsChecked = false;
            };
            _webOverlay = overlay;
        }

        // Bounds are set before Show, so the window first appears under the bar.
        SyncWebOverlayBounds();
        overlay.Show();
        // Failure comes back as a tuple rather than an exception. The message is shown as a
        // warning, and the overlay stays open.
        var (ok, errorMessage) = await overlay.NavigateAsync(url, null, UserDataPaths.WebViewDataPath);
        if (!ok)
        {
            MessageBox.Show(errorMessage, Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The address box always mirrors the page URL. The URL is saved only while remember-last-page
    /// is on, so turning the flag off keeps whatever URL was saved last.
    /// </summary>
    private void WebOverlay_CurrentUrlChanged(object? sender, string url)
    {
        AddressTextBox.Text = url;
        if (!_preferences.RememberLastPageEnabled) return;

        _preferences.LastOpenedUrl = url;
        WebOverlayPreferencesStore.Save(_preferences);
    }

    /// <summary>
    /// The overlay sits right under the bar and follows it when the bar moves.
    /// </summary>
    private void SyncWebOverlayBounds()
    {
        // Width and height are passed back unchanged, so only the position follows the bar. The
        // left edges line up and the overlay's top meets the bar's bottom; for example, a bar at
        // Top 100 with ActualHeight 40 puts the overlay at 140.
        _webOverlay?.SyncBounds(Left, Top + ActualHeight, _webOverlay.Width, _webOverlay.Height);
    }

    private void MainWindow_LocationChanged(object? sender, EventArgs e) => SyncWebOverlayBounds();

    /// <summary>
    /// Toggling Topmost raises the bar without Activate(), which would take the focus from the page
    /// on every click in it.
    /// </summary>
    public void BringMainToFront()
    {
        // A minimized bar is restored first, because raising it alone would leave it minimized.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        // Setting Topmost to false and then true forces a z-order change even when it was already
        // true. The bar stays topmost afterwards.
        Topmost = false;
        Topmost = true;
    }

    /// <summary>
    /// The page's own full-screen requests reach the menu check through here.
    /// </summary>
    public void SetWebFullscreenMenuState(bool enabled) => FullScreenMenuItem.IsChecked = enabled;

    /// <summary>
    /// Opens the bar's menu at the mouse position, so it can be used from outside this class.
    /// </summary>
    public void OpenMainContextMenuAtCursor()
    {
        MainContextMenu.PlacementTarget = this;
        MainContextMenu.Placement = PlacementMode.MousePoint;
        MainContextMenu.IsOpen = true;
    }

    private void MainContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        // The comparison with == true turns a missing overlay into false. Back, Forward and both
        // timer checks are therefore off when their window does not exist.
        BackMenuItem.IsEnabled = _webOverlay?.CanGoBack == true;
        ForwardMenuItem.IsEnabled = _webOverlay?.CanGoForward == true;
        StopwatchMenuItem.IsChecked = _timerOverlay?.Mode == TimerMode.Stopwatch;
        CountdownMenuItem.IsChecked = _timerOverlay?.Mode == TimerMode.Countdown;

        // Rebuilt here because a submenu without items never raises SubmenuOpened.
        BookmarksMenuItem.Items.Clear();
        // The store is read on every opening, so bookmarks added or removed since the last opening
        // appear at once. A click opens the bookmark through OpenWebAsync, which creates the
        // overlay if none is open.
        foreach (var bookmark in WebBookmarkStore.Load())
        {
            var item = new MenuItem { Header = bookmark.Title };
            var url = bookmark.Url;
            item.Click += async (_, _) => await OpenWebAsync(url);
            BookmarksMenuItem.Items.Add(item);
        }
        // An empty store leaves the submenu disabled instead of showing an empty list.
        BookmarksMenuItem.IsEnabled = BookmarksMenuItem.Items.Count > 0;
    }

    private void Back_Click(object sender, RoutedEventArgs e) => _webOverlay?.GoBack();

    private void Forward_Click(object sender, RoutedEventArgs e) => _webOverlay?.GoForward();

    private void Reload_Click(object sender, RoutedEventArgs e) => _webOverlay?.Reload();

    private void Stop_Click(object sender, RoutedEventArgs e) => _webOverlay?.Stop();

    /// <summary>
    /// IsChecked is read as the requested state. With no overlay, nothing else changes.
    /// </summary>
    private void FullScreen_Click(object sender, RoutedEventArgs e) =>
        _webOverlay?.SetFullScreen(FullScreenMenuItem.IsChecked);

    private void Frameless_Click(object sender, RoutedEventArgs e)
    {
        // 3 and 12 are the frame that WebOverlayWindow.xaml starts with.
        var frameless = FramelessMenuItem.IsChecked;
        _webOverlay?.SetFrameStyle(new Thickness(frameless ? 0 : 3), new CornerRadius(frameless ? 0 : 12), null);
    }

    /// <summary>
    /// Only the flag is saved here. LastOpenedUrl keeps its value until the next page change with
    /// the flag on.
    /// </summary>
    private void RememberLastPage_Click(object sender, RoutedEventArgs e)
    {
        _preferences.RememberLastPageEnabled = RememberLastPageMenuItem.IsChecked;
        WebOverlayPreferencesStore.Save(_preferences);
    }

    private void CloseWeb_Click(object sender, RoutedEventArgs e) => CloseWebOverlay();

    /// <summary>
    /// Called from both the Close-web item and the bar's Closing. A missing overlay is a no-op.
    /// </summary>
    private void CloseWebOverlay()
    {
        if (_webOverlay is null) return;

        // The overlay is told to suppress closing its host before Close is called.
        _webOverlay.SetSuppressHostClose(true);
        try
        {
            _webOverlay.Close();
        }
        catch (InvalidOperationException)
        {
            // The overlay is already closing: it closes this bar from its own Closing, and WPF
            // refuses Close() on a window that is closing.
        }
    }

    private void AddBookmark_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is added without a current page. The page title becomes the name, and the URL is
        // used when the title is blank.
        var url = _webOverlay?.CurrentUrl;
        if (string.IsNullOrWhiteSpace(url)) return;

        var title = _webOverlay?.DocumentTitle;
        WebBookmarkStore.Add(string.IsNullOrWhiteSpace(title) ? url : title, url);
    }

    private void RemoveBookmark_Click(object sender, RoutedEventArgs e)
    {
        var url = _webOverlay?.CurrentUrl;
        // Removal matches by URL. Per UserDataTests, the match ignores case, so ".../video"
        // removes ".../Video".
        if (!string.IsNullOrWhiteSpace(url)) WebBookmarkStore.Remove(url);
    }

    // ── Timer ─────────────────────────────────────────────────────────

    private void Stopwatch_Click(object sender, RoutedEventArgs e) => ShowTimer(TimerMode.Stopwatch);

    private void Countdown_Click(object sender, RoutedEventArgs e) => ShowTimer(TimerMode.Countdown);

    /// <summary>
    /// One timer window serves both modes. A new window is made only when none exists, and SetMode
    /// switches an open one. The Closed handler also clears the click-through check.
    /// </summary>
    private void ShowTimer(TimerMode mode)
    {
        if (_timerOverlay is null)
        {
            _timerOverlay = new TimerOverlayWindow();
            _timerOverlay.Closed += (_, _) =>
            {
                _timerOverlay = null;
                ClickThroughMenuItem.IsChecked = false;
            };
        }

        _timerOverlay.SetMode(mode);
        _timerOverlay.Show();
    }

    private void StartPause_Click(object sender, RoutedEventArgs e)
    {
        if (_timerOverlay is null) return;

        // One item both starts and pauses, choosing by IsRunning.
        if (_timerOverlay.IsRunning) _timerOverlay.Pause();
        else _timerOverlay.Start();
    }

    private void ResetTimer_Click(object sender, RoutedEventArgs e) => _timerOverlay?.Reset();

    /// <summary>
    /// A checked click-through item means interaction is off, hence the negation.
    /// </summary>
    private void ClickThrough_Click(object sender, RoutedEventArgs e) =>
        _timerOverlay?.SetInteractionEnabled(!ClickThroughMenuItem.IsChecked);

    private void CloseTimer_Click(object sender, RoutedEventArgs e) => _timerOverlay?.Close();

    // ── Start-up panel, update, licence ───────────────────────────────

    private void StartupConfig_Click(object sender, RoutedEventArgs e)
    {
        // The panel is modal with the bar as owner, so the bar is blocked until it closes. Saved
        // actions run at the next load, since RunStartupActions runs only there.
        new StartupConfigWindow { Owner = this }.ShowDialog();
    }

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e) => await CheckForUpdateAsync(silent: false);

    /// <summary>
    /// The silent check at start-up speaks only when there is an update.
    /// </summary>
    private async Task CheckForUpdateAsync(bool silent)
    {
        // Any status other than the three named below falls to default. UpdateServiceTests shows
        // InvalidManifest and Error among these.
        var result = await _updateService.CheckForUpdateAsync();
        switch (result.Status)
        {
            case UpdateCheckStatus.UpToDate:
                if (!silent)
                {
                    MessageBox.Show($"Aplikasi sudah versi terbaru ({ApplicationInfo.CurrentVersionBrandText}).", Caption, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return;

            case UpdateCheckStatus.UpdateAvailable:
                // Notes become a bulleted block after a blank line; for example, ["a","b"] gives
                // "\n\n- a\n- b". An empty list adds nothing.
                var notes = result.Notes.Count == 0 ? "" : "\n\n" + string.Join("\n", result.Notes.Select(note => "- " + note));
                if (MessageBox.Show($"Versi baru tersedia: {result.RawLatestVersion}{notes}\n\nUpdate sekarang?", Caption, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    StartUpdate(result);
                }
                return;

            case UpdateCheckStatus.UpdateRequired:
                // A required update gives no choice. After the message the update starts and the
                // bar closes, and MainWindow_Closing then closes both overlays.
                MessageBox.Show($"Versi {ApplicationInfo.CurrentVersionBrandText} di bawah versi minimum {result.MinimumVersion} dan wajib diupdate ke {result.RawLatestVersion}.", Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
                StartUpdate(result);
                Close();
                return;

            default:
                if (!silent)
                {
                    MessageBox.Show(result.ErrorMessage, Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return;
        }
    }

    /// <summary>
    /// User data is backed up before the download opens, so the new version can restore it.
    /// </summary>
    private static void StartUpdate(UpdateCheckResult result)
    {
        // The backup result only picks the icon. The download opens whether or not the backup
        // succeeded.
        var backedUp = UserDataProtectionService.TryCreateBackupBeforeUpdate(out _, out var message);
        MessageBox.Show(message, Caption, MessageBoxButton.OK, backedUp ? MessageBoxImage.Information : MessageBoxImage.Warning);
        // A blank DownloadUrl ends the update after the backup message.
        if (string.IsNullOrWhiteSpace(result.DownloadUrl)) return;

        try
        {
            // A shell failure is shown as a warning rather than thrown, because this runs inside
            // menu and start-up handlers.
            OpenWithShell(result.DownloadUrl);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ClearToken_Click(object sender, RoutedEventArgs e)
    {
        // The next start asks for a token again.
        LicenseService.ClearSavedToken();
        // Both the saved token and the in-memory activation are cleared before the bar closes.
        LicenseService.ResetActivation();
        Close();
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        // The web overlay goes through CloseWebOverlay, which suppresses the host close and
        // tolerates an overlay that is already closing.
        CloseWebOverlay();
        _timerOverlay?.Close();
    }
}
