using System;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using XWinUI.Services;

namespace XWinUI.Controls;

/// <summary>
/// A modal dialog drawn with the skin defined in
/// <c>XWinUI/Controls/XDialog/XDialog.xaml</c>: a themed plate, a severity-tinted
/// title row, and themed footer buttons.
/// </summary>
public class XDialog : ContentDialog
{
    /// <summary>
    /// Default upper bound on the floating surface's width; can be raised by a single dialog.
    /// </summary>
    public const double DefaultSurfaceMaxWidth = 480;

    /// <summary>
    /// Default upper bound on the floating surface's height.
    /// </summary>
    public const double DefaultSurfaceMaxHeight = 640;

    /// <summary>
    /// Severity and TitleText share OnHeaderChanged, so changing either one rebuilds the whole
    /// title row.
    /// </summary>
    public static readonly DependencyProperty SeverityProperty =
        DependencyProperty.Register(nameof(Severity), typeof(DialogSeverity), typeof(XDialog),
            new PropertyMetadata(DialogSeverity.Info, OnHeaderChanged));

    public static readonly DependencyProperty TitleTextProperty =
        DependencyProperty.Register(nameof(TitleText), typeof(string), typeof(XDialog),
            new PropertyMetadata(null, OnHeaderChanged));

    public static readonly DependencyProperty SurfaceMaxWidthProperty =
        DependencyProperty.Register(nameof(SurfaceMaxWidth), typeof(double), typeof(XDialog),
            new PropertyMetadata(DefaultSurfaceMaxWidth));

    public static readonly DependencyProperty SurfaceMaxHeightProperty =
        DependencyProperty.Register(nameof(SurfaceMaxHeight), typeof(double), typeof(XDialog),
            new PropertyMetadata(DefaultSurfaceMaxHeight));

    public static readonly DependencyProperty ButtonsProperty =
        DependencyProperty.Register(nameof(Buttons), typeof(DialogButtons), typeof(XDialog),
            new PropertyMetadata(DialogButtons.OkCancel, OnButtonsChanged));

    /// <summary>
    /// All three checkbox properties resync text, visibility, checked state and placement together.
    /// </summary>
    public static readonly DependencyProperty CheckBoxTextProperty =
        DependencyProperty.Register(nameof(CheckBoxText), typeof(string), typeof(XDialog),
            new PropertyMetadata(null, OnCheckBoxChanged));

    public static readonly DependencyProperty IsCheckBoxInlineProperty =
        DependencyProperty.Register(nameof(IsCheckBoxInline), typeof(bool), typeof(XDialog),
            new PropertyMetadata(false, OnCheckBoxChanged));

    public static readonly DependencyProperty IsCheckBoxCheckedProperty =
        DependencyProperty.Register(nameof(IsCheckBoxChecked), typeof(bool), typeof(XDialog),
            new PropertyMetadata(false, OnCheckBoxChanged));

    /// <summary>
    /// The resource keys the skin defines per theme (see its
    /// <c>ThemeDictionaries</c>). Listed explicitly so nothing else in the skin's
    /// resources is ever mistaken for a colorizable brush.
    /// </summary>
    private static readonly string[] PaletteKeys =
    {
        "XDialogBackground",
        "XDialogBorder",
        "XDialogForeground",
        "XDialogSmoke",
        "XDialogPrimaryBackground",
        "XDialogPrimaryHoverBackground",
        "XDialogPrimaryForeground",
        "XDialogSecondaryBackground",
        "XDialogSecondaryHoverBackground",
        "XDialogSecondaryForeground",
        "XDialogSecondaryBorder",
    };

    /// <summary>
    /// Template part for the optional confirmation checkbox, such as "Remember my choice."
    /// </summary>
    private const string CheckBoxPartName = "OptOutCheckBox";
    private CheckBox _checkBox;

    /// <summary>
    /// Template part for the full-window dimming layer, painted with
    /// <see cref="_smokeBrush"/> once the template is applied.
    /// </summary>
    private const string SmokeLayerPartName = "SmokeLayerBackground";
    private Brush _smokeBrush;

    /// <summary>
    /// Right-hand gap between the checkbox and the buttons when the checkbox sits inline.
    /// </summary>
    private const double InlineCheckBoxGap = 16;

