/*
 * Extends Button with hover brushes, a choice of pressed animation, and an optional drop shadow
 * drawn through a template Rectangle. Pointer, keyboard and IsEnabled events drive visual states
 * named "Hovered"/"HoverNormal" and "PressNormal", "Pressed_Scale"/"Pressed_Opacity" and
 * "Disabled", which the control template has to define. The shadow settings are forwarded to one
 * ElementDropShadow created in the constructor, and their change callbacks push new values into
 * it. The template's content presenter receives a local Foreground while the pointer hovers.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using XWinUI.Media;

namespace XWinUI.Controls;

/// <summary>
/// Both template parts are optional; code that uses them checks for null first.
/// </summary>
[TemplatePart(Name = PartShadowCaster, Type = typeof(Rectangle))]
[TemplatePart(Name = PartContent, Type = typeof(ContentPresenter))]
public class XButton : Button
{
    public static readonly DependencyProperty HoverBackgroundProperty =
        DependencyProperty.Register(nameof(HoverBackground), typeof(Brush), typeof(XButton),
            new PropertyMetadata(null));

    public static readonly DependencyProperty HoverBorderBrushProperty =
        DependencyProperty.Register(nameof(HoverBorderBrush), typeof(Brush), typeof(XButton),
            new PropertyMetadata(null));

    public static readonly DependencyProperty HoverForegroundProperty =
        DependencyProperty.Register(nameof(HoverForeground), typeof(Brush), typeof(XButton),
            new PropertyMetadata(null));

    public static readonly DependencyProperty AnimationModeProperty =
        DependencyProperty.Register(nameof(AnimationMode), typeof(ButtonAnimationMode), typeof(XButton),
            new PropertyMetadata(ButtonAnimationMode.ScaleEffect));

    public static readonly DependencyProperty IsShadowEnabledProperty =
        DependencyProperty.Register(nameof(IsShadowEnabled), typeof(bool), typeof(XButton),
            new PropertyMetadata(false, OnIsShadowEnabledChanged));

    public static readonly DependencyProperty ShadowBlurProperty =
        DependencyProperty.Register(nameof(ShadowBlur), typeof(double), typeof(XButton),
            new PropertyMetadata(5.0, OnShadowBlurChanged));

    public static readonly DependencyProperty ShadowOpacityProperty =
        DependencyProperty.Register(nameof(ShadowOpacity), typeof(double), typeof(XButton),
            new PropertyMetadata(0.2, OnShadowOpacityChanged));

    public static readonly DependencyProperty ShadowOffsetProperty =
        DependencyProperty.Register(nameof(ShadowOffset), typeof(string), typeof(XButton),
            new PropertyMetadata("0,1,0", OnShadowOffsetChanged));

    /// <summary>
    /// This has no change callback. OnApplyTemplate and CornerRadius changes overwrite it with
    /// CornerRadius.TopLeft, so it follows only the top-left corner.
    /// </summary>
    public static readonly DependencyProperty ShadowCornerRadiusProperty =
        DependencyProperty.Register(nameof(ShadowCornerRadius), typeof(double), typeof(XButton),
            new PropertyMetadata(0.0));

    private const string PartShadowCaster = "ShadowCaster";
    private const string PartContent = "ContentControl";

    /// <summary>
    /// Set by a left-button press. It stays true when the pointer leaves, so re-entering restores
    /// the pressed look. Release, capture loss or disabling clears it.
    /// </summary>
    private bool _isPressed;
    private readonly ElementDropShadow _shadow;
    private Rectangle? _shadowCaster;
    private ContentPresenter? _contentPart;
    /// <summary>
    /// Records that the content presenter's Foreground was set by ApplyHoverForeground, so
    /// ClearValue runs only to undo that assignment.
    /// </summary>
    private bool _hoverForegroundApplied;
    /// <summary>
    /// Holds the last hover state so ApplyHoverForeground can decide between applying the hover
    /// brush and clearing it.
    /// </summary>
    private bool _isHovered;

    public Brush HoverBackground
    {
        get => (Brush)GetValue(HoverBackgroundProperty);
        set => SetValue(HoverBackgroundProperty, value);
    }

    public Brush HoverBorderBrush
    {
        get => (Brush)GetValue(HoverBorderBrushProperty);
        set => SetValue(HoverBorderBrushProperty, value);
    }

    public Brush HoverForeground
    {
        get => (Brush)GetValue(HoverForegroundProperty);
        set => SetValue(HoverForegroundProperty, value);
    }

    public ButtonAnimationMode AnimationMode
    {
        get => (ButtonAnimationMode)GetValue(AnimationModeProperty);
        set => SetValue(AnimationModeProperty, value);
    }

    public bool IsShadowEnabled
    {
        get => (bool)GetValue(IsShadowEnabledProperty);
        set => SetValue(IsShadowEnabledProperty, value);
    }

    public double ShadowBlur
    {
        get => (double)GetValue(ShadowBlurProperty);
        set => SetValue(ShadowBlurProperty, value);
    }

    public double ShadowOpacity
    {
        get => (double)GetValue(ShadowOpacityProperty);
        set => SetValue(ShadowOpacityProperty, value);
    }

    public string? ShadowOffset
    {
        get => (string?)GetValue(ShadowOffsetProperty);
        set => SetValue(ShadowOffsetProperty, value);
    }

    public double ShadowCornerRadius
    {
        get => (double)GetValue(ShadowCornerRadiusProperty);
        set => SetValue(ShadowCornerRadiusProperty, value);
    }

    public XButton()
    {
        DefaultStyleKey = typeof(XButton);

        // No property has been set yet, so the shadow starts from the registered defaults: blur 5,
        // opacity 0.2, offset "0,1,0". Later changes arrive through the property callbacks.
        _shadow = new ElementDropShadow((float)ShadowBlur, (float)ShadowOpacity, ElementDropShadow.ParseOffset(ShadowOffset));

        // CornerRadius belongs to Control and has no callback on this class, so a registered
        // callback keeps ShadowCornerRadius and the shadow mask in step with it.
        RegisterPropertyChangedCallback(CornerRadiusProperty, OnCornerRadiusChanged);
        IsEnabledChanged += OnIsEnabledChangedHandler;
    }

    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        _shadowCaster = GetTemplateChild(PartShadowCaster) as Rectangle;
        _contentPart = GetTemplateChild(PartContent) as ContentPresenter;

        // The template can be applied after CornerRadius is already set, so the shadow radius is
        // synced here as well as in the change callback.
        ShadowCornerRadius = CornerRadius.TopLeft;

        if (_shadowCaster != null)
            _shadow.AttachTo(_shadowCaster);

        // Applies IsShadowEnabled to a newly fetched caster, since earlier changes had no part to
        // act on.
        ApplyShadowState();
    }

    private void ApplyShadowState()
    {
        if (_shadowCaster == null)
            return;

        // The shadow is turned on or off only by collapsing the caster Rectangle; the
        // ElementDropShadow keeps its settings.
        _shadowCaster.Visibility = IsShadowEnabled ? Visibility.Visible : Visibility.Collapsed;
    }

    private static void OnIsShadowEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is XButton button)
            button.ApplyShadowState();
    }

    private static void OnShadowBlurChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is XButton button)
            button._shadow.BlurRadius = (float)(double)e.NewValue;
    }

    private static void OnShadowOpacityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is XButton button)
            button._shadow.Opacity = (float)(double)e.NewValue;
    }

    private static void OnShadowOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is XButton button)
            button._shadow.Offset = ElementDropShadow.ParseOffset(e.NewValue?.ToString());
    }

    private void OnCornerRadiusChanged(DependencyObject sender, DependencyProperty dp)
    {
        ShadowCornerRadius = CornerRadius.TopLeft;
        _shadow.RefreshMask();
    }

    private void OnIsEnabledChangedHandler(object sender, DependencyPropertyChangedEventArgs e)
    {
        // On disable, pressed, cursor and hover state are reset without transitions, and then the
        // "Disabled" state is shown. Re-enabling only returns to "PressNormal"; hover comes back
        // on the next pointer entry.
        if (!(bool)e.NewValue)
        {
            _isPressed = false;
            ProtectedCursor = null;
            SetHoverState(false, false);
            SetPressState("Disabled", false);
        }
        else
        {
            SetPressState("PressNormal", true);
        }
    }

    protected override void OnPointerEntered(Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        base.OnPointerEntered(e);
        if (!IsEnabled)
            return;

        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);
        SetHoverState(true);

        // A press that began here and left the button while still held shows the pressed state
        // again on re-entry.
        if (_isPressed)
            SetPressState(PressedStateName, true);
    }

    protected override void OnPointerExited(Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        base.OnPointerExited(e);
        if (!IsEnabled)
            return;

        ProtectedCursor = null;
        SetHoverState(false);
        // _isPressed is kept, so only the visuals reset while the pointer is outside.
        SetPressState("PressNormal", true);
    }

    protected override void OnPointerPressed(Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!IsEnabled)
            return;

        var point = e.GetCurrentPoint(this);
        // Only the left button starts the pressed state; other buttons leave the visuals as they
        // are.
        if (point.Properties.IsLeftButtonPressed)
        {
            _isPressed = true;
            SetPressState(PressedStateName, true);
        }
    }

    protected override void OnPointerReleased(Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!IsEnabled)
            return;

        _isPressed = false;
        // The pointer can be released outside the button after dragging away, so hover follows the
        // release position instead of being assumed.
        SetHoverState(IsPointerInsideBounds(e));
        SetPressState("PressNormal", true);
    }

    protected override void OnPointerCaptureLost(Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        if (!IsEnabled)
            return;

        // With capture lost, no release will arrive, so every interaction state is reset here.
        _isPressed = false;
        SetHoverState(false);
        SetPressState("PressNormal", true);
    }

    protected override void OnKeyDown(Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        base.OnKeyDown(e);
        // Keyboard activation changes only the visual state and leaves _isPressed alone. Pointer
        // exit and re-entry therefore do not depend on key presses.
        if (IsEnabled && e.Key is VirtualKey.Enter or VirtualKey.Space)
            SetPressState(PressedStateName);
    }

    protected override void OnKeyUp(Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        base.OnKeyUp(e);
        if (IsEnabled && e.Key is VirtualKey.Enter or VirtualKey.Space)
            SetPressState("PressNormal");
    }

    private void SetHoverState(bool hovered, bool useTransitions = true)
    {
        _isHovered = hovered;
        VisualStateManager.GoToState(this, hovered ? "Hovered" : "HoverNormal",
            useTransitions);
        // Runs on every hover change, so the content brush tracks the visual state.
        ApplyHoverForeground();
    }

    private void SetPressState(string state, bool useTransitions = true) =>
        VisualStateManager.GoToState(this, state, useTransitions);

    /// <summary>
    /// ScaleEffect and any other mode besides OpacityEffect use the scale animation.
    /// </summary>
    private string PressedStateName => AnimationMode == ButtonAnimationMode.OpacityEffect
        ? "Pressed_Opacity"
        : "Pressed_Scale";

    /// <summary>
    /// 作用到按钮的 ContentPresenter（而非根 Button），
    /// 所以本地赋值不会被 Storyboard 恢复到 Rest 时的值。
    /// 想恢复到默认时用 ClearValue，让 Foreground 重新继承主题资源。
    /// </summary>
    private void ApplyHoverForeground()
    {
        if (_contentPart == null)
            return;

        // With no HoverForeground set, hovering changes nothing, and a Foreground the content
        // already has is left as it is.
        if (_isHovered && HoverForeground != null)
        {
            _contentPart.Foreground = HoverForeground;
            _hoverForegroundApplied = true;
        }
        else if (_hoverForegroundApplied)
        {
            _contentPart.ClearValue(ContentPresenter.ForegroundProperty);
            _hoverForegroundApplied = false;
        }
    }

    private bool IsPointerInsideBounds(Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(this).Position;
        // Uses coordinates relative to this button and counts the edges as inside; for example, a
        // 100-wide button accepts X from 0 to 100.
        return point.X >= 0 && point.X <= ActualWidth && point.Y >= 0 && point.Y <= ActualHeight;
    }
}
