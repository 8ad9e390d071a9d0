/*
 * Declares one P/Invoke entry point into Microsoft.WindowsAppRuntime.dll that takes no arguments
 * and returns an int.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    #pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

        internal static class NativeMethods
        {
            #region WindowsAppRuntime.dll

            /// <summary>
            /// PreserveSig hands back the native int as is, and ExactSpelling means the export must
            /// have exactly this name, with no A or W suffix tried.
            /// </summary>
            [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true)]
            internal static extern int WindowsAppRuntime_EnsureIsLoaded();

            #endregion
        }

    #pragma warning restore CS1591 // Missing XML comment for publicly visible type or member
}
