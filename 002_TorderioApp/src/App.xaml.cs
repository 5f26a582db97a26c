using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Torderio.App.Authentication;
using Torderio.App.Lifecycle;
using WinRT.Interop;

namespace Torderio.App;

/// <summary>
/// The WinUI application. On launch it runs the boot sequence off the UI thread, then shows
/// <see cref="MainWindow"/> on the page for this Windows account's sign-in state. Closing the
/// window quits the app; background code asks for the real exit from another thread.
/// </summary>
public partial class App : Application
{
    private const int GWLP_WNDPROC = -4;
    private const uint WM_QUERYENDSESSION = 0x0011;
    private const uint WM_ENDSESSION = 0x0016;

    private readonly DispatcherQueue _uiQueue;
    /// <summary>The window procedure placed in front of the window's own, kept alive with the app.</summary>
    private WndProc? _sessionEndProc;
    private IntPtr _windowProc;
    private bool _realExitReported;

    public App()
    {
        Current = this;
        _uiQueue = DispatcherQueue.GetForCurrentThread();
        InitializeComponent();
    }

    /// <summary>The running app; null before it is made, and in console runs.</summary>
    public static new App? Current { get; private set; }

    public Window? MainWindow { get; private set; }

    protected override async void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        await Task.Run(BootSequence.RunAsync);

        // No registration on this Windows account yet: start at the registration page.
        if (SessionManager.Shared.State == AuthState.Initialization)
        {
            SessionManager.Shared.ShowRegistration();
        }
        var window = new MainWindow();
        MainWindow = window;

        // The exit and the end of the Windows session reach ShutdownHandler.
        window.Closed += (_, _) =>
        {
            if (!_realExitReported) ShutdownHandler.OnRealExit();
        };
        _sessionEndProc = OnWindowMessage;
        _windowProc = SetWindowLongPtrW(WindowNative.GetWindowHandle(window), GWLP_WNDPROC,
            Marshal.GetFunctionPointerForDelegate(_sessionEndProc));

        window.ShowCurrentState();
        window.Activate();
    }

    /// <summary>Exit for real, asked for off the UI thread.</summary>
    public void RequestRealExitFromBackground() => _uiQueue.TryEnqueue(RealExit);

    private void RealExit()
    {
        // Exit() may close the window too; the exit is reported once.
        _realExitReported = true;
        ShutdownHandler.OnRealExit();
        Exit();
    }

    /// <summary>
    /// Windows asks every top-level window before the session ends (sign-out, restart), then tells
    /// it whether the end goes ahead; a false one means it was cancelled.
    /// </summary>
    private IntPtr OnWindowMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        if (msg == WM_QUERYENDSESSION)
        {
            ShutdownHandler.OnSessionEnding();
        }
        else if (msg == WM_ENDSESSION && wParam == IntPtr.Zero)
        {
            ShutdownHandler.OnSessionEndCancelled();
        }
        return CallWindowProcW(_windowProc, hwnd, msg, wParam, lParam);
    }

    private delegate IntPtr WndProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern IntPtr SetWindowLongPtrW(IntPtr hwnd, int index, IntPtr newLong);

    [DllImport("user32.dll")]
    private static extern IntPtr CallWindowProcW(IntPtr previous, IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);
}
