/*
 * A card control whose effective background, border and foreground brushes are published through
 * the read-only StateBackground, StateBorderBrush and StateForeground properties.
 * ResolveStateBrushes recomputes them whenever selection, hover or any source brush changes.
 * Pointer handlers track hover and a left-button press; they dim Opacity while pressed when
 * feedback is enabled and restore it afterwards. A tap runs Command if it can execute. A single
 * ElementDropShadow is created in the constructor, attached to the ShadowCaster template part once
 * the template is applied, and kept in step with the shadow properties through change callbacks.
 */
using System.Windows.Input;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using XWinUI.Media;
using Rectangle = Microsoft.UI.Xaml.Shapes.Rectangle;

namespace XWinUI.Controls;

/// <summary>
/// A card control with hover/pressed feedback and IsSelected state interaction.
/// <para>When IsSelected is true: SelectedBackground/Border/Foreground are applied.</para>
/// <para>Else if hovering: HoverBackground/HoverBorderBrush/HoverForeground are applied.</para>
/// <para>Else: the standard Background/BorderBrush/Foreground are applied.</para>
/// </summary>
[TemplatePart(Name = PartShadowCaster, Type = typeof(Rectangle))]
public class Card : ContentControl
{
	/// <summary>
	/// Template part looked up in OnApplyTemplate; if the template has no Rectangle by this name,
	/// the shadow is never attached and IsShadowEnabled changes nothing.
	/// </summary>
	private const string PartShadowCaster = "ShadowCaster";

	// Dependency properties

	public static readonly DependencyProperty HoverBackgroundProperty =
		DependencyProperty.Register(nameof(HoverBackground), typeof(Brush), typeof(Card),
			new PropertyMetadata(null, OnStateBrushChanged));

	public static readonly DependencyProperty HoverBorderBrushProperty =
		DependencyProperty.Register(nameof(HoverBorderBrush), typeof(Brush), typeof(Card),
			new PropertyMetadata(null, OnStateBrushChanged));

	public static readonly DependencyProperty HoverForegroundProperty =
		DependencyProperty.Register(nameof(HoverForeground), typeof(Brush), typeof(Card),
			new PropertyMetadata(null, OnStateBrushChanged));

	/// <summary>
	/// No static callback here; the constructor registers an instance callback that re-resolves the
	/// state brushes when this changes.
	/// </summary>
	public static readonly DependencyProperty IsSelectedProperty =
		DependencyProperty.Register(nameof(IsSelected), typeof(bool), typeof(Card),
			new PropertyMetadata(false));

	public static readonly DependencyProperty SelectedBackgroundProperty =
		DependencyProperty.Register(nameof(SelectedBackground), typeof(Brush), typeof(Card),
			new PropertyMetadata(null, OnStateBrushChanged));

	public static readonly DependencyProperty SelectedBorderBrushProperty =
		DependencyProperty.Register(nameof(SelectedBorderBrush), typeof(Brush), typeof(Card),
			new PropertyMetadata(null, OnStateBrushChanged));

	public static readonly DependencyProperty SelectedForegroundProperty =
		DependencyProperty.Register(nameof(SelectedForeground), typeof(Brush), typeof(Card),
			new PropertyMetadata(null, OnStateBrushChanged));

	/// <summary>
	/// Stored only; nothing in this class reads it.
	/// </summary>
	public static readonly DependencyProperty CardStrokeDashArrayProperty =
		DependencyProperty.Register(nameof(CardStrokeDashArray), typeof(DoubleCollection), typeof(Card), new PropertyMetadata(null));

	/// <summary>
	/// Stored only; no code in this class reads or applies it.
	/// </summary>
	public static readonly DependencyProperty IsContentHitTestVisibleProperty =
		DependencyProperty.Register(nameof(IsContentHitTestVisible), typeof(bool), typeof(Card),
			new PropertyMetadata(false));

	public static readonly DependencyProperty IsShadowEnabledProperty =
		DependencyProperty.Register(nameof(IsShadowEnabled), typeof(bool), typeof(Card),
			new PropertyMetadata(true, OnIsShadowEnabledChanged));

