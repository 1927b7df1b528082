// Stand-in for ReactiveUI.Wpf's registrations (not served here): ReactiveUI finds this class by name when it
// starts and registers the WPF parts. Without WPF in the process (Mono) it registers nothing.
using System;
using System.Reactive.Concurrency;
using System.Runtime.CompilerServices;
using Splat;

namespace ReactiveUI.Wpf
{
    /// <summary>
    /// Registers view activation and dependency property observation for WPF and makes
    /// <see cref="RxApp.MainThreadScheduler"/> the UI thread's dispatcher (not in unit test runners).
    /// </summary>
    public class Registrations : IWantsToRegisterStuff
    {
        private const string WpfProbeType =
            "System.Windows.FrameworkElement, PresentationFramework, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35";

        /// <summary>Registers the WPF parts when WPF is present.</summary>
        public void Register(Action<Func<object>, Type> registerFunction)
        {
            if (Type.GetType(WpfProbeType, throwOnError: false) == null)
                return;

            RegisterWpf(registerFunction);
        }

        // Kept apart, so nothing that needs WPF is compiled where WPF is missing.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterWpf(Action<Func<object>, Type> registerFunction)
        {
            registerFunction(() => new ActivationForViewFetcher(), typeof(IActivationForViewFetcher));
            registerFunction(() => new DependencyObjectObservableForProperty(), typeof(ICreatesObservableForProperty));

            if (!ModeDetector.InUnitTestRunner())
                RxApp.MainThreadScheduler = new WaitForDispatcherScheduler(() => DispatcherScheduler.Current);
        }
    }
}
