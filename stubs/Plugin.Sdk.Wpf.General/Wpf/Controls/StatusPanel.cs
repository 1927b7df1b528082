// Stand-in for the maker's plugin SDK (outside code): a panel that shows a status text, coloured by its state.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Plugin.Sdk.Wpf.Controls;

/// <summary>
/// Shows a status text. <see cref="StatusPanelState.Success"/>, <see cref="StatusPanelState.Warning"/> and
/// <see cref="StatusPanelState.Error"/> paint the panel green, amber and red; <see cref="StatusPanelState.Neutral"/>
/// and <see cref="StatusPanelState.Off"/> bring back the background the panel had before. The text is white
/// on a background and takes the theme's text brush (LoyalityBaseTextColorBrush) when there is none.
/// </summary>
public class StatusPanel : Border
{
    /// <summary>Identifies the <see cref="Text"/> property.</summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(StatusPanel), new PropertyMetadata(null, OnTextChanged));

    /// <summary>Identifies the <see cref="State"/> property.</summary>
    public static readonly DependencyProperty StateProperty = DependencyProperty.Register(
        nameof(State), typeof(StatusPanelState), typeof(StatusPanel),
        new PropertyMetadata(StatusPanelState.Neutral, OnStateChanged));

    private const string ThemeTextBrushKey = "LoyalityBaseTextColorBrush";

    private static readonly Brush SuccessBrush = Frozen(Color.FromRgb(0x2E, 0x7D, 0x32));
    private static readonly Brush WarningBrush = Frozen(Color.FromRgb(0xEF, 0x8F, 0x00));
    private static readonly Brush ErrorBrush = Frozen(Color.FromRgb(0xC6, 0x28, 0x28));

    private readonly TextBlock _textBlock;
    private Brush _neutralBackground;
    private bool _neutralBackgroundKept;

    /// <summary>Creates an empty panel in the neutral state.</summary>
    public StatusPanel()
    {
        _textBlock = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 28
        };
        Child = _textBlock;
        UpdateTextForeground();
    }

    /// <summary>Status text; line breaks are kept.</summary>
    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    /// <summary>Status state; it sets the background colour.</summary>
    public StatusPanelState State
    {
        get => (StatusPanelState)GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    /// <summary>Keeps the text readable when the background changes.</summary>
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == BackgroundProperty)
            UpdateTextForeground();
    }

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((StatusPanel)d)._textBlock.Text = (string)e.NewValue;

    private static void OnStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((StatusPanel)d).ApplyState((StatusPanelState)e.NewValue);

    private void ApplyState(StatusPanelState state)
    {
        // The first state change keeps the background set in XAML, so Neutral and Off can bring it back.
        if (!_neutralBackgroundKept)
        {
            _neutralBackground = Background;
            _neutralBackgroundKept = true;
        }

        Background = state switch
        {
            StatusPanelState.Success => SuccessBrush,
            StatusPanelState.Warning => WarningBrush,
            StatusPanelState.Error => ErrorBrush,
            _ => _neutralBackground
        };
    }

    private void UpdateTextForeground()
    {
        if (Background == null)
            _textBlock.SetResourceReference(TextBlock.ForegroundProperty, ThemeTextBrushKey);
        else
            _textBlock.Foreground = Brushes.White;
    }

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
