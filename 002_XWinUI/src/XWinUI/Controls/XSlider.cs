/*
 * Extends Slider with brush, thickness, radius and thumb-size properties, and sizes separate fill
 * visuals to follow the template's decrease rectangles. When a template is applied, it moves its
 * handlers from the old template parts to the new ones. It then recomputes the matching fill width
 * or height whenever a decrease rectangle changes size. It also listens for pointer release on
 * each thumb, including releases already handled, and when the pointer is still inside the thumb
 * it queues a move to the PointerOver visual state.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace XWinUI.Controls;

public class XSlider : Slider
{
    /// <summary>
    /// No code in this class reads the brush, thickness or radius properties. Of these properties,
    /// only ThumbDiameter is used in code, by the fill sizing.
    /// </summary>
    public static readonly DependencyProperty TrackBrushProperty =
        DependencyProperty.Register(nameof(TrackBrush), typeof(Brush), typeof(XSlider),
            new PropertyMetadata(default));

    public static readonly DependencyProperty FillBrushProperty =
        DependencyProperty.Register(nameof(FillBrush), typeof(Brush), typeof(XSlider),
            new PropertyMetadata(default));

    public static readonly DependencyProperty ThumbBrushProperty =
        DependencyProperty.Register(nameof(ThumbBrush), typeof(Brush), typeof(XSlider),
            new PropertyMetadata(default));

    public static readonly DependencyProperty ThumbBorderBrushProperty =
        DependencyProperty.Register(nameof(ThumbBorderBrush), typeof(Brush), typeof(XSlider),
            new PropertyMetadata(default));

    public static readonly DependencyProperty ThumbBorderThicknessProperty =
        DependencyProperty.Register(nameof(ThumbBorderThickness), typeof(Thickness), typeof(XSlider),
            new PropertyMetadata(new Thickness(0)));

    public static readonly DependencyProperty TickBrushProperty =
        DependencyProperty.Register(nameof(TickBrush), typeof(Brush), typeof(XSlider),
            new PropertyMetadata(default));

    public static readonly DependencyProperty TrackThicknessProperty =
        DependencyProperty.Register(nameof(TrackThickness), typeof(double), typeof(XSlider),
            new PropertyMetadata(6d));

    public static readonly DependencyProperty TrackRadiusProperty =
        DependencyProperty.Register(nameof(TrackRadius), typeof(double), typeof(XSlider),
            new PropertyMetadata(3d));

    /// <summary>
    /// By default only the left corners are rounded: top-left 3, top-right 0, bottom-right 0 and
    /// bottom-left 3.
    /// </summary>
    public static readonly DependencyProperty FillCornerRadiusProperty =
        DependencyProperty.Register(nameof(FillCornerRadius), typeof(CornerRadius), typeof(XSlider),
            new PropertyMetadata(new CornerRadius(3, 0, 0, 3)));

    /// <summary>
    /// Half of this value is added to the fill length. A change takes effect only at the next size
    /// change of a decrease rectangle or the next template application.
    /// </summary>
    public static readonly DependencyProperty ThumbDiameterProperty =
        DependencyProperty.Register(nameof(ThumbDiameter), typeof(double), typeof(XSlider),
            new PropertyMetadata(20d));

    /// <summary>
    /// Parts are looked up by name. A missing or differently typed part is left null, and the
    /// feature that needs it is skipped.
    /// </summary>
    private const string PartHorizontalThumb = "HorizontalThumb";
    private const string PartVerticalThumb = "VerticalThumb";
    private const string PartHorizontalDecreaseRect = "HorizontalDecreaseRect";
    private const string PartVerticalDecreaseRect = "VerticalDecreaseRect";
    private const string PartHorizontalFillVisual = "HorizontalFillVisual";
    private const string PartVerticalFillVisual = "VerticalFillVisual";

    private FrameworkElement? _horizontalDecreaseRect;
    private FrameworkElement? _verticalDecreaseRect;
    private FrameworkElement? _horizontalFillVisual;
    private FrameworkElement? _verticalFillVisual;
    private Thumb? _horizontalThumb;
    private Thumb? _verticalThumb;
    /// <summary>
    /// Held in a field so the same delegate instance is passed to both AddHandler and RemoveHandler
    /// across template changes.
    /// </summary>
    private PointerEventHandler? _thumbPointerReleased;

    public XSlider()
    {
        // Makes the control use the default style keyed to XSlider instead of Slider's.
        DefaultStyleKey = typeof(XSlider);
    }

    public Brush? TrackBrush
    {
        get => (Brush?)GetValue(TrackBrushProperty);
        set => SetValue(TrackBrushProperty, value);
    }

    public Brush? FillBrush
    {
        get => (Brush?)GetValue(FillBrushProperty);
        set => SetValue(FillBrushProperty, value);
    }

    public Brush? ThumbBrush
    {
        get => (Brush?)GetValue(ThumbBrushProperty);
        set => SetValue(ThumbBrushProperty, value);
    }

    public Brush? ThumbBorderBrush
    {
        get => (Brush?)GetValue(ThumbBorderBrushProperty);
        set => SetValue(ThumbBorderBrushProperty, value);
    }

    public Thickness ThumbBorderThickness
    {
        get => (Thickness)GetValue(ThumbBorderThicknessProperty);
        set => SetValue(ThumbBorderThicknessProperty, value);
    }

    public Brush? TickBrush
    {
        get => (Brush?)GetValue(TickBrushProperty);
        set => SetValue(TickBrushProperty, value);
    }

    public double TrackThickness
    {
        get => (double)GetValue(TrackThicknessProperty);
        set => SetValue(TrackThicknessProperty, value);
    }

    public double TrackRadius
    {
        get => (double)GetValue(TrackRadiusProperty);
        set => SetValue(TrackRadiusProperty, value);
    }

    public CornerRadius FillCornerRadius
    {
        get => (CornerRadius)GetValue(FillCornerRadiusProperty);
        set => SetValue(FillCornerRadiusProperty, value);
    }

    public double ThumbDiameter
    {
        get => (double)GetValue(ThumbDiameterProperty);
        set => SetValue(ThumbDiameterProperty, value);
    }

    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        // Detaches from the previous template's parts first, so no handler stays on elements the
        // new template no longer uses.
        if (_horizontalDecreaseRect is not null)
        {
            _horizontalDecreaseRect.SizeChanged -= OnHorizontalDecreaseSizeChanged;
        }

        if (_verticalDecreaseRect is not null)
        {
            _verticalDecreaseRect.SizeChanged -= OnVerticalDecreaseSizeChanged;
        }

        _horizontalDecreaseRect = GetTemplateChild(PartHorizontalDecreaseRect) as FrameworkElement;
        _verticalDecreaseRect = GetTemplateChild(PartVerticalDecreaseRect) as FrameworkElement;
        _horizontalFillVisual = GetTemplateChild(PartHorizontalFillVisual) as FrameworkElement;
        _verticalFillVisual = GetTemplateChild(PartVerticalFillVisual) as FrameworkElement;

        if (_horizontalDecreaseRect is not null)
        {
            _horizontalDecreaseRect.SizeChanged += OnHorizontalDecreaseSizeChanged;
            // Sizes the fill from the current width right away, as well as on later size changes.
            UpdateHorizontalFill();
        }

        if (_verticalDecreaseRect is not null)
        {
            _verticalDecreaseRect.SizeChanged += OnVerticalDecreaseSizeChanged;
            UpdateVerticalFill();
        }

        // Created once and reused for every template.
        _thumbPointerReleased ??= OnThumbPointerReleased;

        if (_horizontalThumb is not null)
        {
            _horizontalThumb.RemoveHandler(UIElement.PointerReleasedEvent, _thumbPointerReleased);
        }

        if (_verticalThumb is not null)
        {
            _verticalThumb.RemoveHandler(UIElement.PointerReleasedEvent, _thumbPointerReleased);
        }

        _horizontalThumb = GetTemplateChild(PartHorizontalThumb) as Thumb;
        _verticalThumb = GetTemplateChild(PartVerticalThumb) as Thumb;

        // The true argument delivers the event even after it has been marked handled, as the
        // thumb's drag handling may do.
        _horizontalThumb?.AddHandler(UIElement.PointerReleasedEvent, _thumbPointerReleased, true);
        _verticalThumb?.AddHandler(UIElement.PointerReleasedEvent, _thumbPointerReleased, true);
    }

    private void OnThumbPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not FrameworkElement thumb)
        {
            return;
        }

        // The position is relative to the thumb, so inside means both coordinates lie between 0
        // and the thumb's actual size. For example, on a 20 by 20 thumb, (25, 10) is outside and
        // nothing happens.
        var pos = e.GetCurrentPoint(thumb).Position;
        var inBounds = pos.X >= 0 && pos.Y >= 0 && pos.X <= thumb.ActualWidth && pos.Y <= thumb.ActualHeight;
        if (!inBounds)
        {
            return;
        }

        // The state change is queued to run later on the dispatcher. The null-conditional operator
        // skips it when the element has no dispatcher queue.
        DispatcherQueue?.TryEnqueue(() =>
        {
            VisualStateManager.GoToState(this, "PointerOver", true);
        });
    }

    private void OnHorizontalDecreaseSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateHorizontalFill();
    }

    private void OnVerticalDecreaseSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateVerticalFill();
    }

    private void UpdateHorizontalFill()
    {
        if (_horizontalFillVisual is null || _horizontalDecreaseRect is null)
        {
            return;
        }

        var decreaseWidth = _horizontalDecreaseRect.ActualWidth;
        // Lengthens the fill by half a thumb: with a width of 100 and the default diameter of 20,
        // the fill is 110. A width of 0 or less gives 0 rather than a 10-wide stub.
        _horizontalFillVisual.Width = decreaseWidth <= 0 ? 0 : decreaseWidth + ThumbDiameter / 2;
    }

    private void UpdateVerticalFill()
    {
        if (_verticalFillVisual is null || _verticalDecreaseRect is null)
        {
            return;
        }

        var decreaseHeight = _verticalDecreaseRect.ActualHeight;
        // Applies the same rule to the height: 50 with a diameter of 20 gives 60, and 0 or less
        // gives 0.
        _verticalFillVisual.Height = decreaseHeight <= 0 ? 0 : decreaseHeight + ThumbDiameter / 2;
    }
}
