using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Torderio.App.Lifecycle;

namespace Torderio.App;

/// <summary>
/// The WinUI application. This part holds what background code already calls on it: the app
/// object and the real exit from another thread.
/// </summary>
public partial class App : Application
{
    private readonly DispatcherQueue _uiQueue;

    public App()
    {
        Current = this;
        _uiQueue = DispatcherQueue.GetForCurrentThread();
    }

    /// <summary>The running app; null before it is made, and in console runs.</summary>
    public static new App? Current { get; private set; }

    /// <summary>Exit for real (not a close to the tray), asked for off the UI thread.</summary>
    public void RequestRealExitFromBackground() => _uiQueue.TryEnqueue(RealExit);

    private void RealExit()
    {
        ShutdownHandler.OnRealExit();
        Exit();
    }
}
