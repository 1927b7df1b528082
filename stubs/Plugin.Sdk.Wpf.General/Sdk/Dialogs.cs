// Stand-in for the maker's plugin SDK (Plugin.Sdk.Wpf.General): dialogs written to the front's output
// instead of WPF windows, which do not run here.
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Plugin.Sdk.Wpf.Interfaces;
using Resto.Front.Host;

namespace Plugin.Sdk.Wpf.Services
{
    /// <summary>Notifications shown as lines of the front's output.</summary>
    public class ConsoleDialogService : IDialogService
    {
        private readonly Front _front;

        public ConsoleDialogService(Front front) => _front = front;

        public void ShowNotification(string title, string message, string button = "OK") =>
            _front.Show($"[notification] {title}: {message} [{button}]");
    }

    /// <summary>Scans the host hands to open plugin dialogs.</summary>
    public class DialogNotifyService : IDialogNotifyService
    {
        private readonly Subject<string> _barcodeScanned = new();

        public IObservable<string> BarcodeScanned => _barcodeScanned.AsObservable();
    }
}
