/*
 * Draws a dot with a surrounding ring on the composition layer of a templated control: two circle
 * shape visuals share one color brush inside a container visual hosted as the element's child
 * visual. The visuals are built on Loaded or on a size change and disposed on Unloaded once the
 * element has really left the tree. Until they exist, the property-change handlers return early.
 * ApplyAnimationMode reads the current mode's channel table and, after stopping every animation
 * and setting a baseline, either loops each channel forever or eases it toward a value picked by
 * Level. Level-driven Pulse instead chains one-shot ring bursts that re-fire on batch completion,
 * and a generation counter stops stale completions from restarting that chain.
 */
using Windows.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using XWinUI.Helpers.UI;
using System.Numerics;

namespace XWinUI.Controls;

/// <summary>
/// Defaults are IsActive true, Pulse mode, SelfAnimated drive and a null PulseColor.
/// </summary>
public sealed class PulseRing : Control
{
    /// <summary>
    /// Fallback color handed to ToColorOrDefault each time the PulseColor brush is turned into a
    /// composition color.
    /// </summary>
    private static readonly Color DefaultPulseColor = Microsoft.UI.Colors.LimeGreen;

    /// <summary>
    /// Ring scale factors relative to the control's square; at 2.5 a 20px ring spans 50px from its
    /// center, spilling 15px past each edge.
    /// </summary>
    private const float MaxRingScale = 2.5f;
    private const float MinRingScale = 0.5f;
    private const float DurationPulse = 2f;
    private const float OpacityPulseStart = 0.8f;
    private const float OpacityPulseEnd = 0f;
    /// <summary>
    /// Clamped Level values at or below this count as silence, so Pulse shots become idle ticks.
    /// </summary>
    private const float PulseLevelGate = 0.04f;
    private const float PulseBurstMinScale = 1.8f;
    private const float PulseShotMaxSeconds = 1.2f;
    private const float PulseShotMinSeconds = 0.4f;
    private const float PulseIdleTickSeconds = 2.4f;
    private const float PulseIdleBurstScale = 1.4f;
    private const float PulseIdleOpacityStart = 0.25f;
    private const float DurationGlow = 2.5f;
    private const float DotScaleGlowMax = 1.8f;
    private const float RingOpacityGlowMin = 0.06f;
    private const float RingOpacityGlowMax = 0.16f;
    private const float DurationBreathe = 2.5f;
    private const float DotOpacityBreatheMin = 0.3f;
    private const float DotOpacityBreatheMax = 1f;
    private const float RingOpacityBreatheMin = 0.1f;
    private const float RingOpacityBreatheMax = 0.2f;
    private const float StaticRingOpacity = 0.2f;
    /// <summary>
    /// Short ease time so each Level sample is reached quickly and successive samples blend instead
    /// of queuing.
    /// </summary>
    private const float LevelTrackSeconds = 0.08f;
    private const float ColorTransitionSeconds = 0.15f;
    private const float FallbackSize = 8f;

    // =================================================================================
    // Composition fields
    // =================================================================================

    private ContainerVisual? _containerVisual;
    /// <summary>
    /// Created and disposed together with _dotVisual, so a null here stands for "composition not
    /// built" throughout the class.
    /// </summary>
    private ShapeVisual? _ringVisual;
    private ShapeVisual? _dotVisual;
    /// <summary>
    /// Fill brush of both circles, so one color animation recolors the ring and the dot together.
    /// </summary>
    private CompositionColorBrush? _pulseBrush;
    /// <summary>
    /// Created lazily on the first level-tracking animation and reused for every later one until
    /// Cleanup disposes it.
    /// </summary>
    private CompositionEasingFunction? _levelEasing;

    // Bumped on every StopAllAnimations() call and read by FirePulseShot()'s
    // batch-completion handler. StopAnimation fires no completion of its own, so
    // without this guard a stale completion would spawn a parallel shot chain.
    private int _shotGeneration;

    // True while the Pulse-mode idle re-arm tick (FirePulseShot at gate level) is active;
    // lets OnLevelChanged end the heartbeat when the first real sample arrives.
    private bool _pulseIdleTickRunning;

    #region Dependency Properties

