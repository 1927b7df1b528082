// Stand-in for the maker's plugin SDK (outside code): a ReactiveUI binding converter from bool to Visibility.
using System;
using System.Windows;
using ReactiveUI;

namespace Plugin.Sdk.Wpf.Converters;

/// <summary>
/// Converts a bool to a <see cref="Visibility"/> for ReactiveUI bindings: true gives
/// <see cref="Visibility.Hidden"/> (the space is kept), false gives <see cref="Visibility.Visible"/>.
/// </summary>
public class TrueToHiddenConverter : IBindingTypeConverter
{
    /// <summary>Claims bool to <see cref="Visibility"/> and nothing else.</summary>
    public int GetAffinityForObjects(Type fromType, Type toType) =>
        fromType == typeof(bool) && toType == typeof(Visibility) ? 100 : 0;

    /// <summary>Converts a bool; any other value is refused.</summary>
    public bool TryConvert(object from, Type toType, object conversionHint, out object result)
    {
        if (from is bool value)
        {
            result = value ? Visibility.Hidden : Visibility.Visible;
            return true;
        }

        result = null;
        return false;
    }
}
