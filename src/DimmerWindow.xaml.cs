/*
 * Covers the whole virtual screen with a click-through overlay whose opacity sets how strongly the
 * screen is dimmed, and keeps that overlay at the top of the topmost band. Once the native handle
 * exists, extended styles are applied and out-of-context WinEvent hooks are installed. Foreground,
 * minimize, restore, location and move-end events from other windows then queue a re-assertion of
 * z-order on the dispatcher. Display changes refit the bounds, and closing removes the hooks and
 * the display-settings subscription.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;

namespace WpfApp1;

public partial class DimmerWindow : Window
{
    private IntPtr _hwnd;
    private delegate void WinEventDelegate(
        IntPtr hWinEventHook,
        uint eventType,
        IntPtr hwnd,
        int idObject,
        int idChild,
        uint dwEventThread,
        uint dwmsEventTime);

    // ===== WinEventHook =====
    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWinEventHook(
        uint eventMin,
        uint eventMax,
        IntPtr hmodWinEventProc,
        WinEventDelegate lpfnWinEventProc,
        uint idProcess,
        uint idThread,
        uint dwFlags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWinEvent(IntPtr hWinEventHook);

    /// <summary>
    /// Out-of-context hooks deliver their callbacks through the message loop of the installing
    /// thread (here the UI thread), so the callback can touch the window directly.
    /// </summary>
    private const uint WINEVENT_OUTOFCONTEXT = 0x0000;
    private const uint EVENT_SYSTEM_FOREGROUND = 0x0003;

    private IntPtr _hookForeground = IntPtr.Zero;
    /// <summary>
    /// Kept in a field so the delegate handed to native code stays reachable while any hook is
    /// installed; if it were collected, the hooks would call into freed memory.
    /// </summary>
    private WinEventDelegate? _winEventDelegate;

    // ===== extended window styles =====
    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(
        IntPtr hWnd,
        IntPtr hWndInsertAfter,
        int X, int Y, int cx, int cy,
        uint uFlags);

    /// <summary>
    /// These special insert-after values for SetWindowPos mean "top of the topmost band" and "top
    /// of the normal band".
    /// </summary>
    private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
    private static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const uint SWP_SHOWWINDOW = 0x0040;

    private const int GWL_EXSTYLE = -20;
    /// <summary>
    /// TRANSPARENT lets mouse input fall through to the windows below. LAYERED is needed for
    /// per-window opacity and for click-through to work. TOOLWINDOW keeps the overlay out of the
    /// taskbar and Alt+Tab.
    /// </summary>
    private const long WS_EX_TRANSPARENT = 0x00000020L;
    private const long WS_EX_LAYERED = 0x00080000L;
    private const long WS_EX_TOOLWINDOW = 0x00000080L;

    private const uint EVENT_OBJECT_LOCATIONCHANGE   = 0x800B;
    private const uint EVENT_SYSTEM_MOVESIZEEND      = 0x000B; // 移動/サイズ変更終了
    private const int  OBJID_WINDOW = 0;      // ウィンドウそのものの通知
    private const uint GA_ROOT = 2;           // ルートウィンドウ取得

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr hwnd, uint gaFlags);

    /// <summary>
    /// A value of IntPtr.Zero means that hook is not installed, which UninstallWinEventHooks relies
    /// on.
    /// </summary>
    private IntPtr _hookMinimizeStart = IntPtr.Zero;
    private IntPtr _hookMinimizeEnd   = IntPtr.Zero;
    private IntPtr _hookLocationChange= IntPtr.Zero;
    private IntPtr _hookMoveSizeEnd   = IntPtr.Zero;
    private const uint EVENT_SYSTEM_MINIMIZESTART = 0x0016; // 22
    private const uint EVENT_SYSTEM_MINIMIZEEND   = 0x0017; // 23

    public DimmerWindow()
    {
        InitializeComponent();
        FitToVirtualScreen();

        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        // Re-asserts z-order each time the overlay becomes visible again.
        IsVisibleChanged += (_, __) =>
        {
            if (IsVisible) ForceTopmostAggressive();
        };
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The HWND first exists here. ForceTopmostAggressive returns early while _hwnd is zero, so
        // any earlier calls have no effect. Styles are applied before the first z-order call, and
        // hooks are installed last.
        _hwnd = new WindowInteropHelper(this).Handle;
        ApplyClickThroughAndToolWindowStyles(_hwnd);
        ForceTopmostAggressive();
        InstallWinEventHooks();
    }

    public void SetDimLevel(double percent)
    {
        // The value is capped at 70% before conversion: 90 becomes 0.7 opacity, 25 becomes 0.25,
        // and -5 becomes 0.
        var p = Math.Clamp(percent, 0.0, 70.0);
        Opacity = p / 100.0;
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        FitToVirtualScreen();
        ForceTopmostAggressive();
    }

    private void FitToVirtualScreen()
    {
        // The virtual screen spans all monitors in device-independent units. Left or Top can be
        // negative when a monitor sits left of or above the primary one.
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
    }

    private void InstallWinEventHooks()
    {
        _winEventDelegate = (hWinEventHook, eventType, hwnd, idObject, idChild, threadId, time) =>
        {
            // The callback runs for every hooked event on the desktop, so cheap checks come first
            // to drop events while hidden or with no window.
            if (!IsVisible) return;
            if (hwnd == IntPtr.Zero) return;

            // Events about the overlay itself are dropped, so its own re-assertion cannot feed
            // back into another one.
            if (hwnd == _hwnd) return;

            // フォアグラウンドでない別トップレベルのイベントは無視（プレビュー等）
            if (eventType == EVENT_OBJECT_LOCATIONCHANGE)
            {
                if (idObject != OBJID_WINDOW) return; // HWND のウィンドウ本体だけ
                var fg = GetForegroundWindow();
                if (fg == IntPtr.Zero) return;
                var fgRoot  = GetAncestor(fg, GA_ROOT);
                var hwndRoot= GetAncestor(hwnd, GA_ROOT);
                if (hwndRoot != fgRoot) return; // 移動/リサイズ中のプレビューは無視
            }

            // Two passes are queued: Send runs ahead of other pending work, and ApplicationIdle
            // runs again once the dispatcher is idle. This catches a window that rises after the
            // first pass.
            Dispatcher.BeginInvoke(new Action(ForceTopmostAggressive),
                System.Windows.Threading.DispatcherPriority.Send);
            Dispatcher.BeginInvoke(new Action(ForceTopmostAggressive),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        };

        // Process and thread id 0 subscribe to events from every process and thread on the
        // desktop; each hook covers a single event type.
        _hookForeground = SetWinEventHook(
            EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND,
            IntPtr.Zero, _winEventDelegate,
            0, 0, WINEVENT_OUTOFCONTEXT);

        // 最小化/リストア（フォアグラウンドは飛ばないことがある）
        _hookMinimizeStart = SetWinEventHook(
            EVENT_SYSTEM_MINIMIZESTART, EVENT_SYSTEM_MINIMIZESTART,
            IntPtr.Zero, _winEventDelegate,
            0, 0, WINEVENT_OUTOFCONTEXT);

        _hookMinimizeEnd = SetWinEventHook(
            EVENT_SYSTEM_MINIMIZEEND, EVENT_SYSTEM_MINIMIZEEND,
            IntPtr.Zero, _winEventDelegate,
            0, 0, WINEVENT_OUTOFCONTEXT);

        // 自分以外のウィンドウの位置/サイズ変更も保険で監視
        _hookLocationChange = SetWinEventHook(
            EVENT_OBJECT_LOCATIONCHANGE, EVENT_OBJECT_LOCATIONCHANGE,
            IntPtr.Zero, _winEventDelegate,
            0, 0, WINEVENT_OUTOFCONTEXT);

        _hookMoveSizeEnd = SetWinEventHook(
                    EVENT_SYSTEM_MOVESIZEEND, EVENT_SYSTEM_MOVESIZEEND,
                    IntPtr.Zero, _winEventDelegate,
                    0, 0, WINEVENT_OUTOFCONTEXT);
    }

    /// <summary>
    /// Each handle is reset to zero, so calling this again is harmless. The delegate is released
    /// only after every hook using it is gone.
    /// </summary>
    private void UninstallWinEventHooks()
    {
        if (_hookForeground != IntPtr.Zero)
        {
            UnhookWinEvent(_hookForeground);
            _hookForeground = IntPtr.Zero;
        }
        if (_hookMinimizeStart != IntPtr.Zero) { UnhookWinEvent(_hookMinimizeStart); _hookMinimizeStart = IntPtr.Zero; }
        if (_hookMinimizeEnd   != IntPtr.Zero) { UnhookWinEvent(_hookMinimizeEnd);   _hookMinimizeEnd   = IntPtr.Zero; }
        if (_hookLocationChange!= IntPtr.Zero) { UnhookWinEvent(_hookLocationChange);_hookLocationChange= IntPtr.Zero; }
        if (_hookMoveSizeEnd   != IntPtr.Zero) { UnhookWinEvent(_hookMoveSizeEnd);   _hookMoveSizeEnd   = IntPtr.Zero; }

        _winEventDelegate = null;
    }

    private void ForceTopmostAggressive()
    {
        if (_hwnd == IntPtr.Zero) return;

        // ← WPF 側の Topmost フラグも維持する（無いと内部整合が崩れることがある）
        Topmost = true;

        // Z順トグルで“再主張”させて一瞬の逆転を防ぐ
        SetWindowPos(_hwnd, HWND_TOPMOST, 0, 0, 0, 0,
            SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
        // SWP_NOSIZE and SWP_NOMOVE make SetWindowPos ignore the zero coordinates. SWP_NOACTIVATE
        // leaves keyboard focus with the window the user is working in.
        SetWindowPos(_hwnd, HWND_NOTOPMOST, 0, 0, 0, 0,
            SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
        SetWindowPos(_hwnd, HWND_TOPMOST, 0, 0, 0, 0,
            SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_SHOWWINDOW);

        // もう一発保険（Send/ApplicationIdle 2段で来るので）
        SetWindowPos(_hwnd, HWND_TOPMOST, 0, 0, 0, 0,
            SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
    }

    /// <summary>
    /// OR-ing the bits keeps any extended styles WPF already set and only adds the three overlay
    /// bits.
    /// </summary>
    private static void ApplyClickThroughAndToolWindowStyles(IntPtr hwnd)
    {
        var ex = GetWindowLongPtr(hwnd, GWL_EXSTYLE);
        // ← WS_EX_LAYERED を必ず付ける
        ex = new IntPtr(ex.ToInt64() | WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW);
        SetWindowLongPtr(hwnd, GWL_EXSTYLE, ex);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Hooks and the static SystemEvents subscription are removed on close. Otherwise the
        // static event would keep this window alive and the callbacks would target a closed
        // window.
        base.OnClosed(e);
        UninstallWinEventHooks();
        SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
    }
}