    /// <summary>
    /// A null default makes the circles start with DefaultPulseColor.
    /// </summary>
    public static readonly DependencyProperty PulseColorProperty = DependencyProperty.Register(
        nameof(PulseColor),
        typeof(Brush),
        typeof(PulseRing),
        new PropertyMetadata(null, OnPulseColorChanged));

    public Brush PulseColor
    {
        get => (Brush)GetValue(PulseColorProperty);
        set => SetValue(PulseColorProperty, value);
    }

    public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
        nameof(IsActive),
        typeof(bool),
        typeof(PulseRing),
        new PropertyMetadata(true, OnIsActiveChanged));

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    public static readonly DependencyProperty AnimationModeProperty = DependencyProperty.Register(
        nameof(AnimationMode),
        typeof(PulseAnimationMode),
        typeof(PulseRing),
        new PropertyMetadata(PulseAnimationMode.Pulse, OnAnimationModeChanged));

    public PulseAnimationMode AnimationMode
    {
        get => (PulseAnimationMode)GetValue(AnimationModeProperty);
        set => SetValue(AnimationModeProperty, value);
    }

    public static readonly DependencyProperty ShowOuterRingProperty = DependencyProperty.Register(
        nameof(ShowOuterRing),
        typeof(bool),
        typeof(PulseRing),
        new PropertyMetadata(true, OnShowOuterRingChanged));

    public bool ShowOuterRing
    {
        get => (bool)GetValue(ShowOuterRingProperty);
        set => SetValue(ShowOuterRingProperty, value);
    }

    public static readonly DependencyProperty DriveProperty = DependencyProperty.Register(
        nameof(Drive),
        typeof(PulseDriveMode),
        typeof(PulseRing),
        new PropertyMetadata(PulseDriveMode.SelfAnimated, OnDriveChanged));

    public PulseDriveMode Drive
    {
        get => (PulseDriveMode)GetValue(DriveProperty);
        set => SetValue(DriveProperty, value);
    }

    /// <summary>
    /// Expected in 0..1; every reader clamps it, so 1.7 acts as 1 and negative values act as 0.
    /// </summary>
    public static readonly DependencyProperty LevelProperty = DependencyProperty.Register(
        nameof(Level),
        typeof(double),
        typeof(PulseRing),
        new PropertyMetadata(0.0, OnLevelChanged));

    public double Level
    {
        get => (double)GetValue(LevelProperty);
        set => SetValue(LevelProperty, value);
    }

    #endregion

    #region Property Changed Handlers

    /// <summary>
    /// Before composition exists the change is only stored; InitializeComposition reads IsActive
    /// when it builds the visuals.
    /// </summary>
    private static void OnIsActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (PulseRing)d;
        if (control._ringVisual is null)
        {
            return;
        }

        if ((bool)e.NewValue)
        {
            control.ApplyAnimationMode();
        }
        else
        {
            control.ApplyStaticMode();
        }
    }

    /// <summary>
    /// While inactive the change is deferred; ApplyAnimationMode re-reads AnimationMode when
    /// IsActive turns true again.
    /// </summary>
    private static void OnAnimationModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (PulseRing)d;
        if (control._ringVisual is null || !control.IsActive)
        {
            return;
        }

        control.ApplyAnimationMode();
    }

    private static void OnShowOuterRingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (PulseRing)d;
        if (control._ringVisual is null)
        {
            return;
        }

        // Active Pulse mode ignores ShowOuterRing (its ring always participates).
        if (control.IsActive && control.AnimationMode == PulseAnimationMode.Pulse)
        {
            return;
        }

        // The ring baseline in Glow, Breathe and static mode depends on ShowOuterRing, so the
        // whole state is rebuilt.
        if (control.IsActive)
        {
            control.ApplyAnimationMode();
        }
        else
        {
            control.ApplyStaticMode();
        }
    }

    private static void OnDriveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (PulseRing)d;
        if (control._ringVisual is null || !control.IsActive)
        {
            return;
        }

        control.ApplyAnimationMode();
    }

    /// <summary>
    /// Feeds each new Level sample into the running animations, only while visible, active and
    /// level-driven.
    /// </summary>
    private static void OnLevelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (PulseRing)d;
        if (control._ringVisual is null)
        {
            return;
        }

        // Nothing starts on a collapsed element; OnVisibilityChanged re-applies the mode with the
        // then-current Level once it is visible again.
        if (control.Visibility == Visibility.Collapsed)
        {
            return;
        }

        if (!control.IsActive || control.Drive != PulseDriveMode.LevelDriven)
        {
            return;
        }

        if (control.AnimationMode == PulseAnimationMode.Pulse)
        {
            // The shot loop re-reads Level on each completion; only the slow idle
            // tick needs to be cut short when a real level arrives.
            if (control._pulseIdleTickRunning && (double)e.NewValue > PulseLevelGate)
            {
                // Idle tick in flight with a real level -- take over now and restart
                // the loop on the level-driven path.
                control._shotGeneration++;
                // The increment makes the idle tick's pending completion stale, so it cannot start
                // a second chain; the new shot reads the fresh level above the gate and starts a
                // full burst at once.
                control.FirePulseShot();
            }
            return;
        }

        // For Glow and Breathe each sample starts a fresh 80ms ease toward the channel's
        // interpolated target, which replaces the previous ease on that property.
        foreach (var channel in GetModeDescriptor(control.AnimationMode).Channels)
        {
            if (channel.TargetsRing && !control.IsRingParticipating())
            {
                continue;
            }

            control.AnimateChannelToLevel(channel, (double)e.NewValue);
        }
    }

    private static void OnPulseColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (PulseRing)d;
        if (control._pulseBrush is null)
        {
            return;
        }

        // The color eases over 0.15s from whatever color the brush shows now, instead of jumping.
        control.AnimateBrushColor(control.PulseColor.ToColorOrDefault(DefaultPulseColor));
    }

    #endregion

    #region Mode Descriptors

    /// <summary>
    /// From and To are scale factors when IsScale is true and opacities otherwise. PingPong runs
    /// From to To and back within one duration; without it the value runs From to To and restarts
    /// at From. In level-driven use From maps to Level 0 and To to Level 1.
    /// </summary>
    private readonly record struct AnimationChannel(bool TargetsRing, bool IsScale, float From, float To, bool PingPong);

    //   Pulse   -- ring: Scale 0.5->2.5 + Opacity 0.8->0; 2.0s, repeating.
    //   Glow    -- dot: Scale 1.0->1.8 (ping-pong);
    //              ring: Opacity 0.16->0.06 (ping-pong); 2.5s, repeating.
    //   Breathe -- dot: Opacity 0.3->1.0 (ping-pong);
    //              ring: Opacity 0.1->0.2 (ping-pong); 2.5s, repeating.
    //   static  -- neither animates; dot full opacity, ring scale 2.5/opacity 0.2
    //              when ShowOuterRing is true.
    private static readonly AnimationChannel[] PulseChannels =
    [
        new AnimationChannel(TargetsRing: true,  IsScale: true,  From: MinRingScale, To: MaxRingScale, PingPong: false),
        new AnimationChannel(TargetsRing: true,  IsScale: false, From: OpacityPulseStart, To: OpacityPulseEnd, PingPong: false)
    ];

    private static readonly AnimationChannel[] GlowChannels =
    [
        new AnimationChannel(TargetsRing: false, IsScale: true,  From: 1.0f, To: DotScaleGlowMax, PingPong: true),
        new AnimationChannel(TargetsRing: true,  IsScale: false, From: RingOpacityGlowMax, To: RingOpacityGlowMin, PingPong: true)
    ];

    private static readonly AnimationChannel[] BreatheChannels =
    [
        new AnimationChannel(TargetsRing: false, IsScale: false, From: DotOpacityBreatheMin, To: DotOpacityBreatheMax, PingPong: true),
        new AnimationChannel(TargetsRing: true,  IsScale: false, From: RingOpacityBreatheMin, To: RingOpacityBreatheMax, PingPong: true)
    ];

    /// <summary>
    /// An unknown mode yields no channels, which ApplyAnimationMode treats as static.
    /// </summary>
    private static (AnimationChannel[] Channels, float DurationSeconds) GetModeDescriptor(PulseAnimationMode mode)
    {
        return mode switch
        {
            PulseAnimationMode.Pulse => (PulseChannels, DurationPulse),
            PulseAnimationMode.Glow => (GlowChannels, DurationGlow),
            PulseAnimationMode.Breathe => (BreatheChannels, DurationBreathe),
            _ => ([], 0f),
        };
    }

    #endregion

    public PulseRing()
    {
        DefaultStyleKey = typeof(PulseRing);

        // InitializeComposition ignores repeat Loaded events because it returns once the container
        // exists.
        Loaded += (s, e) => InitializeComposition();
        // Unloaded can fire during a transient detach while the element is still in
        // the tree; IsLoaded re-checks tree membership so the Visual is not
        // permanently destroyed.
        Unloaded += (s, e) => { if (!IsLoaded) { Cleanup(); } };
        // If the visuals were not built yet, a size change builds them; otherwise it resizes them
        // in place.
        SizeChanged += (s, e) => OnSizeChanged();
        RegisterPropertyChangedCallback(UIElement.VisibilityProperty, OnVisibilityChanged);
    }

    #region Composition Setup

    /// <summary>
    /// Builds the visual tree once, then applies the animated or static state that matches
    /// IsActive.
    /// </summary>
    private void InitializeComposition()
    {
        if (_containerVisual is not null)
        {
            return;
        }

        var size = ResolveSize();
        if (size <= 0)
        {
            return;
        }

        // The control's own visual supplies the compositor, so every visual and brush here belongs
        // to that compositor.
        var compositor = ElementCompositionPreview.GetElementVisual(this).Compositor;

        _containerVisual = compositor.CreateContainerVisual();
        _containerVisual.Size = new Vector2(size, size);

        _pulseBrush = compositor.CreateColorBrush(PulseColor.ToColorOrDefault(DefaultPulseColor));
        _ringVisual = CreateCircleVisual(compositor, size, _pulseBrush);
        _dotVisual = CreateCircleVisual(compositor, size, _pulseBrush);

        // InsertAtTop: later insert paints on top, so the ring renders first and the
        // dot circle draws over it at rest.
        _containerVisual.Children.InsertAtTop(_ringVisual);
        _containerVisual.Children.InsertAtTop(_dotVisual);

        // Hosts the container as a child of the element's visual, so it renders above the
        // control's templated content.
        ElementCompositionPreview.SetElementChildVisual(this, _containerVisual);

        if (IsActive)
        {
            ApplyAnimationMode();
        }
        else
        {
            ApplyStaticMode();
        }
    }

    /// <summary>
    /// For size 20 this makes a 20x20 visual with a radius-10 circle centered at (10,10) and a
    /// scale pivot at (10,10).
    /// </summary>
    private static ShapeVisual CreateCircleVisual(Compositor compositor, float size, CompositionColorBrush brush)
    {
        var visual = compositor.CreateShapeVisual();
        visual.Size = new Vector2(size, size);
        // Center point = half size so Scale grows from the visual's own center, not
        // its top-left corner.
        visual.CenterPoint = new Vector3(size / 2f, size / 2f, 0f);

        var geometry = compositor.CreateEllipseGeometry();
        geometry.Radius = new Vector2(size / 2f, size / 2f);
        geometry.Center = new Vector2(size / 2f, size / 2f);

        var shape = compositor.CreateSpriteShape(geometry);
        shape.FillBrush = brush;
        visual.Shapes.Add(shape);

        return visual;
    }

    /// <summary>
    /// The circles keep tracking the shorter side. Running scale animations multiply the new size,
    /// so they continue unchanged.
    /// </summary>
    private void OnSizeChanged()
    {
        var size = ResolveSize();
        if (size <= 0)
        {
            return;
        }

        if (_containerVisual is null)
        {
            InitializeComposition();
            return;
        }

        _containerVisual.Size = new Vector2(size, size);
        UpdateCircleVisualSize(_ringVisual, size);
        UpdateCircleVisualSize(_dotVisual, size);
    }

    /// <summary>
    /// Changes the existing geometry in place, so the shared brush and running animations stay
    /// attached to the same visual.
    /// </summary>
    private static void UpdateCircleVisualSize(ShapeVisual? visual, float size)
    {
        if (visual is null)
        {
            return;
        }

        visual.Size = new Vector2(size, size);
        visual.CenterPoint = new Vector3(size / 2f, size / 2f, 0f);

        // Only a visual whose first shape is an ellipse sprite is resized, which is what
        // CreateCircleVisual builds.
        if (visual.Shapes.Count > 0 && visual.Shapes[0] is CompositionSpriteShape shape &&
            shape.Geometry is CompositionEllipseGeometry geometry)
        {
            geometry.Radius = new Vector2(size / 2f, size / 2f);
            geometry.Center = new Vector2(size / 2f, size / 2f);
        }
    }

    /// <summary>
    /// Uses the shorter side so the circle fits; a 40x24 control gives 24. NaN or zero sizes fall
    /// back to 8.
    /// </summary>
    private float ResolveSize()
    {
        var width = double.IsNaN(ActualWidth) ? 0d : ActualWidth;
        var height = double.IsNaN(ActualHeight) ? 0d : ActualHeight;
        var size = Math.Min(width, height);
        if (size <= 0)
        {
            size = FallbackSize;
        }

        return (float)size;
    }

    /// <summary>
    /// Showing the control re-applies the mode, which falls back to static when inactive. Hiding it
    /// only stops animations, leaving each property at its current value.
    /// </summary>
    private void OnVisibilityChanged(DependencyObject sender, DependencyProperty dp)
    {
        if (_ringVisual is null)
        {
            return;
        }

        if (Visibility == Visibility.Visible)
        {
            ApplyAnimationMode();
        }
        else
        {
            StopAllAnimations();
        }
    }

    #endregion

    #region Animation Application

    /// <summary>
    /// Order matters: stop everything, set a baseline, then start. The baseline gives level-driven
    /// eases a known starting value.
    /// </summary>
    private void ApplyAnimationMode()
    {
        if (_ringVisual is null)
        {
            return;
        }

        if (Visibility == Visibility.Collapsed)
        {
            return;
        }

        var descriptor = GetModeDescriptor(AnimationMode);
        var channels = descriptor.Channels;
        var durationSeconds = descriptor.DurationSeconds;

        if (!IsActive || channels.Length == 0)
        {
            ApplyStaticMode();
            return;
        }

        // Bumping the shot generation here ends any Pulse shot chain before a new one starts.
        StopAllAnimations();
        ApplyBaseline();

        var levelDriven = Drive == PulseDriveMode.LevelDriven;

        // Level-driven Pulse uses burst chains, not the channel table, so it returns before the
        // loop.
        if (levelDriven && AnimationMode == PulseAnimationMode.Pulse)
        {
            FirePulseShot();
            return;
        }

        foreach (var channel in channels)
        {
            if (channel.TargetsRing && !IsRingParticipating())
            {
                continue;
            }

            if (levelDriven)
            {
                AnimateChannelToLevel(channel, Level);
            }
            else
            {
                StartChannelLoop(channel, durationSeconds);
            }
        }
    }

    /// <summary>
    /// Pulse always uses the ring; the other modes use it only when ShowOuterRing is on.
    /// </summary>
    private bool IsRingParticipating()
    {
        return AnimationMode == PulseAnimationMode.Pulse || ShowOuterRing;
    }

    /// <summary>
    /// In Pulse mode the ring starts small and semi-opaque. In the other modes it sits at full
    /// scale and is hidden with opacity 0 when ShowOuterRing is off.
    /// </summary>
    private void ApplyBaseline()
    {
        _dotVisual!.Scale = Vector3.One;
        _dotVisual.Opacity = 1f;

        if (AnimationMode == PulseAnimationMode.Pulse)
        {
            _ringVisual!.Scale = UniformScale(MinRingScale);
            _ringVisual.Opacity = OpacityPulseStart;
            return;
        }

        _ringVisual!.Scale = UniformScale(MaxRingScale);
        if (!ShowOuterRing)
        {
            _ringVisual.Opacity = 0f;
        }
    }

    /// <summary>
    /// Glow dot scale, for example, reads 1.0 at 0s, 1.8 at 1.25s and 1.0 at 2.5s, then repeats.
    /// Pulse ring scale runs 0.5 to 2.5 over 2s and snaps back to 0.5.
    /// </summary>
    private void StartChannelLoop(AnimationChannel channel, float durationSeconds)
    {
        var visual = channel.TargetsRing ? _ringVisual! : _dotVisual!;
        var compositor = visual.Compositor;

        var duration = TimeSpan.FromSeconds(durationSeconds);

        if (channel.IsScale)
        {
            var animation = compositor.CreateVector3KeyFrameAnimation();
            animation.InsertKeyFrame(0f, UniformScale(channel.From));
            if (channel.PingPong)
            {
                animation.InsertKeyFrame(0.5f, UniformScale(channel.To));
                animation.InsertKeyFrame(1f, UniformScale(channel.From));
            }
            else
            {
                animation.InsertKeyFrame(1f, UniformScale(channel.To));
            }
            animation.Duration = duration;
            animation.IterationBehavior = AnimationIterationBehavior.Forever;
            visual.StartAnimation("Scale", animation);
            return;
        }

        var scalar = compositor.CreateScalarKeyFrameAnimation();
        scalar.InsertKeyFrame(0f, channel.From);
        if (channel.PingPong)
        {
            scalar.InsertKeyFrame(0.5f, channel.To);
            scalar.InsertKeyFrame(1f, channel.From);
        }
        else
        {
            scalar.InsertKeyFrame(1f, channel.To);
        }
        scalar.Duration = duration;
        scalar.IterationBehavior = AnimationIterationBehavior.Forever;
        visual.StartAnimation("Opacity", scalar);
    }

    /// <summary>
    /// A single keyframe at 1 makes the composition engine start from the property's current value.
    /// A Breathe dot at Level 0.5 eases to 0.3 + 0.7 × 0.5 = 0.65 over 80ms.
    /// </summary>
    private void AnimateChannelToLevel(AnimationChannel channel, double level)
    {
        var visual = channel.TargetsRing ? _ringVisual! : _dotVisual!;
        var compositor = visual.Compositor;
        var target = Lerp(channel.From, channel.To, (float)Math.Clamp(level, 0d, 1d));

        // Control points (0,0) and (0.2,1) give an ease-out curve: most of the change happens
        // early and the rest settles.
        _levelEasing ??= compositor.CreateCubicBezierEasingFunction(new Vector2(0f, 0f), new Vector2(0.2f, 1f));

        if (channel.IsScale)
        {
            var animation = compositor.CreateVector3KeyFrameAnimation();
            animation.InsertKeyFrame(1f, UniformScale(target), _levelEasing);
            animation.Duration = TimeSpan.FromSeconds(LevelTrackSeconds);
            visual.StartAnimation("Scale", animation);
            return;
        }

        var scalar = compositor.CreateScalarKeyFrameAnimation();
        scalar.InsertKeyFrame(1f, target, _levelEasing);
        scalar.Duration = TimeSpan.FromSeconds(LevelTrackSeconds);
        visual.StartAnimation("Opacity", scalar);
    }

    /// <summary>
    /// Each call starts one burst, with ring scale and opacity animated together, inside a scoped
    /// batch. The batch's completion calls this method again and re-reads Level, so the chain runs
    /// until the generation changes. Level 0.52 gives a factor of (0.52 − 0.04) / 0.96 = 0.5, a
    /// 0.8s shot and a peak scale of 2.15. Level 0.02 gives a 2.4s idle tick to scale 1.4 from
    /// opacity 0.25.
    /// </summary>
    private void FirePulseShot()
    {
        if (_ringVisual is null)
        {
            return;
        }

        var scaledLevel = (float)Math.Clamp(Level, 0d, 1d);

        // At/below the gate the shot becomes a slow, shallow idle tick; the next real
        // level sample (OnLevelChanged) restarts the full shot loop.
        var isIdlePulse = scaledLevel <= PulseLevelGate;
        // Read by OnLevelChanged to decide whether a real sample must cut this slow tick short.
        _pulseIdleTickRunning = isIdlePulse;
        float shotSeconds, maxScale, shotOpacityStart;
        if (isIdlePulse)
        {
            shotSeconds = PulseIdleTickSeconds;
            maxScale = PulseIdleBurstScale;
            shotOpacityStart = PulseIdleOpacityStart;
        }
        else
        {
            // Factor over the range above the gate: louder levels give shorter,
            // larger shots.
            var pulseFactor = (scaledLevel - PulseLevelGate) / (1f - PulseLevelGate);
            shotSeconds = Lerp(PulseShotMaxSeconds, PulseShotMinSeconds, pulseFactor);
            maxScale = Lerp(PulseBurstMinScale, MaxRingScale, pulseFactor);
            shotOpacityStart = OpacityPulseStart;
        }

        // Captured before the new batch starts -- a stale completion that lands after
        // StopAllAnimations() bumps the generation must never spawn a parallel shot
        // chain of its own.
        var generation = _shotGeneration;
        var compositor = _ringVisual.Compositor;
        // The batch gathers the animations started until End, and Completed fires after both have
        // finished.
        var batch = compositor.CreateScopedBatch(CompositionBatchTypes.Animation);

        var scale = compositor.CreateVector3KeyFrameAnimation();
        // Each shot restarts from scale 0.5, so consecutive bursts always grow outward from the
        // dot.
        scale.InsertKeyFrame(0f, UniformScale(MinRingScale));
        scale.InsertKeyFrame(1f, UniformScale(maxScale));
        scale.Duration = TimeSpan.FromSeconds(shotSeconds);
        _ringVisual.StartAnimation("Scale", scale);

        var opacity = compositor.CreateScalarKeyFrameAnimation();
        opacity.InsertKeyFrame(0f, shotOpacityStart);
        opacity.InsertKeyFrame(1f, OpacityPulseEnd);
        opacity.Duration = TimeSpan.FromSeconds(shotSeconds);
        _ringVisual.StartAnimation("Opacity", opacity);

        batch.Completed += (sender, _) =>
        {
            (sender as CompositionScopedBatch)?.Dispose();
            // A changed generation means StopAllAnimations or a level takeover ran in the
            // meantime, so this chain ends here.
            if (generation != _shotGeneration)
            {
                return;
            }

            FirePulseShot();
        };
        batch.End();
    }

    /// <summary>
    /// A single end keyframe makes the transition start from the brush's current, possibly
    /// mid-animation, color.
    /// </summary>
    private void AnimateBrushColor(Color color)
    {
        var animation = _pulseBrush!.Compositor.CreateColorKeyFrameAnimation();
        animation.InsertKeyFrame(1f, color);
        animation.Duration = TimeSpan.FromSeconds(ColorTransitionSeconds);
        _pulseBrush.StartAnimation("Color", animation);
    }

    /// <summary>
    /// Z stays at 1 so only the 2D size changes.
    /// </summary>
    private static Vector3 UniformScale(float scale) => new Vector3(scale, scale, 1f);

    private static float Lerp(float from, float to, float amount)
    {
        return from + (to - from) * amount;
    }

    #endregion

    #region Animations & Resources

    /// <summary>
    /// Stops everything and sets fixed values: a full dot, plus a faint 2.5x ring or a hidden ring
    /// at scale 1.
    /// </summary>
    private void ApplyStaticMode()
    {
        if (_ringVisual is null)
        {
            return;
        }

        StopAllAnimations();

        _dotVisual!.Scale = Vector3.One;
        _dotVisual.Opacity = 1f;

        if (ShowOuterRing)
        {
            _ringVisual.Scale = UniformScale(MaxRingScale);
            _ringVisual.Opacity = StaticRingOpacity;
        }
        else
        {
            _ringVisual.Scale = Vector3.One;
            _ringVisual.Opacity = 0f;
        }
    }

    /// <summary>
    /// The generation bump invalidates any pending shot completion, and clearing the idle flag
    /// stops OnLevelChanged from restarting a chain.
    /// </summary>
    private void StopAllAnimations()
    {
        _shotGeneration++;
        _pulseIdleTickRunning = false;

        if (_ringVisual is not null)
        {
            _ringVisual.StopAnimation("Scale");
            _ringVisual.StopAnimation("Opacity");
        }
        if (_dotVisual is not null)
        {
            _dotVisual.StopAnimation("Scale");
            _dotVisual.StopAnimation("Opacity");
        }
    }

    /// <summary>
    /// Stops first so no later shot completion touches the visuals. Because every field is nulled,
    /// a later Loaded rebuilds the whole tree.
    /// </summary>
    private void Cleanup()
    {
        StopAllAnimations();

        _ringVisual?.Dispose();
        _ringVisual = null;

        _dotVisual?.Dispose();
        _dotVisual = null;

        _containerVisual?.Dispose();
        _containerVisual = null;

        _pulseBrush?.Dispose();
        _pulseBrush = null;

        _levelEasing?.Dispose();
        _levelEasing = null;
    }

    #endregion
}
