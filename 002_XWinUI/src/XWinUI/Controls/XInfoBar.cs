/*
 * Shows a list of messages one at a time as a paged, severity-coloured banner with pager arrows,
 * an optional action button and a close button. Assigning the list resets to the first page and,
 * when the list raises collection-change events, subscribes to them so that a new item becomes the
 * current page and a removal before the current page keeps the same message on screen. Template
 * application, paging and collection changes all go through UpdateUI, which hides the control when
 * the list is empty, clamps the index, and then either paints the current item at once or animates
 * the text out and back in. ApplyCurrent paints each template part that was found, using colours
 * looked up per severity and theme in ThemeContext, with a built-in table as fallback. Closing
 * hands the current message to DismissCommand.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows.Input;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using MvxAdapter.Mvvm;
using Windows.UI;
using Windows.UI.ViewManagement;
using XWinUI.Services;

namespace XWinUI.Controls;

/// <summary>Ordered carousel of transient view messages. Only the current page renders.</summary>
[TemplatePart(Name = PartRoot, Type = typeof(Border))]
[TemplatePart(Name = PartIconBadge, Type = typeof(Border))]
[TemplatePart(Name = PartIcon, Type = typeof(FontIcon))]
[TemplatePart(Name = PartMessage, Type = typeof(TextBlock))]
[TemplatePart(Name = PartPager, Type = typeof(FrameworkElement))]
[TemplatePart(Name = PartPagerLabel, Type = typeof(TextBlock))]
[TemplatePart(Name = PartPrevButton, Type = typeof(ButtonBase))]
[TemplatePart(Name = PartNextButton, Type = typeof(ButtonBase))]
[TemplatePart(Name = PartActionButton, Type = typeof(ButtonBase))]
[TemplatePart(Name = PartCloseButton, Type = typeof(ButtonBase))]
public sealed class XInfoBar : Control, IThemeChangeListener
{
    /// <summary>
    /// Template part names, which must match the element names in the control's style. A missing or
    /// differently typed part leaves its field null, and every later use checks for null and skips
    /// that part.
    /// </summary>
    private const string PartRoot = "PART_Root";
    private const string PartIconBadge = "PART_IconBadge";
    private const string PartIcon = "PART_Icon";
    private const string PartMessage = "PART_Message";
    private const string PartPager = "PART_Pager";
    private const string PartPagerLabel = "PART_PagerLabel";
    private const string PartPrevButton = "PART_PrevButton";
    private const string PartNextButton = "PART_NextButton";
    private const string PartActionButton = "PART_ActionButton";
    private const string PartCloseButton = "PART_CloseButton";

    private Border? _root;
    private Border? _iconBadge;
    private FontIcon? _icon;
    private TextBlock? _message;
    private FrameworkElement? _pager;
    private TextBlock? _pagerLabel;
    private ButtonBase? _prevButton;
    private ButtonBase? _nextButton;
    private XButton? _actionButton;
    private ButtonBase? _closeButton;
    /// <summary>
    /// Zero-based current page. It can fall out of range when the list shrinks, so UpdateUI,
    /// ApplyCurrent and OnClose clamp it before indexing.
    /// </summary>
    private int _index;
    /// <summary>
    /// Composition visual of the message text. It is set only when PART_Message exists, and
    /// AnimateSwap needs it to run.
    /// </summary>
    private Visual? _messageVisual;
    /// <summary>
    /// False until an item has been painted, and reset when the list empties, so the first item
    /// after an empty list appears without animation.
    /// </summary>
    private bool _hasContent;
    /// <summary>
    /// True from the start of the outgoing half until the incoming half finishes. Any UpdateUI call
    /// in that window only sets _pendingSwap.
    /// </summary>
    private bool _animating;
    private bool _pendingSwap;

    /// <summary>Duration of each half (out, then in) of the message transition.</summary>
    private static readonly TimeSpan TransitionHalf = TimeSpan.FromMilliseconds(140);

    /// <summary>Vertical slide distance, in DIP, between the outgoing and incoming text.</summary>
    private const float SlideOffset = 8f;

    /// <summary>
    /// Its change callback moves the collection-change subscription from the old list to the new
    /// one.
    /// </summary>
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(IReadOnlyList<ViewMessage>), typeof(XInfoBar),
            new PropertyMetadata(null, OnItemsSourceChanged));

    /// <summary>
    /// When executed, the command receives the current ViewMessage as its parameter.
    /// </summary>
    public static readonly DependencyProperty DismissCommandProperty =
        DependencyProperty.Register(nameof(DismissCommand), typeof(ICommand), typeof(XInfoBar), new PropertyMetadata(null));

    /// <summary>
    /// Defaults to true. The callback applies the new value to the close part, or does nothing if
    /// the template is not loaded yet.
    /// </summary>
    public static readonly DependencyProperty IsCloseButtonVisibleProperty =
        DependencyProperty.Register(nameof(IsCloseButtonVisible), typeof(bool), typeof(XInfoBar),
            new PropertyMetadata(true, (d, _) => ((XInfoBar)d).UpdateCloseButton()));

    /// <summary>Messages shown as a carousel. Owned by the caller and never mutated here.</summary>
    public IReadOnlyList<ViewMessage>? ItemsSource
    {
        get => (IReadOnlyList<ViewMessage>?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public ICommand? DismissCommand
    {
        get => (ICommand?)GetValue(DismissCommandProperty);
        set => SetValue(DismissCommandProperty, value);
    }

    public bool IsCloseButtonVisible
    {
        get => (bool)GetValue(IsCloseButtonVisibleProperty);
        set => SetValue(IsCloseButtonVisibleProperty, value);
    }

    public XInfoBar()
    {
        DefaultStyleKey = typeof(XInfoBar);
        ThemeContext.Subscribe(this);
        // Repaints the current item when the control is attached, directly and without animation.
        Loaded += (_, _) => ApplyCurrent();
    }

    /// <summary>
    /// A theme change repaints the current item in place, with no transition.
    /// </summary>
    void IThemeChangeListener.OnThemeChanged() => ApplyCurrent();

    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        // Detaching from the previous template's buttons before the parts are looked up again
        // stops a reapplied template from adding a second Click handler.
        if (_prevButton is not null)
        {
            _prevButton.Click -= OnPrevious;
        }

        if (_nextButton is not null)
        {
            _nextButton.Click -= OnNext;
        }

        if (_closeButton is not null)
        {
            _closeButton.Click -= OnClose;
        }

        // The 'as' casts give null for a part that is missing or of another type.
        _root = GetTemplateChild(PartRoot) as Border;
        _iconBadge = GetTemplateChild(PartIconBadge) as Border;
        _icon = GetTemplateChild(PartIcon) as FontIcon;
        _message = GetTemplateChild(PartMessage) as TextBlock;
        _pager = GetTemplateChild(PartPager) as FrameworkElement;
        _pagerLabel = GetTemplateChild(PartPagerLabel) as TextBlock;
        _prevButton = GetTemplateChild(PartPrevButton) as ButtonBase;
        _nextButton = GetTemplateChild(PartNextButton) as ButtonBase;
        // The action part is cast to XButton, so an element with this name that is only a
        // ButtonBase yields null, and the action is never shown.
        _actionButton = GetTemplateChild(PartActionButton) as XButton;
        _closeButton = GetTemplateChild(PartCloseButton) as ButtonBase;

        if (_prevButton is not null)
        {
            _prevButton.Click += OnPrevious;
        }

        if (_nextButton is not null)
        {
            _nextButton.Click += OnNext;
        }

        if (_closeButton is not null)
        {
            _closeButton.Click += OnClose;
        }

        if (_message is not null)
        {
            // Enabling translation lets AnimateSwap animate the visual's "Translation" property.
            ElementCompositionPreview.SetIsTranslationEnabled(_message, true);
            _messageVisual = ElementCompositionPreview.GetElementVisual(_message);
        }

        // Property values may have been set before the template existed, so close visibility and
        // content are brought up to date here.
        UpdateCloseButton();
        UpdateUI();
    }

    private void UpdateCloseButton()
    {
        if (_closeButton is not null)
        {
            _closeButton.Visibility = IsCloseButtonVisible ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        XInfoBar bar = (XInfoBar)d;

        // Detaching from the old collection stops a list that has been replaced from still driving
        // this control.
        if (e.OldValue is INotifyCollectionChanged oldCollection)
        {
            oldCollection.CollectionChanged -= bar.OnCollectionChanged;
        }

        if (e.NewValue is INotifyCollectionChanged newCollection)
        {
            newCollection.CollectionChanged += bar.OnCollectionChanged;
        }

        bar._index = 0;
        bar.UpdateUI();
    }

    /// <summary>
    /// Example: an Add at index 3 sets _index to 3. A Remove at index 1 while _index is 4 gives 3,
    /// which is the same message. Removing the current item keeps the index, so the next item
    /// shows, or the previous one after clamping if the last item went. Other actions leave _index
    /// as it is, and UpdateUI clamps it.
    /// </summary>
    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A pushed or replayed message becomes the current page immediately.
        if (e.Action == NotifyCollectionChangedAction.Add && e.NewStartingIndex >= 0)
        {
            _index = e.NewStartingIndex;
        }
        else if (e.Action == NotifyCollectionChangedAction.Remove && e.OldStartingIndex >= 0 && e.OldStartingIndex < _index)
        {
            // Keep showing the same message when one before it goes away.
            _index--;
        }

        UpdateUI();
    }

    private void OnPrevious(object sender, RoutedEventArgs e) => Step(-1);

    private void OnNext(object sender, RoutedEventArgs e) => Step(1);

    /// <summary>
    /// Moves one page with wrap-around. Example with count 3: from 0, delta -1 gives (0 - 1 + 3) %
    /// 3 = 2, and from 2, delta +1 gives 0. Adding count keeps the left operand non-negative, so %
    /// never returns a negative index.
    /// </summary>
    private void Step(int delta)
    {
        int count = ItemsSource?.Count ?? 0;
        if (count == 0)
        {
            return;
        }

        _index = (_index + delta + count) % count;
        UpdateUI();
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        IReadOnlyList<ViewMessage>? items = ItemsSource;
        if (items is null || items.Count == 0)
        {
            return;
        }

        // The index is clamped because the list may have changed without a notification since the
        // last UpdateUI.
        ViewMessage current = items[Math.Clamp(_index, 0, items.Count - 1)];
        // A null command, or one whose CanExecute returns false, leaves the message in place.
        if (DismissCommand?.CanExecute(current) == true)
        {
            DismissCommand.Execute(current);
        }
    }

    private void UpdateUI()
    {
        int count = ItemsSource?.Count ?? 0;
        // The whole control collapses while the list is empty and becomes visible again once it
        // has items.
        Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (count == 0)
        {
            _hasContent = false;
            return;
        }

        _index = Math.Clamp(_index, 0, count - 1);

        // Pager chrome stays hidden until there is something to page between.
        if (_pager is not null)
        {
            _pager.Visibility = count >= 2 ? Visibility.Visible : Visibility.Collapsed;
        }

        // The swap is animated only when an item is already showing, the text visual exists and
        // system animations are on. Otherwise the new item is painted at once.
        if (_hasContent && _messageVisual is not null && AnimationsEnabled())
        {
            AnimateSwap();
        }
        else
        {
            ApplyCurrent();
        }

        // Set after painting, so the first paint is never animated but each later change is.
        _hasContent = true;
    }

    /// <summary>Pushes the current item's text, severity and mapped action into the chrome.</summary>
    private void ApplyCurrent()
    {
        IReadOnlyList<ViewMessage>? items = ItemsSource;
        int count = items?.Count ?? 0;
        if (count == 0)
        {
            return;
        }

        // Clamped again because Loaded and theme changes call this method without going through
        // UpdateUI.
        _index = Math.Clamp(_index, 0, count - 1);
        ViewMessage current = items![_index];

        if (_message is not null)
        {
            _message.Text = current.Message;
        }

        if (_pagerLabel is not null)
        {
            // One-based page label, for example "2 / 5" for _index 1 of five items.
            _pagerLabel.Text = $"{_index + 1} / {count}";
        }

        bool isDark = ThemeContext.IsDark;
        SeverityPalette palette = ResolvePalette(current.Severity, isDark);
        ApplyPalette(palette, current.Severity, isDark);
        ApplyAction(current, palette);
    }

    private void ApplyPalette(SeverityPalette palette, MessageSeverity severity, bool isDark)
    {
        if (_root is not null)
        {
            _root.Background = Brush(palette.Background);
            _root.BorderBrush = Brush(palette.Border);
        }

        if (_iconBadge is not null)
        {
            _iconBadge.Background = Brush(palette.Badge);
        }

        if (_icon is not null)
        {
            _icon.Foreground = Brush(palette.Icon);
            // One glyph per severity: Success has its own, Warning and Error share one, and any
            // other value gets the default.
            _icon.Glyph = severity switch
            {
                MessageSeverity.Success => "\uE73E",
                MessageSeverity.Warning or MessageSeverity.Error => "\uE783",
                _ => "\uE946",
            };
        }

        if (_message is not null)
        {
            _message.Foreground = Brush(palette.Text);
        }

        // Neutral pager chrome, bordered with a faint tint of the severity text colour.
        if (_pager is Border pagerChrome)
        {
            // Dark theme uses white at alpha 26 (about 10% opacity) and light theme uses white at
            // alpha 102 (about 40%). The pager is tinted only when it is a Border.
            pagerChrome.Background = Brush(isDark
                ? Color.FromArgb(26, 255, 255, 255)
                : Color.FromArgb(102, 255, 255, 255));
            // Keeps the text colour's RGB but sets alpha to 26, so a text colour of opaque
            // 0x123456 becomes 0x1A123456.
            pagerChrome.BorderBrush = Brush(WithAlpha(palette.Text, 26));
        }

        if (_pagerLabel is not null)
        {
            _pagerLabel.Foreground = Brush(palette.Text);
        }

        // Dark theme uses white at alpha 26, and light theme uses black at alpha 13 (about 5%).
        Color chevronHover = isDark ? Color.FromArgb(26, 255, 255, 255) : Color.FromArgb(13, 0, 0, 0);
        ApplyChevron(_prevButton, palette.Text, chevronHover);
        ApplyChevron(_nextButton, palette.Text, chevronHover);

        // Only an XButton close part takes the palette colours. A plain ButtonBase keeps its
        // style's colours.
        if (_closeButton is XButton close)
        {
            close.Foreground = Brush(palette.CloseForeground);
            close.HoverForeground = Brush(palette.CloseHoverForeground);
            close.HoverBackground = Brush(palette.CloseHoverBackground);
        }
    }

    /// <summary>Tints a chevron button with the severity text colour and a subtle hover fill.</summary>
    private static void ApplyChevron(ButtonBase? button, Color foreground, Color hoverBackground)
    {
        // Non-XButton chevrons, or null ones, are left untouched.
        if (button is XButton chevron)
        {
            chevron.Foreground = Brush(foreground);
            chevron.HoverBackground = Brush(hoverBackground);
        }
    }

    private void ApplyAction(ViewMessage message, SeverityPalette palette)
    {
        if (_actionButton is null)
        {
            return;
        }

        // With no ActionContent the button is collapsed, and the method returns before assigning
        // anything. The hidden button therefore keeps the previous item's Content and Command.
        bool hasAction = message.ActionContent is not null;
        _actionButton.Visibility = hasAction ? Visibility.Visible : Visibility.Collapsed;
        if (!hasAction)
        {
            return;
        }

        _actionButton.Content = message.ActionContent;
        _actionButton.Command = message.ActionCommand;
        _actionButton.Foreground = Brush(palette.ActionForeground);
        _actionButton.Background = Brush(palette.ActionBackground);
        _actionButton.BorderBrush = Brush(palette.ActionBorder);
        _actionButton.HoverBackground = Brush(palette.ActionHoverBackground);
    }

    /// <summary>
    /// Outgoing text slides up a little while fading out, then the new item slides up and fades in.
    /// </summary>
    private void AnimateSwap()
    {
        // Without a visual there is nothing to animate, so the item is painted directly.
        if (_messageVisual is null)
        {
            ApplyCurrent();
            return;
        }

        if (_animating)
        {
            // A Next/Previous tap during a transition is remembered and replayed once it settles.
            _pendingSwap = true;
            return;
        }

        _animating = true;
        Compositor compositor = _messageVisual.Compositor;

        // Each animation has only a final key frame, so it runs from the property's current value
        // to the target over TransitionHalf.
        ScalarKeyFrameAnimation outOpacity = compositor.CreateScalarKeyFrameAnimation();
        outOpacity.InsertKeyFrame(1f, 0f);
        outOpacity.Duration = TransitionHalf;

        Vector3KeyFrameAnimation outSlide = compositor.CreateVector3KeyFrameAnimation();
        outSlide.InsertKeyFrame(1f, new System.Numerics.Vector3(0f, -SlideOffset, 0f));
        outSlide.Duration = TransitionHalf;

        // The scoped batch covers the animations started before End, so Completed fires only after
        // both the fade and the slide finish.
        CompositionScopedBatch outgoing = compositor.CreateScopedBatch(CompositionBatchTypes.Animation);
        _messageVisual.StartAnimation("Opacity", outOpacity);
        _messageVisual.StartAnimation("Translation", outSlide);
        outgoing.End();

        outgoing.Completed += (_, _) =>
        {
            // Swap the text while it is invisible, then animate the new item in.
            ApplyCurrent();
            // Snapping to +SlideOffset before sliding to zero makes the text move upward in both
            // halves: 0 to -8, jump to +8, then to 0, about 280 ms in all.
            _messageVisual.Properties.InsertVector3("Translation", new System.Numerics.Vector3(0f, SlideOffset, 0f));

            ScalarKeyFrameAnimation inOpacity = compositor.CreateScalarKeyFrameAnimation();
            inOpacity.InsertKeyFrame(1f, 1f);
            inOpacity.Duration = TransitionHalf;

            Vector3KeyFrameAnimation inSlide = compositor.CreateVector3KeyFrameAnimation();
            inSlide.InsertKeyFrame(1f, System.Numerics.Vector3.Zero);
            inSlide.Duration = TransitionHalf;

            CompositionScopedBatch incoming = compositor.CreateScopedBatch(CompositionBatchTypes.Animation);
            _messageVisual.StartAnimation("Opacity", inOpacity);
            _messageVisual.StartAnimation("Translation", inSlide);
            incoming.End();

            incoming.Completed += (_, _) =>
            {
                _animating = false;
                // The replay runs a full out-and-in cycle again. ApplyCurrent inside it shows
                // whatever _index holds by then.
                if (_pendingSwap)
                {
                    _pendingSwap = false;
                    AnimateSwap();
                }
            };
        };
    }

    /// <summary>
    /// Reads the system animation setting. If UISettings throws, animations are treated as enabled.
    /// </summary>
    private static bool AnimationsEnabled()
    {
        try
        {
            return new UISettings().AnimationsEnabled;
        }
        catch
        {
            return true;
        }
    }

    // ----- severity palettes -------------------------------------------------

    /// <summary>
    /// Reads the severity palette from <see cref="ThemeContext"/>, falling back to the built-in
    /// palette when a value has not been pushed yet.
    /// </summary>
    private static SeverityPalette ResolvePalette(MessageSeverity severity, bool isDark)
    {
        SeverityPalette fallback = GetPalette(severity, isDark);
        // Builds the resource key prefix. For example, Warning gives "XInfoBarWarning", so its
        // border colour is looked up as "XInfoBarWarningBorder". Any severity other than the three
        // named ones uses "Info".
        string prefix = "XInfoBar" + severity switch
        {
            MessageSeverity.Error => "Error",
            MessageSeverity.Warning => "Warning",
            MessageSeverity.Success => "Success",
            _ => "Info",
        };

        // Each palette field is resolved on its own, so ThemeContext can override some colours
        // while the rest come from the built-in table.
        Color Resolve(string key, Color fallbackValue)
            => ThemeContext.TryGetThemeColor(prefix + key, isDark, out Color color) ? color : fallbackValue;

        return new SeverityPalette(
            Background: Resolve(nameof(SeverityPalette.Background), fallback.Background),
            Border: Resolve(nameof(SeverityPalette.Border), fallback.Border),
            Badge: Resolve(nameof(SeverityPalette.Badge), fallback.Badge),
            Icon: Resolve(nameof(SeverityPalette.Icon), fallback.Icon),
            Text: Resolve(nameof(SeverityPalette.Text), fallback.Text),
            CloseForeground: Resolve(nameof(SeverityPalette.CloseForeground), fallback.CloseForeground),
            CloseHoverForeground: Resolve(nameof(SeverityPalette.CloseHoverForeground), fallback.CloseHoverForeground),
            CloseHoverBackground: Resolve(nameof(SeverityPalette.CloseHoverBackground), fallback.CloseHoverBackground),
            ActionForeground: Resolve(nameof(SeverityPalette.ActionForeground), fallback.ActionForeground),
            ActionBackground: Resolve(nameof(SeverityPalette.ActionBackground), fallback.ActionBackground),
            ActionBorder: Resolve(nameof(SeverityPalette.ActionBorder), fallback.ActionBorder),
            ActionHoverBackground: Resolve(nameof(SeverityPalette.ActionHoverBackground), fallback.ActionHoverBackground));
    }

    /// <summary>
    /// Built-in palettes keyed by severity and theme. Arguments are positional, in SeverityPalette
    /// field order. Any severity not listed falls to the last two rows, picked by isDark.
    /// </summary>
    private static SeverityPalette GetPalette(MessageSeverity severity, bool isDark)
        => (severity, isDark) switch
        {
            (MessageSeverity.Error, false) => new(
                C(0xFFF1F2), C(0xFECDD3), C(0xFFE4E6), C(0xE11D48), C(0x9F1239),
                C(0xF43F5E), C(0xBE123C), C(0xFFE9EB), C(0x9F1239), C(0xFCDCE1), C(0xF9C7D0), C(0xF9C7D0)),

            (MessageSeverity.Error, true) => new(
                C(0x110617), C(0x310B22), C(0x410B24), C(0xFB7185), C(0xFB7185),
                C(0xF43F5E), C(0xFDA4AF), C(0x350A21), C(0xFDA4AF), C(0x280C1E), C(0x55172C), C(0x3E1125)),

            (MessageSeverity.Warning, false) => new(
                C(0xFFFBEB), C(0xFDE68A), C(0xFEF3C7), C(0xD97706), C(0x92400E),
                C(0xF59E0B), C(0xB45309), C(0xFEF6D5), C(0x92400E), C(0xF9E7C9), C(0xF7E1BD), C(0xF6DAB2)),

            (MessageSeverity.Warning, true) => new(
                C(0x0F0A13), C(0x2B1614), C(0x391B11), C(0xFBBF24), C(0xFBBF24),
                C(0xF59E0B), C(0xFCD34D), C(0x2E1712), C(0xFCD34D), C(0x261912), C(0x543611), C(0x3D2811)),

            (MessageSeverity.Success, false) => new(
                C(0xECFDF5), C(0xA7F3D0), C(0xD1FAE5), C(0x059669), C(0x065F46),
                C(0x10B981), C(0x047857), C(0xDCFBEB), C(0x065F46), C(0xD5F3E7), C(0xBEE8D9), C(0xBEE8D9)),

            (MessageSeverity.Success, true) => new(
                C(0x020E19), C(0x031F24), C(0x042827), C(0x34D399), C(0x34D399),
                C(0x10B981), C(0x6EE7B7), C(0x032123), C(0x6EE7B7), C(0x031F23), C(0x064138), C(0x05302E)),

            (_, false) => new(
                C(0xEFF6FF), C(0xBFDBFE), C(0xDBEAFE), C(0x2563EB), C(0x1E40AF),
                C(0x3B82F6), C(0x1D4ED8), C(0xE3EFFE), C(0x1E40AF), C(0xDBE7FD), C(0xC7D9FB), C(0xC7D9FB)),

            _ => new(
                C(0x060C23), C(0x0C183F), C(0x101E4C), C(0x60A5FA), C(0x60A5FA),
                C(0x3B82F6), C(0x93C5FD), C(0x0D1A42), C(0x93C5FD), C(0x0B1838), C(0x162F62), C(0x11244D)),
        };

    /// <summary>
    /// Opaque colour from a 24-bit RGB value. For example, 0x123456 gives A 0xFF, R 0x12, G 0x34, B
    /// 0x56.
    /// </summary>
    private static Color C(uint rgb) => C(0xFF, rgb);

    /// <summary>
    /// Each shift is truncated by the byte cast, so only the low 8 bits of each component are kept.
    /// </summary>
    private static Color C(byte alpha, uint rgb) => Color.FromArgb(alpha, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    private static Color WithAlpha(Color color, byte alpha) => Color.FromArgb(alpha, color.R, color.G, color.B);

    /// <summary>
    /// Every call allocates a new brush, so each repaint assigns fresh brush instances.
    /// </summary>
    private static SolidColorBrush Brush(Color color)
    {
        return new(color);
    }

    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new XInfoBarAutomationPeer(this);
    }

    /// <summary>
    /// The field order is part of the contract, because GetPalette builds palettes positionally and
    /// ResolvePalette maps fields by name.
    /// </summary>
    private readonly record struct SeverityPalette(
        Color Background,
        Color Border,
        Color Badge,
        Color Icon,
        Color Text,
        Color CloseForeground,
        Color CloseHoverForeground,
        Color CloseHoverBackground,
        Color ActionForeground,
        Color ActionBackground,
        Color ActionBorder,
        Color ActionHoverBackground);
}
