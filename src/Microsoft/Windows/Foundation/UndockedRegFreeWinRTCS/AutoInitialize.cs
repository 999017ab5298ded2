/*
 * Runs at module load through the generated module initializer, publishing the app's base
 * directory before calling into the native runtime.
 */
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    using System;

    internal class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            // The variable is set before the native call so that call can already read it from the
            // process environment.
            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);
            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
