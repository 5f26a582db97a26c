namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    using global::System;

    /// <summary>
    /// This class is used for undocked RegFree WinRT.
    /// </summary>
    internal static class NativeMethods
    {
        [global::System.Runtime.InteropServices.DllImportAttribute("Microsoft.WindowsAppRuntime.dll", CharSet = global::System.Runtime.InteropServices.CharSet.Unicode, ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
