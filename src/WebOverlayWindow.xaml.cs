/*
 * Hosts a WebView2 browser in a window tied to a MainWindow host, exposing navigation, history,
 * frame styling and SyncBounds to it. The WebView2 core is created on first navigation from a
 * cached shared environment, then configured and wired to events that track the current URL, keep
 * popups in the same view and strip the frame for page fullscreen. Holding Control turns a left
 * press into a window drag and a right press into the host's context menu. Closing cascades to the
 * host unless suppressed, and on close the core is unhooked and the control disposed.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;

namespace VideoOverlay
{
    public partial class WebOverlayWindow : Window
    {
        /// <summary>
        /// Raised to the front whenever this window activates, told of fullscreen changes, and
        /// closed along with this window.
        /// </summary>
        private readonly MainWindow _host;
        /// <summary>
        /// Set once core initialization throws; later EnsureReadyAsync calls then return false
        /// without retrying.
        /// </summary>
        private bool _initFailed;
        private bool _isWebFullScreen;
        private bool _hasSavedFrame;
        /// <summary>
        /// Frame values captured on entering page fullscreen and put back on leaving it.
        /// </summary>
        private Thickness _savedBorderThickness;
        private CornerRadius _savedCornerRadius;
        private Thickness _savedPadding;

        private string? _currentUrl;
        private bool _suppressHostClose;
        private HwndSource? _windowHwndSource;
        /// <summary>
        /// Win32 codes: HTCAPTION sent with WM_NCLBUTTONDOWN makes Windows treat a press as one on
        /// the title bar; VK_CONTROL is the Control key.
        /// </summary>
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_NCLBUTTONDOWN = 0x00A1;
        private const int HTCAPTION = 0x0002;
        private const int VK_CONTROL = 0x11;

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        public WebOverlayWindow(MainWindow host)
        {
            InitializeComponent();
            _host = host;
            Activated += (_, _) => _host.BringMainToFront();
            Closing += WebOverlayWindow_Closing;
            Closed += WebOverlayWindow_Closed;
            SourceInitialized += WebOverlayWindow_SourceInitialized;
        }

        /// <summary>
        /// Before any navigation this falls back to the control's Source, which may be null.
        /// </summary>
        public string? CurrentUrl => _currentUrl ?? webView.Source?.ToString();
        public string? DocumentTitle => webView.CoreWebView2?.DocumentTitle;
        public bool CanGoBack => webView.CanGoBack;
        public bool CanGoForward => webView.CanGoForward;

        /// <summary>
        /// Raised by NavigateAsync as soon as the URL is set and again after each successful
        /// navigation, so listeners can get the same URL twice.
        /// </summary>
        public event EventHandler<string> CurrentUrlChanged;

        /// <summary>
        /// The URL must be absolute: new Uri throws for text like example.com without a scheme, and
        /// that message is returned. _currentUrl is set before the page loads.
        /// </summary>
        public async Task<(bool ok, string errorMessage)> NavigateAsync(string url, string? runtimePath, string userDataPath)
        {
            if (!await EnsureReadyAsync(runtimePath, userDataPath))
            {
                return (false, "WebView2 Runtime belum tersedia atau gagal diinisialisasi.");
            }

            try
            {
                webView.Source = new Uri(url);
                _currentUrl = url;
                NotifyCurrentUrlChanged(url);
                return (true, null);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        public void GoBack()
        {
            if (webView.CanGoBack) webView.GoBack();
        }

        public void GoForward()
        {
            if (webView.CanGoForward) webView.GoForward();
        }

        public void Reload()
        {
            webView.Reload();
        }

        public void Stop()
        {
            webView.CoreWebView2?.Stop();
        }

        /// <summary>
        /// Padding equals the border thickness, so content is inset by that width again inside the
        /// border; a null brush keeps the current one.
        /// </summary>
        public void SetFrameStyle(Thickness thickness, CornerRadius radius, Brush? borderBrush)
        {
            MainBorder.BorderThickness = thickness;
            MainBorder.CornerRadius = radius;
            MainBorder.Padding = thickness;

            if (borderBrush is not null)
            {
                MainBorder.BorderBrush = borderBrush;
            }
        }

        /// <summary>
        /// A call with the current state does nothing. The host's menu is updated first; entering
        /// saves then zeroes the frame, leaving restores what was saved.
        /// </summary>
        public void SetFullScreen(bool enabled)
        {
            if (_isWebFullScreen == enabled)
            {
                return;
            }

            _isWebFullScreen = enabled;
            _host.SetWebFullscreenMenuState(enabled);

            if (enabled)
            {
                _savedBorderThickness = MainBorder.BorderThickness;
                _savedCornerRadius = MainBorder.CornerRadius;
                _savedPadding = MainBorder.Padding;
                _hasSavedFrame = true;

                MainBorder.BorderThickness = new Thickness(0);
                MainBorder.CornerRadius = new CornerRadius(0);
                MainBorder.Padding = new Thickness(0);
                return;
            }

            if (_hasSavedFrame)
            {
                MainBorder.BorderThickness = _savedBorderThickness;
                MainBorder.CornerRadius = _savedCornerRadius;
                MainBorder.Padding = _savedPadding;
            }
        }

        /// <summary>
        /// When true, closing this window leaves the host open.
        /// </summary>
        internal void SetSuppressHostClose(bool value)
        {
            _suppressHostClose = value;
        }

        /// <summary>
        /// Ignores a NaN position or a zero or negative size; e.g. width 0 leaves all four values
        /// unchanged.
        /// </summary>
        public void SyncBounds(double left, double top, double width, double height)
        {
            if (double.IsNaN(left) || double.IsNaN(top) || width <= 0 || height <= 0)
                return;

            Left = left;
            Top = top;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Returns true at once when the core exists. If EnsureCoreWebView2Async ends without a
        /// core, false is returned without setting _initFailed, so the next call tries again; an
        /// exception stops all further attempts for this window.
        /// </summary>
        private async Task<bool> EnsureReadyAsync(string? runtimePath, string userDataPath)
        {
            if (webView.CoreWebView2 is not null) return true;
            if (_initFailed) return false;

            try
            {
                // Windows passing the same runtime path and data folder share one environment
                // through WebViewEnvironmentCache.
                var env = await WebViewEnvironmentCache.GetOrCreateAsync(runtimePath, userDataPath);

                await webView.EnsureCoreWebView2Async(env);
                if (webView.CoreWebView2 is null)
                {
                    return false;
                }

                ConfigureWebView(webView.CoreWebView2);
                return true;
            }
            catch
            {
                _initFailed = true;
                return false;
            }
        }

        /// <summary>
        /// Turns off context menus, browser shortcuts, dev tools, the built-in error page,
        /// autofill, password saving, zoom, swipe and web messages while keeping scripts on; the
        /// three handlers are detached in WebOverlayWindow_Closed.
        /// </summary>
        private void ConfigureWebView(CoreWebView2 core)
        {
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsBuiltInErrorPageEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsPinchZoomEnabled = false;
            core.Settings.IsScriptEnabled = true;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsSwipeNavigationEnabled = false;
            core.Settings.IsWebMessageEnabled = false;
            core.Settings.IsZoomControlEnabled = false;

            core.ContainsFullScreenElementChanged += WebView_ContainsFullScreenElementChanged;
            core.NewWindowRequested += WebView_NewWindowRequested;
            core.NavigationCompleted += WebView_NavigationCompleted;
        }

        /// <summary>
        /// Only successful navigations update the URL, and the control's Source is preferred over
        /// the requested URL, so redirects and in-page navigation report where the page is.
        /// </summary>
        private void WebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (webView.CoreWebView2 is null)
            {
                return;
            }

            if (e.IsSuccess)
            {
                var currentUrl = webView.Source?.ToString() ?? _currentUrl;
                if (!string.IsNullOrWhiteSpace(currentUrl))
                {
                    _currentUrl = currentUrl;
                    NotifyCurrentUrlChanged(currentUrl);
                }
            }
        }

        private void NotifyCurrentUrlChanged(string currentUrl)
        {
            CurrentUrlChanged?.Invoke(this, currentUrl);
        }

        private void WebView_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            if (webView.CoreWebView2 is null) return;

            // Simple mode: keep user inside same WebView instead of spawning popups.
            e.Handled = true;
            // A request without a URI is still marked handled, so nothing opens.
            if (!string.IsNullOrWhiteSpace(e.Uri))
            {
                webView.CoreWebView2.Navigate(e.Uri);
            }
        }

        /// <summary>
        /// A page element entering or leaving fullscreen, such as a video, toggles the frame
        /// through SetFullScreen.
        /// </summary>
        private void WebView_ContainsFullScreenElementChanged(object? sender, object e)
        {
            if (webView.CoreWebView2 is null) return;
            SetFullScreen(webView.CoreWebView2.ContainsFullScreenElement);
        }

        /// <summary>
        /// DragMove is only called while the left button is still down, since it throws otherwise.
        /// </summary>
        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
            {
                return;
            }

            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        /// <summary>
        /// Marks the click handled so no later WPF handler sees it.
        /// </summary>
        private void Window_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
            {
                return;
            }

            _host.OpenMainContextMenuAtCursor();
            e.Handled = true;
        }

        /// <summary>
        /// Closing cascades to the host only while it is visible and suppression is off.
        /// </summary>
        private void WebOverlayWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_suppressHostClose) return;
            if (_host.IsVisible) _host.Close();
        }

        /// <summary>
        /// Each cleanup step has its own try so a failure while unhooking or stopping still lets
        /// the Source reset and Dispose run.
        /// </summary>
        private void WebOverlayWindow_Closed(object? sender, EventArgs e)
        {
            try
            {
                if (webView.CoreWebView2 is not null)
                {
                    webView.CoreWebView2.ContainsFullScreenElementChanged -= WebView_ContainsFullScreenElementChanged;
                    webView.CoreWebView2.NewWindowRequested -= WebView_NewWindowRequested;
                    webView.CoreWebView2.NavigationCompleted -= WebView_NavigationCompleted;
                    webView.CoreWebView2.Stop();
                }
            }
            catch
            {
            }

            try
            {
                webView.Source = null;
                webView.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The HWND exists only from SourceInitialized on, so the message hook is added here.
        /// </summary>
        private void WebOverlayWindow_SourceInitialized(object? sender, EventArgs e)
        {
            _windowHwndSource = PresentationSource.FromVisual(this) as HwndSource;
            _windowHwndSource?.AddHook(WebOverlayWindow_WndProc);
        }

        /// <summary>
        /// A raw left press with Control held starts a native drag and is marked handled so WPF
        /// does not also process it.
        /// </summary>
        private IntPtr WebOverlayWindow_WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_LBUTTONDOWN && IsCtrlModifierPressed())
            {
                StartWindowDrag(hwnd);
                handled = true;
            }

            return IntPtr.Zero;
        }

        private static bool IsCtrlModifierPressed()
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                return true;
            }

            // Falls back to the physical key state when WPF's modifier state does not show
            // Control; bit 0x8000 is set while the key is down.
            return (GetAsyncKeyState(VK_CONTROL) & 0x8000) != 0;
        }

        private static void StartWindowDrag(IntPtr hwnd)
        {
            // The press has captured the mouse, so capture is released before sending the
            // title-bar press; Windows then runs its own move loop.
            ReleaseCapture();
            SendMessage(hwnd, WM_NCLBUTTONDOWN, new IntPtr(HTCAPTION), IntPtr.Zero);
        }
    }
}
