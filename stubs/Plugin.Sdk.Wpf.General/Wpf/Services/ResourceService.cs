// Stand-in for the maker's plugin SDK (outside code): the light and dark themes of the plugin views.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Plugin.Sdk.Wpf.Services;

/// <summary>
/// Fills a view's resources with the brushes and styles its XAML names as dynamic resources, in the light or
/// the dark theme. Call <see cref="SetTheme"/> on the view's UI thread.
/// </summary>
public class ResourceService
{
    private const string TextBrushKey = "LoyalityBaseTextColorBrush";
    private const string TextStyleKey = "PluginTextForeground";
    private const string ButtonStyleKey = "PluginControlButtonStyle";
    private const string RadioStyleKey = "PluginRadioStyle";

    /// <summary>Creates the service for the given theme.</summary>
    /// <param name="darkMode">True for the dark theme, false for the light one.</param>
    public ResourceService(bool darkMode)
    {
        DarkMode = darkMode;
    }

    /// <summary>True for the dark theme; views themed after a change get the new theme.</summary>
    public bool DarkMode { get; set; }

    /// <summary>Puts the theme's brushes and styles into the given resources, replacing earlier ones.</summary>
    public void SetTheme(ResourceDictionary resources)
    {
        var dark = DarkMode;
        var text = Frozen(dark ? Color.FromRgb(0xF2, 0xF2, 0xF2) : Color.FromRgb(0x21, 0x21, 0x21));
        var buttonBackground = Frozen(dark ? Color.FromRgb(0x3A, 0x3A, 0x3A) : Color.FromRgb(0xF0, 0xF0, 0xF0));
        var buttonBorder = Frozen(dark ? Color.FromRgb(0x6A, 0x6A, 0x6A) : Color.FromRgb(0xB0, 0xB0, 0xB0));
        var accent = Frozen(dark ? Color.FromRgb(0xFF, 0x8A, 0x65) : Color.FromRgb(0xD8, 0x43, 0x15));

        resources[TextBrushKey] = text;

        var textStyle = new Style(typeof(TextBlock));
        textStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, text));
        resources[TextStyleKey] = textStyle;

        var buttonStyle = new Style(typeof(Button));
        buttonStyle.Setters.Add(new Setter(Control.BackgroundProperty, buttonBackground));
        buttonStyle.Setters.Add(new Setter(Control.ForegroundProperty, text));
        buttonStyle.Setters.Add(new Setter(Control.BorderBrushProperty, buttonBorder));
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5));
        buttonStyle.Triggers.Add(disabled);
        resources[ButtonStyleKey] = buttonStyle;

        var radioStyle = new Style(typeof(RadioButton));
        radioStyle.Setters.Add(new Setter(Control.ForegroundProperty, text));
        var chosen = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        chosen.Setters.Add(new Setter(Control.ForegroundProperty, accent));
        chosen.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        radioStyle.Triggers.Add(chosen);
        resources[RadioStyleKey] = radioStyle;
    }

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
