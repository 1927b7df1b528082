// Stand-in for the maker's plugin SDK (outside code): which symbols a TouchInputWithDescription accepts.
namespace Plugin.Sdk.Wpf.Controls;

/// <summary>Symbols a <see cref="TouchInputWithDescription"/> accepts.</summary>
public enum InputSymbolType
{
    /// <summary>Every symbol is accepted.</summary>
    All
}
