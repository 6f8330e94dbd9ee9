/*
 * Runs the settings window and tray icon. It loads the on/off state and dim percentage from a JSON
 * file under roaming application data, opens or closes the dimmer overlay to match, and writes
 * each change back. Closing the window hides it to the tray unless ExitApplication has set the
 * exit flag. A background thread waits on the named show event so another launch can restore this
 * window. Presses on the slider track jump straight to the pointed value and continue as a drag.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using WinFormsContextMenu = System.Windows.Forms.ContextMenuStrip;
using WinFormsMouseEventArgs = System.Windows.Forms.MouseEventArgs;
using WinFormsMouseEventHandler = System.Windows.Forms.MouseEventHandler;
using WinFormsMouseButtons = System.Windows.Forms.MouseButtons;
using WinFormsNotifyIcon = System.Windows.Forms.NotifyIcon;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace WpfApp1;

public partial class MainWindow : Window
{
    private WinFormsNotifyIcon? _notifyIcon;
    private DimmerWindow? _dimmer;

    /// <summary>
    /// Set only by ExitApplication. Once true, the Closing handler lets the window close and
    /// ShowFromTray ignores further requests.
    /// </summary>
    private bool _reallyExit = false;

    // ---- Sliderトラックドラッグ用 ----
    private bool _isTrackDragging = false;
    private Slider? _dragSlider;
    private Track? _dragTrack;

    private AboutWindow? _aboutWindow;

    private EventWaitHandle? _showEvent;
    private System.Threading.Thread? _showEventThread;
    /// <summary>
    /// Marked volatile because the UI thread writes it and the listener thread reads it.
    /// </summary>
    private volatile bool _showEventStop;

    // ---- Settings保存 ----
    private sealed class AppSettings
    {
        public bool IsOn { get; set; } = false;
        public double DimPercent { get; set; } = 25.0; // 0 ~ 70
    }

    private static readonly string DirPath = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "WpfApp1"
    );

    private static readonly string FilePath = System.IO.Path.Combine(DirPath, "settings.json");

    private AppSettings _settings = new AppSettings();
    /// <summary>
    /// While true, the Toggle and slider handlers skip saving, so loading the settings into the
    /// controls does not write the file back.
    /// </summary>
    private bool _isInitializing = true;

    public MainWindow()
    {
        InitializeComponent();
        StartToTrayCheck.IsChecked = Properties.Settings.Default.StartMinimizedToTray;
        InitializeTrayIcon();
        Closing += MainWindow_Closing;

        _isInitializing = true;

        _settings = LoadSettings();

        Toggle.IsChecked = _settings.IsOn;
        // Values from the file outside 0–70 are clamped, so a stored 85 shows as 70.
        DimSlider.Value = Clamp(_settings.DimPercent, 0, 70);
        DimValueText.Text = $"{(int)DimSlider.Value}%";

        UpdateToggleText();

        // Toggle_Checked returns early during initialization, so the overlay for a saved ON state
        // has to be opened here.
        if (Toggle.IsChecked == true)
            ShowDimmer();

        _isInitializing = false;

        StartShowEventListener();
        RunAtStartupCheck.IsChecked = StartupHelper.IsEnabled();
    }
    private void StartToTrayCheck_Changed(object sender, RoutedEventArgs e)
    {
        var on = StartToTrayCheck.IsChecked == true;
        Properties.Settings.Default.StartMinimizedToTray = on;
        Properties.Settings.Default.Save();
    }

    private void StartShowEventListener()
    {
        var evt = SingleInstance.CreateShowEvent();
        _showEvent = evt;
        _showEventStop = false;

        // The thread loop blocks on the event, then ends if the handle was disposed or the stop
        // flag is set. Otherwise it queues ShowFromTray on the UI thread. The flag is checked
        // again there because a stop can happen between queueing and running.
        _showEventThread = new System.Threading.Thread(() =>
        {
            while (true)
            {
                try { evt.WaitOne(); }
                catch (ObjectDisposedException) { break; }
                if (_showEventStop) break;

                Dispatcher.BeginInvoke(() =>
                {
                    if (!_showEventStop)
                        ShowFromTray();
                });
            }
        })
        {
            // As a background thread, the listener does not keep the process alive at shutdown.
            IsBackground = true
        };

        _showEventThread.Start();
    }
    private void RunAtStartupCheck_Changed(object sender, RoutedEventArgs e)
    {
        StartupHelper.SetEnabled(RunAtStartupCheck.IsChecked == true);
    }
    // ---- 既に起動中のインスタンスを前面へ引っ張り上げる ----
    private const int SW_RESTORE = 9;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    /// <summary>
    /// Looks for another process with the same name and restores the first one that reports a main
    /// window handle. If none has a handle, nothing happens.
    /// </summary>
    public static void BringExistingInstanceToFront()
    {
        var current = Process.GetCurrentProcess();
        var others = Process.GetProcessesByName(current.ProcessName);
        foreach (var other in others)
        {
            if (other.Id != current.Id)
            {
                var handle = other.MainWindowHandle;
                if (handle != IntPtr.Zero)
                {
                    ShowWindow(handle, SW_RESTORE);
                    SetForegroundWindow(handle);
                    return;
                }
            }
        }
    }

    private void RunButton_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show("押されました");
    }

    private void Toggle_Checked(object sender, RoutedEventArgs e)
    {
        // Skipped during construction, where the saved state is applied without saving it back.
        if (_isInitializing) return;

        ShowDimmer();
        SaveToggle(true);
    }

    private void Toggle_Unchecked(object sender, RoutedEventArgs e)
    {
        if (_isInitializing) return;

        HideDimmer();
        SaveToggle(false);
    }

    private void SaveToggle(bool isOn)
    {
        _settings.IsOn = isOn;
        // The slider value is stored alongside the flag so that one write records both.
        _settings.DimPercent = DimSlider.Value;
        SaveSettings(_settings);
        UpdateToggleText();
    }

    private void UpdateToggleText()
    {
        Toggle.Content = Toggle.IsChecked == true ? "ON" : "OFF";
    }

    /// <summary>
    /// A missing file, unreadable or malformed JSON, or a null result all yield defaults (OFF,
    /// 25%), so a bad file never blocks startup.
    /// </summary>
    private static AppSettings LoadSettings()
    {
        try
        {
            if (!File.Exists(FilePath))
                return new AppSettings();

            var json = File.ReadAllText(FilePath);
            return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    /// <summary>
    /// Calling this again while an overlay exists does nothing. The level is applied once right
    /// after Show and again at Loaded priority, after the window has been rendered.
    /// </summary>
    private void ShowDimmer()
    {
        if (_dimmer is not null) return;

        _dimmer = new DimmerWindow();
        _dimmer.Show();

        // 初回はウィンドウが生成された直後に明るさ適用
        _dimmer.SetDimLevel(DimSlider.Value);

        // 描画後にもう一回適用
        _dimmer.Dispatcher.BeginInvoke(
            new Action(() => _dimmer?.SetDimLevel(DimSlider.Value)),
            System.Windows.Threading.DispatcherPriority.Loaded
        );
    }

    private void HideDimmer()
    {
        if (_dimmer is null) return;

        // Close runs the overlay's OnClosed, which removes its hooks. The field is then cleared so
        // ShowDimmer can create a new overlay.
        _dimmer.Close();
        _dimmer = null;
    }

    private void DimSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // DimValueText may still be null if this fires while InitializeComponent applies the XAML
        // initial value.
        if (DimValueText is not null)
            DimValueText.Text = $"{(int)e.NewValue}%";

        // The overlay follows the slider even during initialization, but the file is written only
        // afterwards. Each value change rewrites the file.
        _dimmer?.SetDimLevel(e.NewValue);

        if (_isInitializing) return;

        _settings.DimPercent = e.NewValue;
        SaveSettings(_settings);
    }

    /// <summary>
    /// CreateDirectory does nothing if the folder exists. Write errors are not caught here and
    /// reach the caller.
    /// </summary>
    private static void SaveSettings(AppSettings settings)
    {
        Directory.CreateDirectory(DirPath);
        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(FilePath, json);
    }

    private static double Clamp(double v, double min, double max)
        => v < min ? min : (v > max ? max : v);
    // アプリ自身の実行ファイルからアイコンを抽出する
    private static Icon LoadTrayIcon()
    {
        var exePath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(exePath))
        {
            var icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
            if (icon is not null)
                return icon;
        }

        // フォールバック
        return SystemIcons.Application;
    }

    /// <summary>
    /// BeginInvoke opens the About window only after the menu click handler has returned. Exit and
    /// left-click use Invoke and run before the handler returns.
    /// </summary>
    private void InitializeTrayIcon()
    {
        // ---- Tray icon ----
        _notifyIcon = new WinFormsNotifyIcon
        {
            Text = "Anmaku",
            Visible = true,
            Icon = LoadTrayIcon()
        };

        // ---- Context menu ----
        var menu = new WinFormsContextMenu();
        menu.Items.Add("Show", null, (_, __) => ShowFromTray());
        menu.Items.Add("About", null, (_, __) => Dispatcher.BeginInvoke(OpenAboutWindow));
        menu.Items.Add("Exit", null, (_, __) => Dispatcher.Invoke(ExitApplication));

        _notifyIcon.ContextMenuStrip = menu;

        // ---- Left click ----
        _notifyIcon.MouseClick += (_, e) =>
        {
            if (e.Button == WinFormsMouseButtons.Left)
                Dispatcher.Invoke(ShowFromTray);
        };
    }

    /// <summary>
    /// Only one About window is kept. A visible one is reactivated, and on close the field is
    /// cleared and focus returns to this window if it is shown.
    /// </summary>
    private void OpenAboutWindow()
    {
        if (_aboutWindow is not null && _aboutWindow.IsVisible)
        {
            _aboutWindow.Activate();
            return;
        }

        _aboutWindow = new AboutWindow();
        _aboutWindow.Closed += (_, __) =>
        {
            _aboutWindow = null;
            if (IsVisible)
                Activate();
        };
        _aboutWindow.Show();
        _aboutWindow.Activate();
    }

    private void ExitApplication()
    {
        // The flag is set first so the later Close is not cancelled by MainWindow_Closing. The
        // tray icon is disposed so it does not stay in the notification area. Shutdown is required
        // because the application uses explicit shutdown mode.
        _reallyExit = true;

        StopShowEventListener();

        if (_notifyIcon is not null)
        {
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _notifyIcon = null;
        }

        HideDimmer();
        Close();
        System.Windows.Application.Current.Shutdown();
    }

    private void StopShowEventListener()
    {
        // Set wakes the waiting thread so it can see the stop flag. Join waits at most one second
        // before the handle is disposed.
        _showEventStop = true;
        try { _showEvent?.Set(); }
        catch (ObjectDisposedException) { }

        var thr = _showEventThread;
        if (thr is not null && thr.IsAlive)
            thr.Join(1000);
        _showEventThread = null;

        _showEvent?.Dispose();
        _showEvent = null;
    }

    // ---- Closing / Hide ----

    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_reallyExit) return;

        // Cancelling turns every close that is not an exit into hiding to the tray.
        e.Cancel = true;
        HideToTray();
    }

    private void HideToTray()
    {
        Hide();
        if (_notifyIcon is not null)
        {
            _notifyIcon.BalloonTipTitle = "Anmaku";
            _notifyIcon.BalloonTipText = "Stored in a tray.";
            _notifyIcon.ShowBalloonTip(1000);
        }
    }

    private void ShowFromTray()
    {
        if (_reallyExit) return;

        // Setting WindowState to Normal after Show also restores a minimized window before it is
        // activated.
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    // ---- Sliderトラック クリックジャンプ ----

    private void DimSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Slider slider) return;

        // Presses on the thumb are left to the slider's own drag handling; only presses elsewhere
        // on the track jump.
        if (FindAncestor<Thumb>(e.OriginalSource as DependencyObject) is not null)
            return;

        var track = GetTrack(slider);
        if (track is null) return;

        // The value jumps at once, then the mouse is captured so moves outside the slider keep
        // updating it until the button is released.
        SetSliderValueFromPoint(slider, track, e.GetPosition(track));

        _isTrackDragging = true;
        _dragSlider = slider;
        _dragTrack = track;

        slider.CaptureMouse();
        e.Handled = true;
    }

    private void DimSlider_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isTrackDragging) return;
        if (_dragSlider is null || _dragTrack is null) return;
        // The drag stops updating if capture was lost, for example to another window.
        if (!_dragSlider.IsMouseCaptured) return;

        SetSliderValueFromPoint(_dragSlider, _dragTrack, e.GetPosition(_dragTrack));
        e.Handled = true;
    }

    private void DimSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isTrackDragging) return;

        if (_dragSlider is not null && _dragSlider.IsMouseCaptured)
            _dragSlider.ReleaseMouseCapture();

        _isTrackDragging = false;
        _dragSlider = null;
        _dragTrack = null;
        e.Handled = true;
    }

    /// <summary>
    /// Maps a point to a ratio along the track, clamps it to 0–1, and rounds the value. Example on
    /// a horizontal track 200 wide with range 0–70: X=50 gives ratio 0.25, which is 17.5 and rounds
    /// to 18. Vertical tracks put the minimum at the bottom, so the ratio is 1 minus Y over height.
    /// A minimum size of 1 avoids dividing by zero before layout.
    /// </summary>
    private static void SetSliderValueFromPoint(Slider slider, Track track, System.Windows.Point pointOnTrack)
    {
        double ratio;
        if (track.Orientation == System.Windows.Controls.Orientation.Horizontal)
        {
            var w = Math.Max(1.0, track.ActualWidth);
            ratio = pointOnTrack.X / w;
        }
        else
        {
            var h = Math.Max(1.0, track.ActualHeight);
            ratio = 1.0 - (pointOnTrack.Y / h);
        }

        ratio = Math.Clamp(ratio, 0.0, 1.0);

        var v = slider.Minimum + (slider.Maximum - slider.Minimum) * ratio;
        slider.Value = Math.Round(v);
    }

    /// <summary>
    /// Walks up from the pressed element, because the press lands on a part inside the thumb's
    /// template rather than on the thumb itself.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current is not null)
        {
            if (current is T match)
                return match;
            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }
        return null;
    }

    private static Track? GetTrack(Slider slider)
    {
        slider.ApplyTemplate();
        // ApplyTemplate ensures PART_Track exists even before the first layout pass. The result is
        // null if the template has no such part.
        return slider.Template.FindName("PART_Track", slider) as Track;
    }
}
