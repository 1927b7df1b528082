// Stand-in for the maker's plugin SDK (outside code): a large touch text input with a placeholder prompt.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Plugin.Sdk.Wpf.Controls;

/// <summary>
/// A large text box for touch screens. While it is empty it shows <see cref="Placeholder"/> as a grey prompt.
/// <see cref="Text"/> binds two-way by default and follows every keystroke.
/// </summary>
public class TouchInputWithDescription : UserControl
{
    /// <summary>Identifies the <see cref="Text"/> property.</summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(TouchInputWithDescription),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextChanged));

    /// <summary>Identifies the <see cref="Placeholder"/> property.</summary>
    public static readonly DependencyProperty PlaceholderProperty = DependencyProperty.Register(
        nameof(Placeholder), typeof(string), typeof(TouchInputWithDescription),
        new PropertyMetadata(null, OnPlaceholderChanged));

    /// <summary>Identifies the <see cref="InputSymbolType"/> property.</summary>
    public static readonly DependencyProperty InputSymbolTypeProperty = DependencyProperty.Register(
        nameof(InputSymbolType), typeof(InputSymbolType), typeof(TouchInputWithDescription),
        new PropertyMetadata(InputSymbolType.All));

    private readonly TextBox _textBox;
    private readonly TextBlock _placeholder;

    /// <summary>Creates an empty input.</summary>
    public TouchInputWithDescription()
    {
        _placeholder = new TextBlock
        {
            FontSize = 40,
            Foreground = Brushes.Gray,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(20, 0, 20, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            IsHitTestVisible = false
        };

        _textBox = new TextBox
        {
            FontSize = 40,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(16, 0, 16, 0),
            BorderThickness = new Thickness(2)
        };
        _textBox.SetBinding(TextBox.TextProperty, new Binding(nameof(Text))
        {
            Source = this,
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });

        var grid = new Grid();
        grid.Children.Add(_textBox);
        grid.Children.Add(_placeholder);
        Content = grid;

        // A touch anywhere on the control puts the caret into the text box.
        PreviewMouseDown += (_, _) => _textBox.Focus();
        PreviewTouchDown += (_, _) => _textBox.Focus();
    }

    /// <summary>Entered text.</summary>
    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    /// <summary>Prompt shown while the input is empty.</summary>
    public string Placeholder
    {
        get => (string)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    /// <summary>Symbols the input accepts.</summary>
    public InputSymbolType InputSymbolType
    {
        get => (InputSymbolType)GetValue(InputSymbolTypeProperty);
        set => SetValue(InputSymbolTypeProperty, value);
    }

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((TouchInputWithDescription)d).UpdatePlaceholder();

    private static void OnPlaceholderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var input = (TouchInputWithDescription)d;
        input._placeholder.Text = (string)e.NewValue;
        input.UpdatePlaceholder();
    }

    private void UpdatePlaceholder() =>
        _placeholder.Visibility = string.IsNullOrEmpty(Text) ? Visibility.Visible : Visibility.Collapsed;
}
