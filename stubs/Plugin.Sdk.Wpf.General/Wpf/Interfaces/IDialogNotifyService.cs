// Stand-in for the maker's plugin SDK (outside code): the host's notifications to open plugin dialogs.
using System;

namespace Plugin.Sdk.Wpf.Interfaces;

/// <summary>Tells open plugin dialogs what happens at the till while they are shown.</summary>
public interface IDialogNotifyService
{
    /// <summary>Barcodes scanned while a plugin dialog is open.</summary>
    IObservable<string> BarcodeScanned { get; }
}