    public XDialog()
    {
        // Must match the dictionary picked in ApplyPaletteOverrides. Both read
        // ThemeContext.IsDark, so the overridden brushes are the ones this dialog resolves.
        RequestedTheme = ThemeContext.IsDark ? ElementTheme.Dark : ElementTheme.Light;

        ResourceDictionary skin = new()
        {
            Source = new Uri("ms-appx:///XWinUI/Controls/XDialog/XDialog.xaml"),
        };
        // Overrides go into the skin before it is merged, so the style looked up below already
        // sees the replaced brushes.
        ApplyPaletteOverrides(skin);
        Resources.MergedDictionaries.Add(skin);

        // This lookup needs the skin merged first, because the style lives in it.
        Style = (Style)Resources["XDialogStyle"];
        DefaultButton = ContentDialogButton.Primary;
        // Property-changed callbacks fire only on changes, so the default Buttons and Title values
        // would otherwise never be applied.
        ApplyButtons();
        RebuildTitle();
    }

    /// <summary>
    /// The dialog's severity — drives the title icon and its tint. Defaults
    /// to <see cref="DialogSeverity.Info"/>.
    /// </summary>
    public DialogSeverity Severity
    {
        get => (DialogSeverity)GetValue(SeverityProperty);
        set => SetValue(SeverityProperty, value);
    }

    /// <summary>
    /// The dialog's headline, shown in the title row alongside the severity icon.
    /// Leave it empty to omit the title row entirely.
    /// </summary>
    public string TitleText
    {
        get => (string)GetValue(TitleTextProperty);
        set => SetValue(TitleTextProperty, value);
    }

    /// <summary>
    /// Upper bound on the floating surface's width. Defaults to
    /// <see cref="DefaultSurfaceMaxWidth"/>; raise it for a dialog whose content is
    /// inherently wider.
    /// </summary>
    public double SurfaceMaxWidth
    {
        get => (double)GetValue(SurfaceMaxWidthProperty);
        set => SetValue(SurfaceMaxWidthProperty, value);
    }

    /// <summary>
    /// Upper bound on the floating surface's height.
    /// </summary>
    public double SurfaceMaxHeight
    {
        get => (double)GetValue(SurfaceMaxHeightProperty);
        set => SetValue(SurfaceMaxHeightProperty, value);
    }

    /// <summary>
    /// Which buttons the footer shows, via <see cref="DialogButtons"/>. Defaults to
    /// <see cref="DialogButtons.OkCancel"/>.
    /// </summary>
    public DialogButtons Buttons
    {
        get => (DialogButtons)GetValue(ButtonsProperty);
        set => SetValue(ButtonsProperty, value);
    }

    /// <summary>
    /// CheckBox content, such as "Remember my choice". Empty (the default) collapses the
    /// checkbox entirely and leaves the footer in its default layout.
    /// </summary>
    public string CheckBoxText
    {
        get => (string)GetValue(CheckBoxTextProperty);
        set => SetValue(CheckBoxTextProperty, value);
    }

    /// <summary>
    /// When true (and <see cref="CheckBoxText"/> is non-empty), the checkbox occupies
    /// the footer's left cell — sharing the row with the dialog's buttons — rather than taking
    /// its own band above them.
    /// </summary>
    public bool IsCheckBoxInline
    {
        get => (bool)GetValue(IsCheckBoxInlineProperty);
        set => SetValue(IsCheckBoxInlineProperty, value);
    }

    /// <summary>
    /// Two-way state for the optional checkbox.
    /// </summary>
    public bool IsCheckBoxChecked
    {
        get => (bool)GetValue(IsCheckBoxCheckedProperty);
        set => SetValue(IsCheckBoxCheckedProperty, value);
    }