	public static readonly DependencyProperty ShadowBlurProperty =
		DependencyProperty.Register(nameof(ShadowBlur), typeof(double), typeof(Card),
			new PropertyMetadata(5.0, OnShadowBlurChanged));

	public static readonly DependencyProperty ShadowOpacityProperty =
		DependencyProperty.Register(nameof(ShadowOpacity), typeof(double), typeof(Card),
			new PropertyMetadata(0.25, OnShadowOpacityChanged));

	/// <summary>
	/// Parsed by ElementDropShadow.ParseOffset both when the shadow is created and on every change.
	/// </summary>
	public static readonly DependencyProperty ShadowOffsetProperty =
		DependencyProperty.Register(nameof(ShadowOffset), typeof(string), typeof(Card),
			new PropertyMetadata("0,2,0", OnShadowOffsetChanged));

	/// <summary>
	/// Turning this off while the card is dimmed restores the saved opacity at once, through the
	/// change callback.
	/// </summary>
	public static readonly DependencyProperty IsClickFeedbackEnabledProperty =
		DependencyProperty.Register(nameof(IsClickFeedbackEnabled), typeof(bool), typeof(Card),
			new PropertyMetadata(false, OnIsClickFeedbackEnabledChanged));

	public static readonly DependencyProperty CommandProperty =
		DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(Card),
			new PropertyMetadata(null));

	public static readonly DependencyProperty CommandParameterProperty =
		DependencyProperty.Register(nameof(CommandParameter), typeof(object), typeof(Card),
			new PropertyMetadata(null));

	/// <summary>
	/// Mirror of BorderThickness.Left, written by OnBorderThicknessChanged; setting it directly
	/// does not change BorderThickness.
	/// </summary>
	public static readonly DependencyProperty BorderThicknessValueProperty =
		DependencyProperty.Register(nameof(BorderThicknessValue), typeof(double), typeof(Card),
			new PropertyMetadata(0.0));

	/// <summary>
	/// Mirror of CornerRadius.TopLeft, written by OnCornerRadiusChanged; setting it directly does
	/// not change CornerRadius.
	/// </summary>
	public static readonly DependencyProperty CornerRadiusValueProperty =
		DependencyProperty.Register(nameof(CornerRadiusValue), typeof(double), typeof(Card),
			new PropertyMetadata(0.0));

	/// <summary>
	/// Output of ResolveStateBrushes; the private setter means only that method writes the three
	/// State brushes.
	/// </summary>
	public static readonly DependencyProperty StateBackgroundProperty =
		DependencyProperty.Register(nameof(StateBackground), typeof(Brush), typeof(Card),
			new PropertyMetadata(null));

	public static readonly DependencyProperty StateBorderBrushProperty =
		DependencyProperty.Register(nameof(StateBorderBrush), typeof(Brush), typeof(Card),
			new PropertyMetadata(null));

	public static readonly DependencyProperty StateForegroundProperty =
		DependencyProperty.Register(nameof(StateForeground), typeof(Brush), typeof(Card),
			new PropertyMetadata(null));

	// Hover/selection state brushes

	public Brush? HoverBackground
	{
		get => (Brush?)GetValue(HoverBackgroundProperty);
		set => SetValue(HoverBackgroundProperty, value);
	}

	public Brush? HoverBorderBrush
	{
		get => (Brush?)GetValue(HoverBorderBrushProperty);
		set => SetValue(HoverBorderBrushProperty, value);
	}

	public Brush? HoverForeground
	{
		get => (Brush?)GetValue(HoverForegroundProperty);
		set => SetValue(HoverForegroundProperty, value);
	}

	/// <summary>Gets or sets whether the card is in selected state.</summary>
	public bool IsSelected
	{
		get => (bool)GetValue(IsSelectedProperty);
		set => SetValue(IsSelectedProperty, value);
	}

	public Brush? SelectedBackground
	{
		get => (Brush?)GetValue(SelectedBackgroundProperty);
		set => SetValue(SelectedBackgroundProperty, value);
	}

	public Brush? SelectedBorderBrush
	{
		get => (Brush?)GetValue(SelectedBorderBrushProperty);
		set => SetValue(SelectedBorderBrushProperty, value);
	}

	public Brush? SelectedForeground
	{
		get => (Brush?)GetValue(SelectedForegroundProperty);
		set => SetValue(SelectedForegroundProperty, value);
	}

	/// <summary>Gets or sets the dash pattern applied to the card border stroke.</summary>
	public DoubleCollection? CardStrokeDashArray
	{
		get => (DoubleCollection?)GetValue(CardStrokeDashArrayProperty);
		set => SetValue(CardStrokeDashArrayProperty, value);
	}

	/// <summary>Gets or sets whether card content receives pointer hit testing.</summary>
	public bool IsContentHitTestVisible
	{
		get => (bool)GetValue(IsContentHitTestVisibleProperty);
		set => SetValue(IsContentHitTestVisibleProperty, value);
	}

	/// <summary>Gets or sets whether the drop shadow is enabled.</summary>
	public bool IsShadowEnabled
	{
		get => (bool)GetValue(IsShadowEnabledProperty);
		set => SetValue(IsShadowEnabledProperty, value);
	}

	/// <summary>Gets or sets the drop shadow blur radius.</summary>
	public double ShadowBlur
	{
		get => (double)GetValue(ShadowBlurProperty);
		set => SetValue(ShadowBlurProperty, value);
	}

	/// <summary>Gets or sets the drop shadow opacity.</summary>
	public double ShadowOpacity
	{
		get => (double)GetValue(ShadowOpacityProperty);
		set => SetValue(ShadowOpacityProperty, value);
	}

	/// <summary>Gets or sets the drop shadow offset as "x,y,z".</summary>
	public string ShadowOffset
	{
		get => (string)GetValue(ShadowOffsetProperty);
		set => SetValue(ShadowOffsetProperty, value);
	}

	/// <summary>Gets or sets whether press opacity feedback is enabled (default false).</summary>
	public bool IsClickFeedbackEnabled
	{
		get => (bool)GetValue(IsClickFeedbackEnabledProperty);
		set => SetValue(IsClickFeedbackEnabledProperty, value);
	}

	/// <summary>Gets or sets the command to invoke when the card is tapped.</summary>
	public ICommand? Command
	{
		get => (ICommand?)GetValue(CommandProperty);
		set => SetValue(CommandProperty, value);
	}

	/// <summary>Gets or sets the parameter passed to the command.</summary>
	public object? CommandParameter
	{
		get => GetValue(CommandParameterProperty);
		set => SetValue(CommandParameterProperty, value);
	}

	public double BorderThicknessValue
	{
		get => (double)GetValue(BorderThicknessValueProperty);
		set => SetValue(BorderThicknessValueProperty, value);
	}

	public double CornerRadiusValue
	{
		get => (double)GetValue(CornerRadiusValueProperty);
		set => SetValue(CornerRadiusValueProperty, value);
	}

	/// <summary>Gets the active background brush.</summary>
	public Brush? StateBackground
	{
		get => (Brush?)GetValue(StateBackgroundProperty);
		private set => SetValue(StateBackgroundProperty, value);
	}

	/// <summary>Gets the active border brush.</summary>
	public Brush? StateBorderBrush
	{
		get => (Brush?)GetValue(StateBorderBrushProperty);
		private set => SetValue(StateBorderBrushProperty, value);
	}

	/// <summary>Gets the active foreground brush.</summary>
	public Brush? StateForeground
	{
		get => (Brush?)GetValue(StateForegroundProperty);
		private set => SetValue(StateForegroundProperty, value);
	}

	/// <summary>
	/// One shadow per card for its whole life; each template application attaches it to the newly
	/// found caster rectangle.
	/// </summary>
	private readonly ElementDropShadow _shadow;
	private Rectangle? _shadowCaster;

	/// <summary>
	/// Hover flag read by ResolveStateBrushes to choose the hover brushes when the card is not
	/// selected.
	/// </summary>
	private bool _isPointerOver;
	/// <summary>
	/// True from a left-button press until release or capture loss; exiting the card does not clear
	/// it, so re-entering re-dims the card.
	/// </summary>
	private bool _isPressed;
	/// <summary>
	/// Guards against capturing the dimmed value as the original. Example: press, exit, enter would
	/// otherwise store 0.5 and never restore the real opacity.
	/// </summary>
	private bool _feedbackApplied;
	private double _opacityBeforePress;

	/// <summary>
	/// Absolute opacity, not a factor. A card at 0.8 drops to 0.5 when pressed and returns to 0.8
	/// afterwards.
	/// </summary>
	private const double PressedOpacity = 0.5;

	public Card()
	{
		DefaultStyleKey = typeof(Card);
		// Built from the property values at construction; later changes reach the shadow only
		// through the shadow property callbacks.
		_shadow = new ElementDropShadow((float)ShadowBlur, (float)ShadowOpacity, ElementDropShadow.ParseOffset(ShadowOffset));
		// Background, BorderBrush, Foreground, BorderThickness and CornerRadius belong to base
		// classes, so their changes are observed with per-instance callbacks rather than metadata.
		// The mirrors update only when a change is reported.
		RegisterPropertyChangedCallback(BorderThicknessProperty, OnBorderThicknessChanged);
		RegisterPropertyChangedCallback(CornerRadiusProperty, OnCornerRadiusChanged);
		RegisterPropertyChangedCallback(IsSelectedProperty, OnIsSelectedChanged);
		RegisterPropertyChangedCallback(BackgroundProperty, OnRestingBrushChanged);
		RegisterPropertyChangedCallback(BorderBrushProperty, OnRestingBrushChanged);
		RegisterPropertyChangedCallback(ForegroundProperty, OnRestingBrushChanged);
	}

	/// <inheritdoc />
	protected override void OnApplyTemplate()
	{
		base.OnApplyTemplate();
		// The as cast yields null both when the part is missing and when it is not a Rectangle.
		_shadowCaster = GetTemplateChild(PartShadowCaster) as Rectangle;
		if (_shadowCaster != null)
		{
			_shadow.AttachTo(_shadowCaster);
		}
		// Called after attaching, so the caster's visibility matches IsShadowEnabled. Brushes are
		// resolved again because they may have been set before a template existed.
		ApplyShadowState();
		ResolveStateBrushes();
	}

	protected override void OnPointerEntered(PointerRoutedEventArgs e)
	{
		base.OnPointerEntered(e);
		// Hand cursor when clickable
		if (Command != null)
		{
			// The hand cursor is chosen only if Command is non-null at entry time; exiting always
			// resets the cursor.
			ProtectedCursor = InputSystemCursor.Create(global::Microsoft.UI.Input.InputSystemCursorShape.Hand);
		}
		_isPointerOver = true;
		// If already pressed, apply feedback on transition to hover
		if (_isPressed)
		{
			// Covers a press that began earlier and is still held when the pointer comes back over
			// the card.
			ApplyPressFeedback();
		}
		ResolveStateBrushes();
	}

	protected override void OnPointerExited(PointerRoutedEventArgs e)
	{
		base.OnPointerExited(e);
		ProtectedCursor = null;
		_isPointerOver = false;
		// Restores opacity but keeps _isPressed, so a held press re-applies feedback on re-entry.
		RemovePressFeedback();
		ResolveStateBrushes();
	}

	protected override void OnPointerPressed(PointerRoutedEventArgs e)
	{
		base.OnPointerPressed(e);
		// Only respond to the left mouse button
		if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
		{
			_isPressed = true;
			ApplyPressFeedback();
		}
	}

	protected override void OnPointerReleased(PointerRoutedEventArgs e)
	{
		base.OnPointerReleased(e);
		// Cleared on any release, whichever button started it.
		_isPressed = false;
		RemovePressFeedback();
	}

	protected override void OnPointerCaptureLost(PointerRoutedEventArgs e)
	{
		base.OnPointerCaptureLost(e);
		_isPressed = false;
		RemovePressFeedback();
	}

	// Click

	protected override void OnTapped(TappedRoutedEventArgs e)
	{
		base.OnTapped(e);

		// The comparison with true treats a null Command the same as CanExecute returning false.
		if (Command?.CanExecute(CommandParameter) == true)
		{
			Command.Execute(CommandParameter);
		}
	}

	// Opacity feedback

	private void ApplyPressFeedback()
	{
		if (!IsClickFeedbackEnabled) return;
		// Second calls are ignored so the saved opacity is always the pre-press value.
		if (_feedbackApplied) return;
		_opacityBeforePress = Opacity;
		Opacity = PressedOpacity;
		_feedbackApplied = true;
	}

	private void RemovePressFeedback()
	{
		// No-op when nothing was dimmed, so stray releases or exits never overwrite Opacity.
		if (!_feedbackApplied) return;
		Opacity = _opacityBeforePress;
		_feedbackApplied = false;
	}

	// Property callbacks

	private void OnBorderThicknessChanged(DependencyObject sender, DependencyProperty dp)
	{
		// Only the left edge is mirrored. A thickness of (2,4,2,4) gives BorderThicknessValue 2.
		BorderThicknessValue = BorderThickness.Left;
	}

	private void OnCornerRadiusChanged(DependencyObject sender, DependencyProperty dp)
	{
		// Only the top-left corner is mirrored, and the shadow is asked to refresh its mask for
		// the new radius.
		CornerRadiusValue = CornerRadius.TopLeft;
		_shadow.RefreshMask();
	}

	private void OnIsSelectedChanged(DependencyObject sender, DependencyProperty dp)
	{
		ResolveStateBrushes();
	}

	private void OnRestingBrushChanged(DependencyObject sender, DependencyProperty dp)
	{
		ResolveStateBrushes();
	}

	private static void OnStateBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		// The type check makes the static callbacks ignore any non-Card sender.
		if (d is not Card card) return;
		card.ResolveStateBrushes();
	}

	private static void OnIsShadowEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is not Card card) return;
		card.ApplyShadowState();
	}

	private static void OnShadowBlurChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is not Card card) return;
		// The dependency value is a double, while the shadow takes a float.
		card._shadow.BlurRadius = (float)(double)e.NewValue;
	}

	private static void OnShadowOpacityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is not Card card) return;
		card._shadow.Opacity = (float)(double)e.NewValue;
	}

	private static void OnShadowOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is not Card card) return;
		// A cleared value arrives as null through the null-conditional operator and is passed to
		// ParseOffset as null.
		card._shadow.Offset = ElementDropShadow.ParseOffset(e.NewValue?.ToString());
	}

	private static void OnIsClickFeedbackEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is not Card card) return;
		// Only disabling acts here; enabling during a press does not dim the card until the next
		// press or re-entry.
		if (!(bool)e.NewValue)
		{
			card.RemovePressFeedback();
		}
	}

	private void ResolveStateBrushes()
	{
		// Selection outranks hover. A selected, hovered card with no SelectedBackground falls back
		// to Background, never to HoverBackground.
		if (IsSelected)
		{
			StateBackground = SelectedBackground ?? Background;
			StateBorderBrush = SelectedBorderBrush ?? BorderBrush;
			StateForeground = SelectedForeground ?? Foreground;
			return;
		}

		if (_isPointerOver)
		{
			StateBackground = HoverBackground ?? Background;
			StateBorderBrush = HoverBorderBrush ?? BorderBrush;
			StateForeground = HoverForeground ?? Foreground;
			return;
		}

		// Resting state: the State brushes are exactly the base brushes, nulls included.
		StateBackground = Background;
		StateBorderBrush = BorderBrush;
		StateForeground = Foreground;
	}

	private void ApplyShadowState()
	{
		// Before the template is applied there is nothing to show or hide; OnApplyTemplate calls
		// this again once the caster exists.
		if (_shadowCaster == null) return;
		_shadowCaster.Visibility = IsShadowEnabled ? Visibility.Visible : Visibility.Collapsed;
	}
}
