// Stand-in for the maker's plugin SDK (outside code): a busy overlay laid over a view while it loads.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Plugin.Sdk.Wpf.Controls;

/// <summary>
/// A half-dark overlay with a running progress bar and a "Подождите..." caption. While visible it covers its
/// grid cell and takes every click and touch, so the controls under it cannot be used.
/// </summary>
public class WaitBorder : Border
{
    /// <summary>Creates the overlay; show or hide it through <see cref="UIElement.Visibility"/>.</summary>
    public WaitBorder()
    {
        Background = new SolidColorBrush(Color.FromArgb(0x99, 0x00, 0x00, 0x00));
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;

        var panel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.Children.Add(new TextBlock
        {
            Text = "Подождите...",
            Foreground = Brushes.White,
            FontSize = 36,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 20)
        });
        panel.Children.Add(new ProgressBar
        {
            IsIndeterminate = true,
            Width = 400,
            Height = 16
        });
        Child = panel;
    }
}