    private void ApplyPaletteOverrides(ResourceDictionary skin)
    {
        // WinUI keys the dark theme dictionary as "Default", so dark mode edits that entry and
        // light mode edits "Light". Only the dictionary matching the current theme is overridden.
        ResourceDictionary themed = (ResourceDictionary)skin.ThemeDictionaries[ThemeContext.IsDark ? "Default" : "Light"];

        // The primary button follows the app's accent color when one is defined.
        if (ThemeContext.TryGetThemeColor("AccentBrush", out Windows.UI.Color accent))
        {
            themed["XDialogPrimaryBackground"] = new SolidColorBrush(accent);
            // Darken keeps alpha and scales the channels; with 0.85, (200, 100, 50) becomes (170,
            // 85, 42).
            themed["XDialogPrimaryHoverBackground"] = new SolidColorBrush(Darken(accent, 0.85));
        }

        // Runs after the accent step, so an explicit theme color for a primary key replaces the
        // accent-derived brush.
        foreach (string key in PaletteKeys)
        {
            if (ThemeContext.TryGetThemeColor(key, out Windows.UI.Color color))
            {
                themed[key] = new SolidColorBrush(color);
            }
        }

        ApplySmokeAcrylic(themed);
        // Read after the acrylic swap, so the smoke layer gets the AcrylicBrush. If the entry
        // isn't a Brush, this is null and OnApplyTemplate leaves the layer unpainted.
        _smokeBrush = themed["XDialogSmoke"] as Brush;
    }

    /// <summary>
    /// Replaces the <c>XDialogSmoke</c> solid brush with an AcrylicBrush of the same
    /// color, using the color's alpha as the tint opacity.
    /// </summary>
    private static void ApplySmokeAcrylic(ResourceDictionary themed)
    {
        // Anything other than a solid brush, such as a brush already replaced, is left unchanged.
        if (themed["XDialogSmoke"] is not SolidColorBrush smoke)
        {
            return;
        }

        // An alpha of 128 gives a TintOpacity of about 0.502. FallbackColor keeps the same color
        // wherever acrylic isn't rendered.
        themed["XDialogSmoke"] = new AcrylicBrush
        {
            TintColor = smoke.Color,
            TintOpacity = smoke.Color.A / 255.0,
            FallbackColor = smoke.Color,
        };
    }

    /// <summary>
    /// The byte casts truncate toward zero, so 50 * 0.85 = 42.5 becomes 42.
    /// </summary>
    private static Windows.UI.Color Darken(Windows.UI.Color color, double factor) =>
        Windows.UI.Color.FromArgb(color.A, (byte)(color.R * factor), (byte)(color.G * factor), (byte)(color.B * factor));

    private static void OnHeaderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((XDialog)d).RebuildTitle();

    private static void OnButtonsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((XDialog)d).ApplyButtons();

    private static void OnCheckBoxChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((XDialog)d).SyncCheckBox();

    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        // Painted here rather than in the constructor: the template parts don't exist
        // until the template is applied.
        if (_smokeBrush is not null &&
            GetTemplateChild(SmokeLayerPartName) is Panel smokeLayer)
        {
            smokeLayer.Background = _smokeBrush;
        }

        // OnApplyTemplate can run more than once, so handlers come off the previous part before it
        // is replaced. This stops a stale checkbox from still writing IsCheckBoxChecked.
        if (_checkBox is not null)
        {
            _checkBox.Checked -= CheckBox_Toggled;
            _checkBox.Unchecked -= CheckBox_Toggled;
        }

        _checkBox = GetTemplateChild(CheckBoxPartName) as CheckBox;
        if (_checkBox is null)
        {
            return;
        }

