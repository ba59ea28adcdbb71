/*
 * Edits the list of startup actions (apps or shortcuts, plus http/https links), which is loaded
 * from and saved through StartupActionConfigService, and keeps the file in step with each change.
 * The constructor loads items with autosave suppressed. The collection handler hooks each item's
 * PropertyChanged, so adding, removing, or changing an item's enabled flag, target or type
 * refreshes the status line and saves. The add buttons reject duplicates of the same type, bulk
 * enable or disable saves once after its loop, and closing the window saves a last time.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace VideoOverlay;

public partial class StartupConfigWindow : Window
{
    /// <summary>
    /// Bound through DataContext = this; the collection handler subscribes to each item that enters
    /// this list and unsubscribes each item that leaves it.
    /// </summary>
    public ObservableCollection<StartupActionItem> StartupItems { get; } = new();
    /// <summary>
    /// True only while the constructor fills StartupItems, so the loaded items are not written
    /// straight back to the file.
    /// </summary>
    private bool _isInitializing;
    /// <summary>
    /// True while SetAllItemsEnabled flips every item, so the per-item saves collapse into the
    /// single save that follows the loop.
    /// </summary>
    private bool _isBulkUpdating;
    /// <summary>
    /// Result of the most recent save attempt; OnClosing reads it right after its own save to
    /// decide whether to warn.
    /// </summary>
    private bool _saveFailed;

    public StartupConfigWindow()
    {
        InitializeComponent();
        DataContext = this;
        _isInitializing = true;
        // The handler is attached before the load loop so each loaded item also gets its
        // PropertyChanged subscription.
        StartupItems.CollectionChanged += StartupItems_CollectionChanged;
        foreach (var item in StartupActionConfigService.Load())
        {
            StartupItems.Add(item);
        }
        _isInitializing = false;

        ConfigPathTextBlock.Text = $"Lokasi config: {StartupActionConfigService.ConfigFilePath}";
        UpdateStatus();
        Loaded += StartupConfigWindow_Loaded;
    }

    private void StartupConfigWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Both element focus and keyboard focus are set, so typing goes into the link box as soon
        // as the window shows.
        LinkInputTextBox.Focus();
        System.Windows.Input.Keyboard.Focus(LinkInputTextBox);
    }

    private void StartupItems_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Removed items are unsubscribed so later changes to them no longer refresh the status or
        // trigger saves.
        if (e.OldItems is not null)
        {
            foreach (var oldItem in e.OldItems.OfType<StartupActionItem>())
            {
                oldItem.PropertyChanged -= StartupItem_PropertyChanged;
            }
        }

        if (e.NewItems is not null)
        {
            foreach (var newItem in e.NewItems.OfType<StartupActionItem>())
            {
                newItem.PropertyChanged += StartupItem_PropertyChanged;
            }
        }

        UpdateStatus();
        TryAutoSave();
    }

    private void StartupItem_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes that affect the saved config or the active count pass; any other property
        // change is ignored.
        if (e.PropertyName is not nameof(StartupActionItem.IsEnabled)
            and not nameof(StartupActionItem.Target)
            and not nameof(StartupActionItem.Type))
        {
            return;
        }

        UpdateStatus();
        TryAutoSave();
    }

    private void AddAppShortcut_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Aplikasi / Shortcut|*.exe;*.lnk|Semua File|*.*",
            Multiselect = true
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var added = 0;
        foreach (var filePath in dialog.FileNames)
        {
            // Paths are trimmed and compared case-insensitively with existing app entries, so a
            // file already listed or picked twice is skipped.
            var normalized = filePath.Trim();
            if (string.IsNullOrWhiteSpace(normalized) ||
                StartupItems.Any(item => item.Type == StartupActionType.AppOrShortcut &&
                                         string.Equals(item.Target, normalized, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // Each Add raises CollectionChanged, which already refreshes the status and autosaves;
            // the save after the loop then writes the final list with a timestamp.
            StartupItems.Add(new StartupActionItem
            {
                IsEnabled = true,
                Type = StartupActionType.AppOrShortcut,
                Target = normalized
            });
            added++;
        }

        // When every chosen file was a duplicate, nothing is saved and the status line explains
        // why instead of showing the counts.
        if (added == 0)
        {
            StatusTextBlock.Text = "Tidak ada item baru yang ditambahkan (mungkin sudah ada di daftar).";
            return;
        }

        SaveWithFeedback();
    }

    private void AddLink_Click(object sender, RoutedEventArgs e)
    {
        var rawLink = LinkInputTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(rawLink))
        {
            MessageBox.Show("Masukkan link terlebih dahulu.", "Panel Start Up Config", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The raw text goes through NormalizeLink before parsing, and only absolute URIs with the
        // http or https scheme are accepted, so a file URI is rejected.
        if (!Uri.TryCreate(StartupActionConfigService.NormalizeLink(rawLink), UriKind.Absolute, out var parsedUri) ||
            (parsedUri.Scheme != Uri.UriSchemeHttp && parsedUri.Scheme != Uri.UriSchemeHttps))
        {
            MessageBox.Show("Format link tidak valid. Contoh: https://youtube.com", "Panel Start Up Config", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (StartupItems.Any(item => item.Type == StartupActionType.WebLink &&
                                     string.Equals(item.Target, parsedUri.AbsoluteUri, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show("Link sudah ada di daftar.", "Panel Start Up Config", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        StartupItems.Add(new StartupActionItem
        {
            IsEnabled = true,
            Type = StartupActionType.WebLink,
            Target = parsedUri.AbsoluteUri
        });

        LinkInputTextBox.Clear();
        SaveWithFeedback();
    }

    private void RemoveItem_Click(object sender, RoutedEventArgs e)
    {
        // The remove button sits in the item template, so its DataContext is that row's item.
        if (sender is Button button &&
            button.DataContext is StartupActionItem item)
        {
            StartupItems.Remove(item);
            SaveWithFeedback();
        }
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        SaveWithFeedback(true);
    }

    private void EnableAll_Click(object sender, RoutedEventArgs e)
    {
        SetAllItemsEnabled(true);
    }

    private void DisableAll_Click(object sender, RoutedEventArgs e)
    {
        SetAllItemsEnabled(false);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Saving runs before the base close logic and never cancels the close; when the save
        // fails, the user sees the error box and then this warning.
        SaveWithFeedback();
        base.OnClosing(e);
        if (_saveFailed)
        {
            MessageBox.Show("Sebagian perubahan mungkin belum tersimpan. Cek izin folder LocalAppData.", "Panel Start Up Config", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void TryAutoSave()
    {
        // Saves triggered during loading or a bulk update are skipped; the bulk path saves once by
        // itself.
        if (_isInitializing || _isBulkUpdating)
        {
            return;
        }

        SaveWithFeedback();
    }

    private void SetAllItemsEnabled(bool isEnabled)
    {
        // With an empty list there is nothing to toggle, so only a status note is shown and
        // nothing is saved.
        if (StartupItems.Count == 0)
        {
            UpdateStatus("Belum ada item.");
            return;
        }

        // Each IsEnabled change still refreshes the status through the item handler, but its save
        // is suppressed.
        _isBulkUpdating = true;
        try
        {
            foreach (var item in StartupItems)
            {
                item.IsEnabled = isEnabled;
            }
        }
        finally
        {
            // Reset in finally so a throwing setter cannot leave autosave switched off for the
            // rest of the window's life.
            _isBulkUpdating = false;
        }

        SaveWithFeedback();
    }

    /// <summary>
    /// Every save path ends here: success clears _saveFailed and stamps the local time in the
    /// status, while failure sets the flag and shows the exception message, so no save exception
    /// reaches the caller.
    /// </summary>
    private void SaveWithFeedback(bool showSuccessMessage = false)
    {
        try
        {
            StartupActionConfigService.Save(StartupItems);
            _saveFailed = false;
            UpdateStatus($"Tersimpan: {DateTime.Now:HH:mm:ss}");
            if (showSuccessMessage)
            {
                MessageBox.Show("Konfigurasi Start Up berhasil disimpan.", "Panel Start Up Config", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            _saveFailed = true;
            UpdateStatus("Gagal menyimpan konfigurasi.");
            MessageBox.Show($"Gagal menyimpan konfigurasi.\n{ex.Message}", "Panel Start Up Config", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void UpdateStatus(string? extraMessage = null)
    {
        var total = StartupItems.Count;
        // Counts come from the live collection, so 5 items with 3 enabled gives Total: 5 | Aktif:
        // 3, with any extra message appended after another separator.
        var enabled = StartupItems.Count(item => item.IsEnabled);
        if (!string.IsNullOrWhiteSpace(extraMessage))
        {
            StatusTextBlock.Text = $"Total: {total} | Aktif: {enabled} | {extraMessage}";
            return;
        }

        StatusTextBlock.Text = $"Total: {total} | Aktif: {enabled}";
    }
}
