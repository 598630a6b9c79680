using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using RadBurn.Models;
using RadBurn.Services;

namespace RadBurn;

public partial class MainWindow : Window
{
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);
    private readonly BurnParameters?   _params;
    private readonly DiscBurner        _burner    = new();
    private readonly StudyDownloader   _downloader = new();

    private CancellationTokenSource? _cts;
    private bool                     _isBurning;

    private string?  _selectedDriveId;
    private MediaInfo? _mediaInfo;

    private System.Windows.Threading.DispatcherTimer? _countdownTimer;
    private int _countdownSeconds;

    // ── Construction ──────────────────────────────────────────────────────────

    public MainWindow(BurnParameters? burnParams)
    {
        InitializeComponent();
        _params = burnParams;

        PopulateStudyInfo();
        LoadDrives();
        _ = RefreshMediaInfoAsync();

        // The countdown timer is stopped on any close, so a pending tick cannot call Close on a
        // window that is already closing.
        Closing += (_, _) => _countdownTimer?.Stop();

        // Force dark title bar on Windows 10/11
        SourceInitialized += (_, _) => ApplyDarkTitleBar();
    }

    // ── Populate UI ───────────────────────────────────────────────────────────

    private void PopulateStudyInfo()
    {
        // Without parameters, UpdateBurnButton is never called from here, and Burn stays disabled
        // because _params is null.
        if (_params is null)
        {
            PatientNameText.Text = "(no study loaded)";
            Log("No burn parameters received. Launch via fenvazoburn:// URI from FenvaZo.");
            return;
        }

        // With more than one exam, per-study fields are replaced by dashes because they cannot
        // describe every bundled exam.
        if (_params.ExamCount > 1)
        {
            PatientNameText.Text  = $"{_params.ExamCount} exams (multiple patients)";
            AccessionText.Text    = "—";
            ModalityText.Text     = "—";
            StudyDateText.Text    = "—";
            StudyDescText.Text    = $"{_params.ExamCount} exams bundled on this disc";
            DiscLabelText.Text    = _params.DiscLabel;
            Log($"Multi-exam burn: {_params.ExamCount} exams");
        }
        else
        {
            PatientNameText.Text = string.IsNullOrWhiteSpace(_params.PatientName)
                ? "—" : _params.PatientName;
            AccessionText.Text   = string.IsNullOrWhiteSpace(_params.AccessionNumber)
                ? "—" : _params.AccessionNumber;
            ModalityText.Text    = string.IsNullOrWhiteSpace(_params.Modality)
                ? "—" : _params.Modality;
            StudyDateText.Text   = FormatStudyDate(_params.StudyDate);
            StudyDescText.Text   = string.IsNullOrWhiteSpace(_params.StudyDescription)
                ? "—" : _params.StudyDescription;
            DiscLabelText.Text   = _params.DiscLabel;
            Log($"Study: {_params.PatientName} | {_params.AccessionNumber} | {_params.Modality}");
        }

        Log($"Disc label: {_params.DiscLabel}");
        Log($"Source URL: {_params.DownloadUrl}");
        UpdateBurnButton();
    }

    private void LoadDrives()
    {
        var drives = _burner.EnumerateDrives();
        DriveComboBox.ItemsSource = drives;

        if (drives.Count > 0)
        {
            // Setting SelectedIndex raises SelectionChanged, which also sets the drive id and
            // starts a media refresh.
            DriveComboBox.SelectedIndex = 0;
            _selectedDriveId = drives[0].UniqueId;
            Log($"Found {drives.Count} optical drive(s): {string.Join(", ", drives.Select(d => d.DisplayName))}");
        }
        else
        {
            Log("No optical drives detected.");
        }

        UpdateBurnButton();
    }

    // ── Media info refresh ────────────────────────────────────────────────────

    private async Task RefreshMediaInfoAsync()
    {
        if (_selectedDriveId is null)
        {
            Dispatcher.Invoke(() =>
            {
                _mediaInfo = null;
                DiscStatusText.Text     = "No drive selected";
                MediaCapacityText.Text  = "";
                StatusDotBrush.Color    = System.Windows.Media.Color.FromRgb(0x3F, 0x3F, 0x46);
                UpdateBurnButton();
            });
            return;
        }

        var driveId = _selectedDriveId;
        // The drive id is copied first because the user can change _selectedDriveId while the
        // query runs on the pool thread.
        var info    = await Task.Run(() => _burner.GetMediaInfo(driveId)).ConfigureAwait(false);

        // After an await with ConfigureAwait(false) this code may run off the UI thread, so it
        // marshals back before touching _mediaInfo or controls.
        Dispatcher.Invoke(() =>
        {
            _mediaInfo = info;
            if (info is null)
            {
                DiscStatusText.Text    = "No disc detected — insert a writable disc";
                MediaCapacityText.Text = "";
                StatusDotBrush.Color   = System.Windows.Media.Color.FromRgb(0x3F, 0x3F, 0x46);
            }
            else if (!info.IsWritable)
            {
                DiscStatusText.Text    = $"{info.TypeName} — read-only, cannot burn";
                MediaCapacityText.Text = DiscBurner.FormatBytes(info.TotalBytes);
                StatusDotBrush.Color   = System.Windows.Media.Color.FromRgb(0xF5, 0x9E, 0x0B); // amber
            }
            else
            {
                var free  = DiscBurner.FormatBytes(info.FreeBytes);
                var total = DiscBurner.FormatBytes(info.TotalBytes);
                DiscStatusText.Text    = $"{info.TypeName} — {free} free";
                MediaCapacityText.Text = $"{total} total";
                StatusDotBrush.Color   = System.Windows.Media.Color.FromRgb(0x10, 0xB9, 0x81); // green
                Log($"Media: {info.TypeName} — {free} free of {total}");
            }
            UpdateBurnButton();
        });
    }

    // ── Burn button state ─────────────────────────────────────────────────────

    private void UpdateBurnButton()
    {
        // Burn is enabled only when study parameters are loaded, a drive is selected, a writable
        // disc has been seen and no burn is running.
        BurnBtn.IsEnabled = !_isBurning
                            && _params is not null
                            && _selectedDriveId is not null
                            && _mediaInfo?.IsWritable == true;
    }

    // ── Burn ──────────────────────────────────────────────────────────────────

    private async void BurnBtn_Click(object sender, RoutedEventArgs e)
    {
        // This guard repeats the button checks because the handler is async void and a second
        // click can arrive before the button is disabled.
        if (_params is null || _selectedDriveId is null || _isBurning) return;

        _isBurning         = true;
        _cts               = new CancellationTokenSource();
        var ct             = _cts.Token;
        string? extractedDir = null;
        // The drive and its media are copied first because the drive list stays usable during the
        // burn and can change _selectedDriveId and _mediaInfo after each await.
        var driveId        = _selectedDriveId;
        var mediaInfo      = _mediaInfo;
        BurnBtn.IsEnabled  = false;
        CancelBtn.Visibility = Visibility.Visible;
        ProgressCard.Visibility = Visibility.Visible;

        try
        {
            // ── Download ─────────────────────────────────────────────────────
            _downloader.ProgressChanged += OnDownloadProgress;
            _downloader.StatusChanged   += OnStatusChanged;

            // ConfigureAwait(false) lets the rest of this handler run off the UI thread, so every
            // control change after this point goes through Dispatcher.
            var zipPath     = await _downloader.DownloadAsync(_params.DownloadUrl, ct).ConfigureAwait(false);
            extractedDir    = await _downloader.ExtractAsync(zipPath, ct).ConfigureAwait(false);

            _downloader.ProgressChanged -= OnDownloadProgress;
            _downloader.StatusChanged   -= OnStatusChanged;

            // ── Space check ───────────────────────────────────────────────────
            var studyBytes  = DiscBurner.GetDirectorySize(extractedDir);
            var freeBytes   = mediaInfo?.FreeBytes ?? 0L;
            // Reserve headroom for file-system overhead: a flat 2% of free space,
            // clamped to 10–50 MB.
            var reserveBytes = Math.Clamp((long)(freeBytes * 0.02), 10 << 20, 50 << 20);
            // Max keeps usable space at zero rather than negative when free space is smaller than
            // the reserve.
            var usableBytes  = Math.Max(0L, freeBytes - reserveBytes);

            Log($"Study size: {DiscBurner.FormatBytes(studyBytes)}  |  Disc free: {DiscBurner.FormatBytes(freeBytes)}  |  Usable after {DiscBurner.FormatBytes(reserveBytes)} reserve: {DiscBurner.FormatBytes(usableBytes)}");

            // When free space is zero or unknown the size check is skipped entirely and the burn
            // goes ahead.
            if (freeBytes > 0 && studyBytes > usableBytes)
            {
                var mediaName = mediaInfo?.TypeName ?? "disc";
                Dispatcher.Invoke(() =>
                {
                    Log($"ERROR: Study ({DiscBurner.FormatBytes(studyBytes)}) exceeds usable {mediaName} capacity ({DiscBurner.FormatBytes(usableBytes)} after file-system reserve).");
                    SetStatus("Not enough space on disc.", System.Windows.Media.Color.FromRgb(0xEF, 0x44, 0x44));
                    StatusDotBrush.Color = System.Windows.Media.Color.FromRgb(0xEF, 0x44, 0x44);
                    MessageBox.Show(
                        $"The study is too large for the inserted disc.\n\n" +
                        $"  Study size:  {DiscBurner.FormatBytes(studyBytes)}\n" +
                        $"  Disc free:   {DiscBurner.FormatBytes(freeBytes)}  ({mediaInfo?.TypeName})\n" +
                        $"  Usable:      {DiscBurner.FormatBytes(usableBytes)}  (after file-system reserve)\n\n" +
                        "Insert a disc with enough capacity and try again.",
                        "Not Enough Space",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                });
                // This return still runs the finally block, so the extracted study is deleted and
                // the Burn button is enabled again.
                return;
            }

            // ── Burn ──────────────────────────────────────────────────────────
            _burner.ProgressChanged += OnBurnProgress;
            _burner.StatusChanged   += OnStatusChanged;

            var burnedCount = await _burner.BurnAsync(
                driveId, extractedDir, _params.DiscLabel, ct).ConfigureAwait(false);

            _burner.ProgressChanged -= OnBurnProgress;
            _burner.StatusChanged   -= OnStatusChanged;

            Dispatcher.Invoke(() => { SetProgress(75); Log("✓ Burn complete."); });

            // ── Verify ────────────────────────────────────────────────────────
            _burner.StatusChanged += OnStatusChanged;
            var (verified, foundCount) = await _burner.VerifyAsync(
                driveId, _params.DiscLabel, burnedCount, ct).ConfigureAwait(false);
            _burner.StatusChanged -= OnStatusChanged;

            Dispatcher.Invoke(() =>
            {
                SetProgress(90);
                Log($"✓ Verify: {foundCount}/{burnedCount} files confirmed on disc.");
            });

            // ── Eject ─────────────────────────────────────────────────────────
            _burner.StatusChanged += OnStatusChanged;
            await Task.Run(() => _burner.Eject(driveId)).ConfigureAwait(false);
            _burner.StatusChanged -= OnStatusChanged;

            Dispatcher.Invoke(() =>
            {
                SetProgress(100);
                Log("✓ Disc ejected.");
                StatusDotBrush.Color  = System.Windows.Media.Color.FromRgb(0x10, 0xB9, 0x81);
                // An unverified burn still gets the green dot and an eject; only this text tells
                // the two cases apart.
                DiscStatusText.Text   = verified ? "Verified & ejected — disc is ready" : "Burn complete — verify uncertain, disc ejected";
                CancelBtn.Visibility  = Visibility.Collapsed;
                StartCountdown();
            });
        }
        catch (OperationCanceledException)
        {
            Dispatcher.Invoke(() => { Log("Burn cancelled."); SetStatus("Cancelled.", System.Windows.Media.Colors.Transparent); });
        }
        catch (Exception ex)
        {
            Dispatcher.Invoke(() => { Log($"ERROR: {ex.Message}"); SetStatus($"Failed: {ex.Message}", System.Windows.Media.Color.FromRgb(0xEF, 0x44, 0x44)); });
        }
        finally
        {
            // Handlers are removed again here because an exception or a cancel skips the matching
            // removals above. Removing a handler that was never added does nothing.
            _downloader.ProgressChanged -= OnDownloadProgress;
            _downloader.StatusChanged   -= OnStatusChanged;
            _burner.ProgressChanged     -= OnBurnProgress;
            _burner.StatusChanged       -= OnStatusChanged;

            // The extracted folder is removed on success, failure and cancel alike. A failed
            // delete is ignored so that it cannot hide the real result.
            if (extractedDir is not null && System.IO.Directory.Exists(extractedDir))
                try { System.IO.Directory.Delete(extractedDir, recursive: true); } catch { }

            // _isBurning is cleared before the UI update so that UpdateBurnButton can enable Burn
            // again.
            _isBurning = false;
            _cts?.Dispose();
            _cts = null;
            Dispatcher.Invoke(() =>
            {
                CancelBtn.Visibility = Visibility.Collapsed;
                UpdateBurnButton();
            });
        }
    }

    private void CancelBtn_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    private void DriveComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        _selectedDriveId = (DriveComboBox.SelectedItem as DriveInfo)?.UniqueId;
        _ = RefreshMediaInfoAsync();
    }

    private void RefreshDiscBtn_Click(object sender, RoutedEventArgs e)
    {
        LoadDrives();
        _ = RefreshMediaInfoAsync();
    }

    // ── Progress callbacks (called on background thread) ──────────────────────

    private void OnDownloadProgress(double pct) =>
        Dispatcher.InvokeAsync(() => SetProgress(pct * 0.4));

    private void OnBurnProgress(double pct) =>
        Dispatcher.InvokeAsync(() => SetProgress(40 + pct * 0.35));

    private void OnStatusChanged(string msg) =>
        Dispatcher.InvokeAsync(() =>
        {
            StatusMessageText.Text = msg;
            Log(msg);
        });

    // ── UI helpers ────────────────────────────────────────────────────────────

    private void SetProgress(double pct)
    {
        BurnProgressBar.Value    = Math.Clamp(pct, 0, 100);
        // The percentage text uses the unclamped value, so it can read outside 0–100 while the bar
        // stays within range.
        ProgressPctText.Text     = $"{(int)pct}%";
    }

    private void SetStatus(string msg, System.Windows.Media.Color color)
    {
        StatusMessageText.Text    = msg;
        // Transparent means "keep the current dot colour", so a cancel does not overwrite the last
        // state shown.
        if (color != System.Windows.Media.Colors.Transparent)
            StatusDotBrush.Color = color;
    }

    private void ApplyDarkTitleBar()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        int value = 1;
        // Attribute 20 is tried first and 19 is used only when that call returns a failure
        // HRESULT.
        if (DwmSetWindowAttribute(hwnd, 20, ref value, 4) != 0)
            DwmSetWindowAttribute(hwnd, 19, ref value, 4);
    }

    private void StartCountdown()
    {
        _countdownSeconds = 5;
        _countdownTimer   = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _countdownTimer.Tick += CountdownTimer_Tick;
        UpdateCountdownDisplay();
        _countdownTimer.Start();
    }

    private void CountdownTimer_Tick(object? sender, EventArgs e)
    {
        _countdownSeconds--;
        // After five ticks, about five seconds, the window closes; the Closing handler also stops
        // the timer if the user closes it sooner.
        if (_countdownSeconds <= 0)
        {
            _countdownTimer?.Stop();
            Close();
            return;
        }
        UpdateCountdownDisplay();
    }

    private void UpdateCountdownDisplay() =>
        StatusMessageText.Text = $"Complete — closing in {_countdownSeconds}s";

    private void Log(string line) =>
        Dispatcher.InvokeAsync(() =>
        {
            var ts = DateTime.Now.ToString("HH:mm:ss");
            LogText.Text += $"[{ts}] {line}\n";
            LogScrollViewer.ScrollToEnd();
        });

    private static string FormatStudyDate(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "—";
        // DICOM dates arrive as yyyyMMdd — reformat. Strip non-digits in case of hyphens.
        var digits = new string(raw.Where(char.IsDigit).ToArray());
        if (digits.Length >= 8 &&
            DateTime.TryParseExact(digits[..8], "yyyyMMdd", null,
                System.Globalization.DateTimeStyles.None, out var d))
            return d.ToString("MM/dd/yyyy");
        // Input that cannot be parsed is shown unchanged rather than treated as an error.
        return raw; // fall back to whatever we received
    }
}