        _checkBox.Checked += CheckBox_Toggled;
        _checkBox.Unchecked += CheckBox_Toggled;
        // Property changes made before the template existed were dropped by SyncCheckBox's null
        // check, so the current values are pushed now.
        SyncCheckBox();
    }

    /// <summary>
    /// An indeterminate (null) state maps to false. The write re-enters SyncCheckBox, which sets
    /// IsChecked to the value it already has, so the round trip stops there.
    /// </summary>
    private void CheckBox_Toggled(object sender, RoutedEventArgs e) => IsCheckBoxChecked = _checkBox?.IsChecked ?? false;

    /// <summary>
    /// Pushes the checkbox text, visibility and checked state into the template part
    /// and places it either inline with the buttons or in its own band above them.
    /// </summary>
    private void SyncCheckBox()
    {
        if (_checkBox is null)
        {
            return;
        }

        string text = CheckBoxText;
        // Null text clears the content. Whitespace-only text still gets a TextBlock, but the next
        // line collapses the checkbox.
        _checkBox.Content = text is null ? null : new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        _checkBox.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        _checkBox.IsChecked = IsCheckBoxChecked;
        PlaceCheckBox(_checkBox);
    }

    private void PlaceCheckBox(CheckBox checkBox)
    {
        if (IsCheckBoxInline)
        {
            // Row and column indices refer to the footer grid in the skin's template. Inline uses
            // row 2, column 0 beside the buttons, with InlineCheckBoxGap as the right margin.
            Microsoft.UI.Xaml.Controls.Grid.SetRow(checkBox, 2);
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(checkBox, 0);
            Microsoft.UI.Xaml.Controls.Grid.SetColumnSpan(checkBox, 1);
            checkBox.Margin = new Thickness(24, 8, InlineCheckBoxGap, 24);
            checkBox.VerticalAlignment = VerticalAlignment.Center;
        }
        else
        {
            // In the band layout, row 1 spans both columns above the buttons, with no vertical
            // margin.
            Microsoft.UI.Xaml.Controls.Grid.SetRow(checkBox, 1);
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(checkBox, 0);
            Microsoft.UI.Xaml.Controls.Grid.SetColumnSpan(checkBox, 2);
            checkBox.Margin = new Thickness(24, 0, 24, 0);
            checkBox.VerticalAlignment = VerticalAlignment.Bottom;
        }
    }

    private void RebuildTitle()
    {
        // Whitespace-only text counts as empty and removes the title row.
        if (string.IsNullOrWhiteSpace(TitleText))
        {
            Title = null;
            return;
        }

        (Windows.UI.Color color, string glyph) = ResolveVisuals(Severity, ThemeContext.IsDark);

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        row.Children.Add(new FontIcon { Glyph = glyph, FontSize = 20, Foreground = new SolidColorBrush(color), VerticalAlignment = VerticalAlignment.Center });
        // Themed separately from the severity color above, which only drives the icon.
        Windows.UI.Color titleTextColor = ThemeContext.TryGetThemeColor("XDialogTitleForeground", out Windows.UI.Color storedTitleColor)
            ? storedTitleColor
            : (ThemeContext.IsDark ? Windows.UI.Color.FromArgb(255, 255, 255, 255) : Windows.UI.Color.FromArgb(255, 31, 41, 55));

        row.Children.Add(new TextBlock
        {
            Text = TitleText,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(titleTextColor),
            VerticalAlignment = VerticalAlignment.Center,
        });
        Title = row;
    }

    private void ApplyButtons()
    {
        // Reset all button texts first so a previously applied button set doesn't linger.
        PrimaryButtonText = string.Empty;
        SecondaryButtonText = string.Empty;
        CloseButtonText = string.Empty;

        // Any other Buttons value leaves all three texts empty.
        switch (Buttons)
        {
            case DialogButtons.Ok:
                PrimaryButtonText = "OK";
                break;
            case DialogButtons.OkCancel:
                PrimaryButtonText = "OK";
                CloseButtonText = "Cancel";
                break;
            case DialogButtons.YesNo:
                PrimaryButtonText = "Yes";
                SecondaryButtonText = "No";
                break;
            case DialogButtons.YesNoCancel:
                PrimaryButtonText = "Yes";
                SecondaryButtonText = "No";
                CloseButtonText = "Cancel";
                break;
        }
    }

    /// <summary>
    /// Info and any unlisted severity take the default arm.
    /// </summary>
    private static (Windows.UI.Color color, string glyph) ResolveVisuals(DialogSeverity severity, bool isDark) => severity switch
    {
        DialogSeverity.Success => (isDark ? Windows.UI.Color.FromArgb(255, 52, 211, 153) : Windows.UI.Color.FromArgb(255, 22, 163, 74), "\uE73E"),
        DialogSeverity.Warning => (isDark ? Windows.UI.Color.FromArgb(255, 245, 158, 11) : Windows.UI.Color.FromArgb(255, 217, 119, 6), "\uE7BA"),
        DialogSeverity.Error => (isDark ? Windows.UI.Color.FromArgb(255, 248, 113, 113) : Windows.UI.Color.FromArgb(255, 220, 38, 38), "\uEA39"),
        _ => (isDark ? Windows.UI.Color.FromArgb(255, 96, 165, 250) : Windows.UI.Color.FromArgb(255, 37, 99, 235), "\uE946"),
    };

}
