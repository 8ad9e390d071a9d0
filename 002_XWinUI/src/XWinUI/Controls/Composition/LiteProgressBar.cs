/*
 * Draws a progress bar with composition visuals hosted in the templated RootGrid. A
 * ContainerVisual holds a rounded track ShapeVisual, and a rounded bar ShapeVisual is inserted
 * above it. Property callbacks and the Loaded, SizeChanged and Visibility events all lead into a
 * few methods: InitializeComposition and RecreateVisuals build the visuals, UpdateBar animates the
 * bar's Size and Offset toward the normalized Value, SnapBarToValue sets them directly, and the
 * indeterminate methods run a looping Offset animation. OnApplyTemplate must set _rootGrid before
 * anything is built, and callbacks return early until _barVisual exists. Cleanup disposes the
 * composition objects and nulls their fields, so a later Loaded or SizeChanged rebuilds them.
 */
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using System;
using System.Numerics;
using XWinUI.Helpers.UI;
using XWinUI.Services;
using Windows.UI;

namespace XWinUI.Controls;

/// <summary>
/// A GPU-accelerated composition-based progress bar that draws a solid sliding bar over a muted
/// track. Unlike the default indeterminate pulsating style, the indeterminate bar here is a real
/// sliding element (set via <see cref="IsIndeterminate"/>) whose size, anchoring, and animation
/// adapt automatically to <see cref="Orientation"/> changes.
/// </summary>
[TemplatePart(Name = "RootGrid", Type = typeof(Grid))]
public sealed class LiteProgressBar : Control, IThemeChangeListener
{
    #region Dependency Property Registration

