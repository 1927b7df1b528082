/*
 * A WPF control that shows one product to add: its name, a Russian-pluralized count of modifiers,
 * its price, and an empty placeholder when there is no name. Clicking the main button runs the
 * view model's add command, and the Product dependency property forwards new values into the view
 * model. When the name is wider than its viewport, a looping storyboard slides the text left by
 * the overflow and back again, pausing at both ends. Viewport size changes reschedule this. If the
 * viewport has no width yet, the control waits on LayoutUpdated. _nameMarqueeStoryboard and
 * _nameMarqueeLayoutPending carry this state between calls.
 */
using Autofac;
using Plugin.App.Models.SailPlay;
using Plugin.Sdk.Wpf;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Serilog;
using Splat;
using System;
using System.Globalization;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Plugin.App.Wpf.Controls
{
    public partial class AddProductButton : UserControl, IViewFor<AddProductButtonViewModel>
    {
        /// <summary>
        /// Kept so StopNameMarquee can stop the running loop before a new one is built.
        /// </summary>
        private Storyboard _nameMarqueeStoryboard;
        /// <summary>
        /// Guards against subscribing OnNameViewportLayoutUpdated more than once while waiting for
        /// the viewport's first measurement.
        /// </summary>
        private bool _nameMarqueeLayoutPending;

        /// <summary>
        /// Seconds the text rests at each end of a cycle. The speed, minimum scroll time and end
        /// padding that follow feed StartNameMarquee and the overflow formula.
        /// </summary>
        private const double NameMarqueePauseSeconds = 0.55;
        private const double NameMarqueePixelsPerSecond = 42.0;
        private const double NameMarqueeMinScrollSeconds = 1.2;
        private const double NameMarqueeEndPadding = 4.0;

        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(AddProductButtonViewModel), typeof(AddProductButton));

        public AddProductButtonViewModel ViewModel
        {
            get { return (AddProductButtonViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        /// <summary>
        /// Explicit ReactiveUI view-model access. The setter casts, so any object that is not an
        /// AddProductButtonViewModel throws.
        /// </summary>
        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            set { ViewModel = (AddProductButtonViewModel)value; }
        }

        public static readonly DependencyProperty ProductProperty = DependencyProperty
            .Register(nameof(Product), typeof(AddProductItem), typeof(AddProductButton), new PropertyMetadata(OnProductChanged));

        public AddProductItem Product
        {
            get { return (AddProductItem)GetValue(ProductProperty); }
            set { SetValue(ProductProperty, value); }
        }

        /// <summary>
        /// Copies the new product, including null, into the view model. Nothing is copied while
        /// ViewModel is unset.
        /// </summary>
        private static void OnProductChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (((AddProductButton)sender)?.ViewModel != null)
                ((AddProductButton)sender).ViewModel.Product = (AddProductItem)e.NewValue;
        }

        private void OnNameViewportSizeChanged(object sender, SizeChangedEventArgs e)
        {
            ScheduleNameMarqueeUpdate();
        }

        /// <summary>
        /// Queues two passes. The Loaded priority runs after pending layout and render work. The
        /// ApplicationIdle pass runs again once the dispatcher is idle, so the final sizes win if
        /// the first pass measured too early. Each pass rebuilds the marquee from scratch.
        /// </summary>
        private void ScheduleNameMarqueeUpdate()
        {
            Dispatcher.BeginInvoke(new Action(UpdateNameMarquee), DispatcherPriority.Loaded);
            Dispatcher.BeginInvoke(new Action(UpdateNameMarquee), DispatcherPriority.ApplicationIdle);
        }

        private void UpdateNameMarquee()
        {
            // Before loading, or before the named XAML parts exist, there is nothing to measure.
            if (!IsLoaded || NameViewport == null || ProductNameTextBlock == null)
                return;

            StopNameMarquee();
            // Resets to auto width, no transform and the canvas origin, so the previous pass's
            // fixed width and offset do not skew the new measurement.
            ProductNameTextBlock.Width = double.NaN;
            ProductNameTextBlock.RenderTransform = null;
            ProductNameTextBlock.RenderTransformOrigin = new Point(0, 0.5);
            Canvas.SetLeft(ProductNameTextBlock, 0);
            Canvas.SetTop(ProductNameTextBlock, 0);

            // Forces any pending layout now, so ActualWidth reflects the current size.
            NameViewport.UpdateLayout();
            ProductNameTextBlock.UpdateLayout();

            var viewportWidth = NameViewport.ActualWidth;
            if (viewportWidth <= 0)
            {
                // Viewport ещё не измерен — ждём обновления layout.
                if (!_nameMarqueeLayoutPending)
                {
                    _nameMarqueeLayoutPending = true;
                    NameViewport.LayoutUpdated += OnNameViewportLayoutUpdated;
                }

                return;
            }

            _nameMarqueeLayoutPending = false;
            // Removing a handler that was never added is a no-op, so this is fine on the first
            // pass.
            NameViewport.LayoutUpdated -= OnNameViewportLayoutUpdated;

            if (string.IsNullOrEmpty(ProductNameTextBlock.Text))
                return;

            var textWidth = MeasureNameTextWidth(ProductNameTextBlock.Text);
            // Example: text 180 px in a 150 px viewport gives 180 - 150 + 4 = 34, so the text
            // scrolls. Text 147 px gives 1, which stays static.
            var overflow = textWidth - viewportWidth + NameMarqueeEndPadding;
            var top = GetNameTextTopOffset();

            // Up to one pixel of overflow is tolerated. The text is only centered vertically,
            // without animation.
            if (overflow <= 1)
            {
                ProductNameTextBlock.Width = double.NaN;
                Canvas.SetLeft(ProductNameTextBlock, 0);
                Canvas.SetTop(ProductNameTextBlock, top);
                return;
            }

            // Pins the width to the measured text so the animated element keeps the full string's
            // size.
            ProductNameTextBlock.Width = textWidth;
            Canvas.SetLeft(ProductNameTextBlock, 0);
            Canvas.SetTop(ProductNameTextBlock, top);
            StartNameMarquee(overflow);
        }

        /// <summary>
        /// Центрирует одну строку в viewport по ActualHeight.
        /// </summary>
        private double GetNameTextTopOffset()
        {
            // An unbounded measure gives the line's natural height. Example: a 40 px viewport with
            // 20 px text gives 10; text taller than the viewport is clamped to 0.
            ProductNameTextBlock.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            var textHeight = ProductNameTextBlock.DesiredSize.Height;
            return Math.Max(0, (NameViewport.ActualHeight - textHeight) / 2);
        }

        private void OnNameViewportLayoutUpdated(object sender, EventArgs e)
        {
            // Keeps waiting until the viewport has a positive width. It then unsubscribes before
            // updating, so one wait triggers one update.
            if (NameViewport.ActualWidth <= 0)
                return;

            NameViewport.LayoutUpdated -= OnNameViewportLayoutUpdated;
            _nameMarqueeLayoutPending = false;
            UpdateNameMarquee();
        }

        private double MeasureNameTextWidth(string text)
        {
            // DesiredSize is zero when the element measures to nothing, for example while
            // collapsed. In that case the width is computed from the text block's font and the
            // current DPI. The brush is required by FormattedText but does not affect width.
            ProductNameTextBlock.Measure(new System.Windows.Size(double.PositiveInfinity, NameViewport.ActualHeight));
            var measured = ProductNameTextBlock.DesiredSize.Width;
            if (measured > 0)
                return measured;

            var formatted = new FormattedText(
                text,
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new System.Windows.Media.Typeface(
                    ProductNameTextBlock.FontFamily,
                    ProductNameTextBlock.FontStyle,
                    ProductNameTextBlock.FontWeight,
                    ProductNameTextBlock.FontStretch),
                ProductNameTextBlock.FontSize,
                System.Windows.Media.Brushes.White,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);

            // Trailing spaces count toward the width, matching the inclusive measure above.
            return formatted.WidthIncludingTrailingWhitespace;
        }

        private void StartNameMarquee(double overflow)
        {
            var transform = new TranslateTransform();
            ProductNameTextBlock.RenderTransform = transform;
            ProductNameTextBlock.RenderTransformOrigin = new Point(0, 0.5);

            // Example: overflow 84 gives 84 / 42 = 2 s scroll; ends at 2.55 s, scroll back starts
            // at 3.1 s, cycle lasts 5.1 s. Overflow 34 gives 0.81 s, raised to the 1.2 s minimum.
            var scrollSeconds = Math.Max(NameMarqueeMinScrollSeconds, overflow / NameMarqueePixelsPerSecond);
            var pause = NameMarqueePauseSeconds;
            var scrollEnd = pause + scrollSeconds;
            var scrollBackStart = scrollEnd + pause;
            var totalSeconds = scrollBackStart + scrollSeconds;

            var animation = new DoubleAnimationUsingKeyFrames
            {
                RepeatBehavior = RepeatBehavior.Forever
            };

            // Holds at 0 until the pause ends, slides linearly to -overflow, holds there for
            // another pause, then slides back to 0. RepeatBehavior.Forever loops the cycle.
            animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(pause))));
            animation.KeyFrames.Add(new LinearDoubleKeyFrame(-overflow, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(scrollEnd))));
            animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(-overflow, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(scrollBackStart))));
            animation.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(totalSeconds))));

            Storyboard.SetTarget(animation, ProductNameTextBlock);
            // The property path goes through RenderTransform, so it relies on the
            // TranslateTransform assigned at the start of this method.
            Storyboard.SetTargetProperty(
                animation,
                new PropertyPath("(UIElement.RenderTransform).(TranslateTransform.X)"));

            _nameMarqueeStoryboard = new Storyboard();
            _nameMarqueeStoryboard.Children.Add(animation);
            _nameMarqueeStoryboard.Begin();
        }

        private void StopNameMarquee()
        {
            // Also clears any pending layout wait, so UpdateNameMarquee re-subscribes only if the
            // viewport is still unmeasured.
            _nameMarqueeStoryboard?.Stop();
            _nameMarqueeStoryboard = null;
            NameViewport.LayoutUpdated -= OnNameViewportLayoutUpdated;
            _nameMarqueeLayoutPending = false;
        }

        public AddProductButton()
        {
            InitializeComponent();
            // The view model gets this control and the logger from the plugin container. The
            // bindings below live only while the view is activated, and DisposeWith drops them on
            // deactivation.
            ViewModel = new AddProductButtonViewModel(this, PluginContext.Container.Resolve<Serilog.ILogger>());

            this.WhenActivated((CompositeDisposable disposable) =>
            {
                this
                    .OneWayBind(ViewModel, x => x.Product.Name, x => x.ProductNameTextBlock.Text)
                    .DisposeWith(disposable);

                // Example: 0 shows "-", 3 shows "+ 3 добавки", and 5 uses the "добавок" form.
                this
                    .OneWayBind(ViewModel, x => x.Product.ModifierItems.Count, x => x.ProductModCountTextBlock.Text, x => x != 0 ? $"+ {x} {Pluralize(x, "добавка", "добавки", "добавок")}" : "-")
                    .DisposeWith(disposable);

                // The "0.##" format with invariant culture drops trailing zeros and rounds to two
                // places: 120 shows "120", 150.5 shows "150.5", 99.999 shows "100".
                this
                    .OneWayBind(ViewModel, x => x.Product.Price, x => x.ProductPriceTextBlock.Text, x => x.ToString(@"0.##", CultureInfo.InvariantCulture))
                    .DisposeWith(disposable);

                // The main button and the empty border below use opposite visibility for the same
                // whitespace test, so exactly one of them shows.
                this
                    .OneWayBind(ViewModel, x => x.Product.Name, x => x.MainButton.Visibility, x => string.IsNullOrWhiteSpace(x) ? Visibility.Collapsed : Visibility.Visible)
                    .DisposeWith(disposable);

                this
                    .OneWayBind(ViewModel, x => x.Product.Name, x => x.EmptyBorder.Visibility, x => string.IsNullOrWhiteSpace(x) ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposable);

                this
                    .BindCommand(ViewModel, x => x.AddProductCommand, x => x.MainButton)
                    .DisposeWith(disposable);
            });

            // The theme is applied only when both the locator and its ResourceService exist.
            Locator.Current?.GetService<ResourceService>()?.SetTheme(Resources);
        }

        /// <summary>
        /// Russian plural choice. Endings 11–14 take the many form (11, 112). Otherwise the last
        /// digit decides: 1 gives one (21), 2–4 give few (22), anything else gives many (5, 20).
        /// Negative counts use their absolute value.
        /// </summary>
        private string Pluralize(int count, string one, string few, string many)
        {
            count = Math.Abs(count);

            int mod100 = count % 100;
            if (mod100 >= 11 && mod100 <= 14) return many;

            switch (count % 10)
            {
                case 1: return one;
                case 2:
                case 3:
                case 4: return few;
                default: return many;
            }
        }
    }
}
