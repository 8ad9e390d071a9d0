/*
 * Starts the WinUI app only when no other launch holds the named mutex, and gives the UI thread a
 * dispatcher-backed synchronization context before App is built.
 */
using MvvmCross.Binding.Bindings.SourceSteps;
using MvvmCross.Core;
using MvvmCross.Views;
using MvvmCross.ViewModels;
using System;
using System.Threading;
using Microsoft.UI.Xaml;
using Microsoft.UI.Dispatching;

namespace Ralsaro;

public static class Program
{
    private const string MutexName = "Ralsaro.SingleInstance";

    // A named mutex that marks the running instance
    private static Mutex? _singleInstanceMutex;


    //Entry Point!
    [STAThread]
    static void Main(string[] args)
    {
        //If another instance of the app is already running, exit
        _singleInstanceMutex = new(false, MutexName, out bool isCreatedNew);
        // The mutex stays in a static field, so it stays reachable for the rest of the process.
        if (!isCreatedNew) {
            return;
        }

        // Set only when absent, so a value already in the environment is kept.
        if (Environment.GetEnvironmentVariable("KMP_BLOCKTIME") == null) {
            Environment.SetEnvironmentVariable("KMP_BLOCKTIME", "1");
        }

        global::WinRT.ComWrappersSupport.InitializeComWrappers();
        global::Microsoft.UI.Xaml.Application.Start((p) => {
            var context = new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
            // Set before App is built, so awaits in App code resume on this thread's dispatcher
            // queue.
            SynchronizationContext.SetSynchronizationContext(context);
            new App();
        });
    }
}