    /// <summary>
    /// Value, Maximum and Minimum share OnRangeChanged, so changing any of the three re-lays out
    /// the bar. Value itself is stored unclamped; NormalizedValue maps it into the range.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(
            nameof(Value),
            typeof(double),
            typeof(LiteProgressBar),
            new PropertyMetadata(0.0, OnRangeChanged));

    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(
            nameof(Maximum),
            typeof(double),
            typeof(LiteProgressBar),
            new PropertyMetadata(100.0, OnRangeChanged));

    public static readonly DependencyProperty MinimumProperty =
        DependencyProperty.Register(
            nameof(Minimum),
            typeof(double),
            typeof(LiteProgressBar),
            new PropertyMetadata(0.0, OnRangeChanged));

    public static readonly DependencyProperty IsIndeterminateProperty =
        DependencyProperty.Register(
            nameof(IsIndeterminate),
            typeof(bool),
            typeof(LiteProgressBar),
            new PropertyMetadata(false, OnIsIndeterminateChanged));

    public static readonly DependencyProperty OrientationProperty =
        DependencyProperty.Register(
            nameof(Orientation),
            typeof(Orientation),
            typeof(LiteProgressBar),
            new PropertyMetadata(Orientation.Horizontal, OnOrientationChanged));

    /// <summary>
    /// Has no change callback; a new duration is read the next time UpdateBar runs.
    /// </summary>
    public static readonly DependencyProperty AnimationDurationProperty =
        DependencyProperty.Register(
            nameof(AnimationDuration),
            typeof(TimeSpan),
            typeof(LiteProgressBar),
            new PropertyMetadata(TimeSpan.FromMilliseconds(300)));

    /// <summary>
    /// Changing this restarts the running loop so the new duration takes effect at once.
    /// </summary>
    public static readonly DependencyProperty IndeterminateAnimationSpeedProperty =
        DependencyProperty.Register(
            nameof(IndeterminateAnimationSpeed),
            typeof(TimeSpan),
            typeof(LiteProgressBar),
            new PropertyMetadata(TimeSpan.FromSeconds(1.5), OnIndeterminateSpeedChanged));

    /// <summary>
    /// Defaults to null, in which case DefaultBarColor is passed as the fallback when the color is
    /// resolved.
    /// </summary>
    public static readonly DependencyProperty BarForegroundProperty =
        DependencyProperty.Register(
            nameof(BarForeground),
            typeof(Brush),
            typeof(LiteProgressBar),
            new PropertyMetadata(null, OnBarForegroundChanged));

    public static readonly DependencyProperty BarBackgroundProperty =
        DependencyProperty.Register(
            nameof(BarBackground),
            typeof(Brush),
            typeof(LiteProgressBar),
            new PropertyMetadata(null, OnBarBackgroundChanged));

    #endregion

    #region Properties

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public double Minimum
    {
        get => (double)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public bool IsIndeterminate
    {
        get => (bool)GetValue(IsIndeterminateProperty);
        set => SetValue(IsIndeterminateProperty, value);
    }

    public Orientation Orientation
    {
        get => (Orientation)GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    /// <summary>
    /// Duration of the composition animation used when <see cref="Value"/>,
    /// <see cref="Orientation"/>, <see cref="IsIndeterminate"/>, etc., change at runtime. Set to
    /// <see cref="TimeSpan.Zero"/> to disable animation and snap to the new value.
    /// </summary>
    public TimeSpan AnimationDuration
    {
        get => (TimeSpan)GetValue(AnimationDurationProperty);
        set => SetValue(AnimationDurationProperty, value);
    }

    /// <summary>
    /// Duration of one full back-and-forth pass of the indeterminate sliding bar.
    /// </summary>
    public TimeSpan IndeterminateAnimationSpeed
    {
        get => (TimeSpan)GetValue(IndeterminateAnimationSpeedProperty);
        set => SetValue(IndeterminateAnimationSpeedProperty, value);
    }

    public Brush? BarForeground
    {
        get => (Brush?)GetValue(BarForegroundProperty);
        set => SetValue(BarForegroundProperty, value);
    }

    public Brush? BarBackground
    {
        get => (Brush?)GetValue(BarBackgroundProperty);
        set => SetValue(BarBackgroundProperty, value);
    }

    #endregion

    #region Property Changed Handlers

    /// <summary>
    /// Ignores the event values and reads the current Value, so a Minimum or Maximum change re-lays
    /// out the same Value. For example, with Minimum 0 and Value 25, moving Maximum from 100 to 50
    /// changes the fill from 0.25 to 0.5. Before the visuals exist, or while indeterminate, the
    /// change is not lost: InitializeComposition, RecreateVisuals or leaving indeterminate mode
    /// reads Value later.
    /// </summary>
    private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (LiteProgressBar)d;

        if (control._barVisual == null || control.IsIndeterminate)
        {
            return;
        }

        control.UpdateBar(control.Value);
    }

    private static void OnIsIndeterminateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (LiteProgressBar)d;

        if (control._barVisual == null)
        {
            return;
        }

        // Turning the mode off resets Offset to zero and then lets UpdateBar animate Size from the
        // sliding bar's size to the value's size.
        if ((bool)e.NewValue)
        {
            control.StopDeterminateAnimation();
            control.StartIndeterminateAnimation();
        }
        else
        {
            control.StopIndeterminateAnimation();
            control.UpdateBar(control.Value);
        }
    }

    private static void OnOrientationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (LiteProgressBar)d;

        // The field is copied before the null check so that visuals built later still use the new
        // orientation. This matters because ComputeBarLayout and UpdateBarCenterPoint read the
        // field, not the property.
        control._currentOrientation = (Orientation)e.NewValue;

        if (control._barVisual == null)
        {
            return;
        }

        // Re-pin the bar's center point for the new orientation before the value or
        // indeterminate animation runs again.
        var containerWidth = (float)control._rootGrid!.ActualWidth;
        var containerHeight = (float)control._rootGrid.ActualHeight;

        // A zero size means layout has not run yet; OnSizeChanged re-pins the center point once a
        // real size arrives.
        if (containerWidth > 0 && containerHeight > 0)
        {
            control.UpdateBarCenterPoint(containerWidth, containerHeight);
        }

        // The loop's key frames and bar size belong to one axis, so switching orientation needs a
        // fresh loop rather than just a new layout.
        if (control.IsIndeterminate)
        {
            control.StopIndeterminateAnimation();
            control.StartIndeterminateAnimation();
        }
        else
        {
            control.UpdateBar(control.Value);
        }
    }

    private static void OnIndeterminateSpeedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (LiteProgressBar)d;

        if (!control.IsIndeterminate || control._barVisual == null)
        {
            return;
        }

        control.StopIndeterminateAnimation();
        control.StartIndeterminateAnimation();
    }

    private static void OnBarForegroundChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (LiteProgressBar)d;

        // A null brush means composition has not been built yet. RecreateVisuals reads
        // BarForeground itself when it builds the bar, so the skipped change still shows up.
        if (control._barBrush == null)
        {
            return;
        }

        control.AnimateBrushColor(control._barBrush, control.BarForeground.ToColorOrDefault(DefaultBarColor));
    }

    private static void OnBarBackgroundChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (LiteProgressBar)d;

        // Same rule as the foreground: RecreateVisuals applies BarBackground when the track is
        // built later.
        if (control._trackBrush == null)
        {
            return;
        }

        control.AnimateBrushColor(control._trackBrush, control.BarBackground.ToColorOrDefault(DefaultTrackColor));
    }

    #endregion

    #region Fields

    private const string PartRootGrid = "RootGrid";
    private Grid? _rootGrid;

    /// <summary>
    /// A non-null value marks composition as initialized, so InitializeComposition will not build
    /// twice, and OnSizeChanged uses it to tell first build from resize.
    /// </summary>
    private ContainerVisual? _containerVisual;
    private ShapeVisual? _backgroundVisual;
    /// <summary>
    /// Most callbacks treat a null _barVisual as not ready and return without doing anything.
    /// </summary>
    private ShapeVisual? _barVisual;

    // Owned, reused composition resources: animating Color on the same brush is what keeps theme
    // changes smooth instead of recreating brushes.
    private CompositionColorBrush? _barBrush;
    private CompositionColorBrush? _trackBrush;
    /// <summary>
    /// Created lazily on the first animated UpdateBar and reused by each later value animation.
    /// </summary>
    private CompositionEasingFunction? _valueEasing;

    /// <summary>
    /// Mirrors Orientation and is updated only by OnOrientationChanged.
    /// </summary>
    private Orientation _currentOrientation = Orientation.Horizontal;

    /// <summary>
    /// These are evaluated again on every read, so OnThemeChanged and later rebuilds get the colors
    /// for the current theme.
    /// </summary>
    private static Color DefaultBarColor => ThemeContext.IsDark
        ? Color.FromArgb(0xFF, 0x63, 0x66, 0xF1)
        : Color.FromArgb(0xFF, 0x4F, 0x46, 0xE5);

    private static Color DefaultTrackColor => ThemeContext.IsDark
        ? Color.FromArgb(0xFF, 0x1E, 0x29, 0x3B)
        : Color.FromArgb(0xFF, 0xEE, 0xF2, 0xF7);

    /// <summary>
    /// Upper bound, in pixels, on the sliding bar's length; ResolveIndeterminateBarSize may shrink
    /// it.
    /// </summary>
    private const float IndeterminateBarSize = 40f;
    /// <summary>
    /// Keeps the bar's size positive. For example, a Value equal to Minimum gives a width of 0.01
    /// instead of 0.
    /// </summary>
    private const float MinBarPixels = 0.01f;
    private const float ColorTransitionSeconds = 0.15f;
    /// <summary>
    /// Any AnimationDuration below this, TimeSpan.Zero included, makes UpdateBar snap instead of
    /// animate.
    /// </summary>
    private static readonly TimeSpan MinAnimatableDuration = TimeSpan.FromMilliseconds(1);

    #endregion

    /// <summary>
    /// Loaded builds composition, and SizeChanged can build it too when Loaded came before the
    /// first layout. Unloaded tears it down only if IsLoaded is already false when the handler
    /// runs; if the control is loaded again by then, the visuals are kept.
    /// </summary>
    public LiteProgressBar()
    {
        DefaultStyleKey = typeof(LiteProgressBar);

        Loaded += (s, e) => InitializeComposition();
        Unloaded += (s, e) =>
        {
            if (!IsLoaded)
            {
                Cleanup();
            }
        };
        SizeChanged += (s, e) => OnSizeChanged();
        RegisterPropertyChangedCallback(VisibilityProperty, OnVisibilityChanged);

        ThemeContext.Subscribe(this);
    }

    /// <summary>
    /// Both checks on a null brush make this a no-op before composition is built. A null
    /// BarForeground also counts as not a SolidColorBrush, so it follows the theme.
    /// </summary>
    void IThemeChangeListener.OnThemeChanged()
    {
        // Only follow the theme when the caller didn't supply a solid color brush; otherwise their
        // custom brush wins unconditionally.
        if (_barBrush != null && BarForeground is not SolidColorBrush)
        {
            AnimateBrushColor(_barBrush, DefaultBarColor);
        }

        if (_trackBrush != null && BarBackground is not SolidColorBrush)
        {
            AnimateBrushColor(_trackBrush, DefaultTrackColor);
        }
    }

    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        // Everything else hangs off this grid, so a template without it fails here instead of
        // rendering nothing.
        _rootGrid = GetTemplateChild(PartRootGrid) as Grid
            ?? throw new InvalidOperationException($"LiteProgressBar template is missing the '{PartRootGrid}' element.");
    }

    #region Size Changed

    /// <summary>
    /// Handles each stage in turn. Before the template is applied it returns. Before composition
    /// exists it builds it. When the container exists but visuals are missing it rebuilds them.
    /// Otherwise it resizes the existing visuals in place.
    /// </summary>
    private void OnSizeChanged()
    {
        if (_rootGrid == null)
        {
            return;
        }

        if (_containerVisual == null)
        {
            InitializeComposition();
            return;
        }

        var containerWidth = (float)_rootGrid.ActualWidth;
        var containerHeight = (float)_rootGrid.ActualHeight;

        if (containerWidth <= 0 || containerHeight <= 0)
        {
            return;
        }

        // The visuals can be missing when RecreateVisuals returned early on a zero size during
        // InitializeComposition. RecreateVisuals sets the determinate layout itself, so only the
        // indeterminate loop needs starting here.
        if (_barVisual == null || _backgroundVisual == null)
        {
            RecreateVisuals();
            if (IsIndeterminate)
            {
                StartIndeterminateAnimation();
            }
            return;
        }

        UpdateContainerLayout(containerWidth, containerHeight);

        // Re-snap to current state rather than animating: this is a re-layout, not a value change.
        if (IsIndeterminate)
        {
            StopIndeterminateAnimation();
            StartIndeterminateAnimation();
        }
        else
        {
            SnapBarToValue(containerWidth, containerHeight);
        }
    }

    /// <summary>
    /// Running Size or Offset animations take precedence over values set directly, so they are
    /// stopped before the new layout is assigned.
    /// </summary>
    private void SnapBarToValue(float width, float height)
    {
        _barVisual!.StopAnimation("Size");
        _barVisual.StopAnimation("Offset");

        var normalized = NormalizedValue(Value);
        var (size, offset) = ComputeBarLayout(normalized, width, height);

        _barVisual.Size = size;
        _barVisual.Offset = offset;
    }

    #endregion

    #region Visibility

    private void OnVisibilityChanged(DependencyObject sender, DependencyProperty dp)
    {
        if (_barVisual == null)
        {
            return;
        }

        // Hiding only stops the indeterminate loop; a determinate bar keeps its last layout until
        // it is shown again.
        if (Visibility != Visibility.Visible)
        {
            if (IsIndeterminate)
            {
                StopIndeterminateAnimation();
            }

            return;
        }

        if (IsIndeterminate)
        {
            StartIndeterminateAnimation();
        }
        else
        {
            // Restore static position instead of interpolating from wherever the bar was when hidden.
            var containerWidth = (float)_rootGrid!.ActualWidth;
            var containerHeight = (float)_rootGrid.ActualHeight;

            if (containerWidth > 0 && containerHeight > 0)
            {
                SnapBarToValue(containerWidth, containerHeight);
            }
        }
    }

    #endregion

    #region Composition Setup

    /// <summary>
    /// Safe to call again, because a second call returns on the _containerVisual check. The root
    /// grid can still have zero size here; RecreateVisuals then leaves _barVisual null and a later
    /// SizeChanged completes the build.
    /// </summary>
    private void InitializeComposition()
    {
        if (_rootGrid == null)
        {
            return;
        }

        if (_containerVisual != null)
        {
            return;
        }

        var hostVisual = ElementCompositionPreview.GetElementVisual(_rootGrid);
        var compositor = hostVisual.Compositor;

        _containerVisual = compositor.CreateContainerVisual();
        _containerVisual.Size = new Vector2((float)_rootGrid.ActualWidth, (float)_rootGrid.ActualHeight);
        // Attaches the container as the grid's child visual, so the bar draws inside RootGrid's
        // area.
        ElementCompositionPreview.SetElementChildVisual(_rootGrid, _containerVisual);

        RecreateVisuals();

        // Null here when RecreateVisuals returned early because the container had no size yet.
        if (_barVisual == null)
        {
            return;
        }

        if (IsIndeterminate)
        {
            StartIndeterminateAnimation();
        }
        else
        {
            // RecreateVisuals has already set the target Size, so this animation ends where it
            // starts and the first paint does not visibly grow.
            UpdateBar(Value);
        }
    }

    /// <summary>
    /// Rebuilds the background and bar visuals from scratch at the current container size. Used
    /// when a visual was lost (e.g. visual-tree disposal) but the container still exists.
    /// </summary>
    private void RecreateVisuals()
    {
        if (_containerVisual == null)
        {
            return;
        }

        // _rootGrid is non-null here, because _containerVisual is only created after
        // InitializeComposition checks the grid.
        var containerWidth = (float)_rootGrid!.ActualWidth;
        var containerHeight = (float)_rootGrid.ActualHeight;

        if (containerWidth <= 0 || containerHeight <= 0)
        {
            return;
        }

        var compositor = _containerVisual.Compositor;

        // Clearing the children first keeps a rebuild from stacking new track and bar visuals on
        // top of the old ones.
        _containerVisual.Children.RemoveAll();
        _containerVisual.Size = new Vector2(containerWidth, containerHeight);

        // --- Background visual ---
        _backgroundVisual = compositor.CreateShapeVisual();
        _backgroundVisual.Size = new Vector2(containerWidth, containerHeight);

        var bgGeometry = compositor.CreateRoundedRectangleGeometry();
        // Half the height as radius gives rounded ends; for example, a track 8 high gets a radius
        // of 4.
        bgGeometry.CornerRadius = new Vector2(containerHeight / 2f, containerHeight / 2f);
        bgGeometry.Size = new Vector2(containerWidth, containerHeight);

        // The brush is created once and reused across rebuilds, and its Color is set directly so a
        // rebuild shows the current color without a transition.
        _trackBrush ??= compositor.CreateColorBrush(DefaultTrackColor);
        _trackBrush.Color = BarBackground.ToColorOrDefault(DefaultTrackColor);

        var bgSprite = compositor.CreateSpriteShape(bgGeometry);
        bgSprite.FillBrush = _trackBrush;
        _backgroundVisual.Shapes.Add(bgSprite);
        // The track is inserted first and the bar later, so the bar sits above the track in the
        // z-order.
        _containerVisual.Children.InsertAtTop(_backgroundVisual);

        // --- Bar visual ---
        _barVisual = compositor.CreateShapeVisual();

        var barGeometry = compositor.CreateRoundedRectangleGeometry();
        barGeometry.CornerRadius = new Vector2(containerHeight / 2f, containerHeight / 2f);

        // Bind the geometry's Size to the bar visual so callers animating Visual.Size (value
        // transitions, indeterminate sliding) also drive the rounded rect geometry size.
        var sizeBindingAnimation = compositor.CreateExpressionAnimation("visual.Size");
        sizeBindingAnimation.SetReferenceParameter("visual", _barVisual);
        barGeometry.StartAnimation("Size", sizeBindingAnimation);

        _barBrush ??= compositor.CreateColorBrush(DefaultBarColor);
        _barBrush.Color = BarForeground.ToColorOrDefault(DefaultBarColor);

        var barSprite = compositor.CreateSpriteShape(barGeometry);
        barSprite.FillBrush = _barBrush;
        _barVisual.Shapes.Add(barSprite);
        _containerVisual.Children.InsertAtTop(_barVisual);

        UpdateBarCenterPoint(containerWidth, containerHeight);

        // An indeterminate bar gets no Size or Offset here; StartIndeterminateAnimation sets them
        // when the loop starts.
        if (!IsIndeterminate)
        {
            var normalized = NormalizedValue(Value);
            var (size, offset) = ComputeBarLayout(normalized, containerWidth, containerHeight);

            _barVisual.Size = size;
            _barVisual.Offset = offset;
        }
    }

    /// <summary>
    /// Callers must ensure the container, background and bar visuals all exist. The bar geometry's
    /// Size follows the bar visual through the expression binding, so only its corner radius is
    /// updated here. The bar's own Size and Offset are left for the caller to snap or restart.
    /// </summary>
    private void UpdateContainerLayout(float width, float height)
    {
        _containerVisual!.Size = new Vector2(width, height);
        _backgroundVisual!.Size = new Vector2(width, height);

        if (_backgroundVisual.Shapes.Count > 0 &&
            _backgroundVisual.Shapes[0] is CompositionSpriteShape bgSprite &&
            bgSprite.Geometry is CompositionRoundedRectangleGeometry bgGeometry)
        {
            bgGeometry.Size = new Vector2(width, height);
            bgGeometry.CornerRadius = new Vector2(height / 2f, height / 2f);
        }

        if (_barVisual!.Shapes.Count > 0 &&
            _barVisual.Shapes[0] is CompositionSpriteShape barSprite &&
            barSprite.Geometry is CompositionRoundedRectangleGeometry barGeometry)
        {
            barGeometry.CornerRadius = new Vector2(height / 2f, height / 2f);
        }

        UpdateBarCenterPoint(width, height);
    }

    // The bar's center point is pinned to the edge it fills from: the left edge for horizontal,
    // the bottom edge for vertical (the vertical offset math anchors the bar to the bottom of the track).
    private void UpdateBarCenterPoint(float width, float height)
    {
        // For example, a horizontal track of 200 by 8 pins the center at (0, 4, 0); a vertical
        // track of 8 by 200 pins it at (4, 200, 0).
        if (_currentOrientation == Orientation.Horizontal)
        {
            _barVisual!.CenterPoint = new Vector3(0, height / 2f, 0);
        }
        else
        {
            _barVisual!.CenterPoint = new Vector3(width / 2f, height, 0);
        }
    }

    /// <summary>
    /// Returns the value clamped to [0, 1]. Returns 0 when the range is degenerate rather than
    /// dividing by zero, so <see cref="Maximum"/> and <see cref="Minimum"/> can be set in either
    /// order without transiently dividing by a zero or negative range.
    /// </summary>
    private double NormalizedValue(double value)
    {
        // For example, Minimum 0 and Maximum 200 give 0.25 for a Value of 50, and 1 for a Value of
        // 250 after clamping. A Maximum equal to Minimum gives 0.
        if (Maximum <= Minimum)
        {
            return 0;
        }

        return Math.Clamp((value - Minimum) / (Maximum - Minimum), 0, 1);
    }

    /// <summary>
    /// Computes the bar's <see cref="Visual.Size"/> and <see cref="Visual.Offset"/> for the given
    /// normalized progress [0, 1] and track dimensions. Horizontal bars fill from the left edge;
    /// vertical bars fill from the bottom edge.
    /// </summary>
    private (Vector2 Size, Vector3 Offset) ComputeBarLayout(double normalized, float width, float height)
    {
        // For example, 0.25 on a horizontal track of 200 by 8 gives a Size of (50, 8) at offset
        // zero. On a vertical track of 8 by 200 it gives a Size of (8, 50) at offset (0, 150, 0).
        if (_currentOrientation == Orientation.Horizontal)
        {
            var barWidth = MathF.Max((float)(normalized * width), MinBarPixels);
            return (new Vector2(barWidth, height), Vector3.Zero);
        }

        var barHeight = MathF.Max((float)(normalized * height), MinBarPixels);
        // Offset the bar's top edge so it fills from the bottom of the track.
        return (new Vector2(width, barHeight), new Vector3(0, height - barHeight, 0));
    }

    #endregion

    #region Determinate Animation

    /// <summary>
    /// Every caller in this class passes Value. It returns without change while collapsed, and
    /// OnVisibilityChanged snaps the bar once it is visible again.
    /// </summary>
    private void UpdateBar(double newValue)
    {
        if (_barVisual == null || _rootGrid == null)
        {
            return;
        }

        if (Visibility == Visibility.Collapsed)
        {
            return;
        }

        var containerWidth = (float)_rootGrid.ActualWidth;
        var containerHeight = (float)_rootGrid.ActualHeight;

        if (containerWidth <= 0 || containerHeight <= 0)
        {
            return;
        }

        if (AnimationDuration < MinAnimatableDuration)
        {
            SnapBarToValue(containerWidth, containerHeight);
            return;
        }

        var normalized = NormalizedValue(newValue);
        var (size, offset) = ComputeBarLayout(normalized, containerWidth, containerHeight);

        var compositor = _barVisual.Compositor;
        // Control points (0,0) and (0.2,1) give an ease-out curve that moves fast at first and
        // settles slowly.
        _valueEasing ??= compositor.CreateCubicBezierEasingFunction(new Vector2(0f, 0f), new Vector2(0.2f, 1f));

        var sizeAnimation = compositor.CreateVector2KeyFrameAnimation();
        sizeAnimation.Duration = AnimationDuration;
        // Only a final key frame is given, so the animation starts from the bar's current Size,
        // even partway through an earlier animation. The rounded geometry follows through its
        // expression binding.
        sizeAnimation.InsertKeyFrame(1f, size, _valueEasing);
        _barVisual.StartAnimation("Size", sizeAnimation);

        // Horizontal leaves Offset at Vector3.Zero (layout is driven by size); Vertical slides the
        // bar's top edge to the computed position.
        if (_currentOrientation == Orientation.Vertical)
        {
            var offsetAnimation = compositor.CreateVector3KeyFrameAnimation();
            offsetAnimation.Duration = AnimationDuration;
            offsetAnimation.InsertKeyFrame(1f, offset, _valueEasing);
            _barVisual.StartAnimation("Offset", offsetAnimation);
        }
        else
        {
            // Clears any Offset left by a vertical layout or by the indeterminate loop, since the
            // horizontal layout keeps the bar at the left edge.
            _barVisual.StopAnimation("Offset");
            _barVisual.Offset = Vector3.Zero;
        }
    }

    private void StopDeterminateAnimation()
    {
        if (_barVisual == null)
        {
            return;
        }

        _barVisual.StopAnimation("Size");
        _barVisual.StopAnimation("Offset");
    }

    #endregion

    #region Indeterminate Animation

    private void StartIndeterminateAnimation()
    {
        if (_barVisual == null || _rootGrid == null)
        {
            return;
        }

        // A loop is not started while hidden; OnVisibilityChanged starts it when the control
        // becomes visible.
        if (Visibility != Visibility.Visible)
        {
            return;
        }

        // Stops any determinate animation so the Size set below takes effect and nothing competes
        // with the new Offset loop.
        _barVisual.StopAnimation("Size");
        _barVisual.StopAnimation("Offset");

        var compositor = _barVisual.Compositor;
        var containerWidth = (float)_rootGrid.ActualWidth;
        var containerHeight = (float)_rootGrid.ActualHeight;

        if (_currentOrientation == Orientation.Horizontal)
        {
            var barWidth = ResolveIndeterminateBarSize(containerWidth);
            _barVisual.Size = new Vector2(barWidth, containerHeight);
            StartIndeterminateAnimation_Horizontal(compositor, containerWidth, barWidth);
        }
        else
        {
            var barHeight = ResolveIndeterminateBarSize(containerHeight);
            _barVisual.Size = new Vector2(containerWidth, barHeight);
            StartIndeterminateAnimation_Vertical(compositor, containerHeight, barHeight);
        }
    }

    // Clamp the fixed bar size to 40% of the track so it never covers the entire track on narrow
    // tracks, keeping the indeterminate animation visible at any container size.
    private static float ResolveIndeterminateBarSize(float trackLength)
    {
        // For example, a 200-pixel track gives min(40, 80) = 40, and a 60-pixel track gives
        // min(40, 24) = 24.
        return Math.Min(IndeterminateBarSize, trackLength * 0.4f);
    }


    private void StartIndeterminateAnimation_Horizontal(Compositor compositor, float containerWidth, float barSize)
    {
        // The bar starts at the left edge, reaches the far end at the halfway key frame and comes
        // back by the end. With a width of 200 and a bar of 40, the x offset runs 0, 160, 0 over
        // IndeterminateAnimationSpeed and then repeats forever.
        var offsetAnimation = compositor.CreateVector3KeyFrameAnimation();
        offsetAnimation.InsertKeyFrame(0.0f, new Vector3(0, 0, 0));
        offsetAnimation.InsertKeyFrame(0.5f, new Vector3(containerWidth - barSize, 0, 0));
        offsetAnimation.InsertKeyFrame(1.0f, new Vector3(0, 0, 0));
        offsetAnimation.Duration = IndeterminateAnimationSpeed;
        offsetAnimation.IterationBehavior = AnimationIterationBehavior.Forever;

        _barVisual!.StartAnimation("Offset", offsetAnimation);
    }

    private void StartIndeterminateAnimation_Vertical(Compositor compositor, float containerHeight, float barSize)
    {
        // Starts at the bottom, matching the vertical fill edge, rises to the top and returns.
        // With a height of 200 and a bar of 40, the y offset runs 160, 0, 160.
        var offsetAnimation = compositor.CreateVector3KeyFrameAnimation();
        offsetAnimation.InsertKeyFrame(0.0f, new Vector3(0, containerHeight - barSize, 0));
        offsetAnimation.InsertKeyFrame(0.5f, new Vector3(0, 0, 0));
        offsetAnimation.InsertKeyFrame(1.0f, new Vector3(0, containerHeight - barSize, 0));
        offsetAnimation.Duration = IndeterminateAnimationSpeed;
        offsetAnimation.IterationBehavior = AnimationIterationBehavior.Forever;

        _barVisual!.StartAnimation("Offset", offsetAnimation);
    }

    private void StopIndeterminateAnimation()
    {
        if (_barVisual == null)
        {
            return;
        }

        _barVisual.StopAnimation("Offset");
        // Resetting to zero matches the horizontal layout. For a vertical bar, the following
        // UpdateBar animates Offset from zero down to its computed position.
        _barVisual.Offset = Vector3.Zero;
    }

    #endregion

    #region Theming

    // A single owned CompositionColorBrush is reused and its Color property animated, so a color
    // change transitions smoothly from the current color instead of swapping in a new brush.
    private void AnimateBrushColor(CompositionColorBrush brush, Color color)
    {
        var compositor = brush.Compositor;
        // With a single final key frame, the transition starts from the brush's current color,
        // including a color partway through an earlier transition.
        var animation = compositor.CreateColorKeyFrameAnimation();
        animation.InsertKeyFrame(1.0f, color);
        animation.Duration = TimeSpan.FromSeconds(ColorTransitionSeconds);
        brush.StartAnimation("Color", animation);
    }

    #endregion

    #region Cleanup

    /// <summary>
    /// Animations are stopped first, and the geometry's Size expression is stopped before the bar
    /// visual it refers to is disposed. Nulling _containerVisual lets InitializeComposition rebuild
    /// on the next Loaded, and nulling the brushes and easing lets ??= create fresh ones. _rootGrid
    /// is kept, since the template stays applied.
    /// </summary>
    private void Cleanup()
    {
        StopDeterminateAnimation();
        StopIndeterminateAnimation();

        if (_barVisual != null)
        {
            if (_barVisual.Shapes.Count > 0 &&
                _barVisual.Shapes[0] is CompositionSpriteShape barSprite &&
                barSprite.Geometry != null)
            {
                barSprite.Geometry.StopAnimation("Size");
            }

            _barVisual.Dispose();
            _barVisual = null;
        }

        if (_backgroundVisual != null)
        {
            _backgroundVisual.Dispose();
            _backgroundVisual = null;
        }

        if (_containerVisual != null)
        {
            _containerVisual.Dispose();
            _containerVisual = null;
        }

        _barBrush?.Dispose();
        _barBrush = null;
        _trackBrush?.Dispose();
        _trackBrush = null;
        _valueEasing?.Dispose();
        _valueEasing = null;
    }

    #endregion
}
