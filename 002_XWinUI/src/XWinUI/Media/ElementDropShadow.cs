using System.Globalization;
using System.Numerics;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Shapes;

namespace XWinUI.Media;

/// <summary>
/// A composition drop shadow cast by a XAML shape: a <see cref="SpriteVisual"/> hosted as the
/// shape's child visual, carrying a <see cref="DropShadow"/> masked by the shape's alpha. The
/// composition objects are created on <see cref="AttachTo"/>, since a control has no visual yet
/// when it builds this.
/// </summary>
public sealed class ElementDropShadow
{
    private float _blurRadius;
    private float _opacity;
    private Vector3 _offset;

    private Shape? _caster;
    private SpriteVisual? _sprite;
    private DropShadow? _dropShadow;

    public ElementDropShadow(float blurRadius, float opacity, Vector3 offset)
    {
        _blurRadius = blurRadius;
        _opacity = opacity;
        _offset = offset;
    }

    public float BlurRadius
    {
        get => _blurRadius;
        set
        {
            _blurRadius = value;
            if (_dropShadow != null) _dropShadow.BlurRadius = value;
        }
    }

    public float Opacity
    {
        get => _opacity;
        set
        {
            _opacity = value;
            if (_dropShadow != null) _dropShadow.Opacity = value;
        }
    }

    public Vector3 Offset
    {
        get => _offset;
        set
        {
            _offset = value;
            if (_dropShadow != null) _dropShadow.Offset = value;
        }
    }

    /// <summary>
    /// Parses "x,y,z" (or "x,y") with the invariant culture; <see cref="Vector3.Zero"/> for null or
    /// malformed text.
    /// </summary>
    public static Vector3 ParseOffset(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return Vector3.Zero;

        var parts = text.Split(',');
        if (parts.Length is < 2 or > 3) return Vector3.Zero;

        var values = new float[3];
        for (var i = 0; i < parts.Length; i++)
        {
            if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                return Vector3.Zero;
        }

        return new Vector3(values[0], values[1], values[2]);
    }

    /// <summary>
    /// Casts the shadow from <paramref name="caster"/>, detaching from any previous caster (a new
    /// template brings a new one).
    /// </summary>
    public void AttachTo(Shape caster)
    {
        Detach();

        var compositor = ElementCompositionPreview.GetElementVisual(caster).Compositor;
        _dropShadow = compositor.CreateDropShadow();
        _dropShadow.BlurRadius = _blurRadius;
        _dropShadow.Opacity = _opacity;
        _dropShadow.Offset = _offset;
        _dropShadow.Color = Colors.Black;
        _dropShadow.Mask = caster.GetAlphaMask();

        _sprite = compositor.CreateSpriteVisual();
        _sprite.Size = new Vector2((float)caster.ActualWidth, (float)caster.ActualHeight);
        _sprite.Shadow = _dropShadow;

        ElementCompositionPreview.SetElementChildVisual(caster, _sprite);
        caster.SizeChanged += OnCasterSizeChanged;
        _caster = caster;
    }

    /// <summary>
    /// Re-reads the caster's alpha mask after its shape changed (e.g. its corner radius). Does
    /// nothing while not attached.
    /// </summary>
    public void RefreshMask()
    {
        if (_caster == null || _dropShadow == null) return;
        _dropShadow.Mask = _caster.GetAlphaMask();
    }

    private void OnCasterSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_sprite == null) return;
        _sprite.Size = new Vector2((float)e.NewSize.Width, (float)e.NewSize.Height);
    }

    private void Detach()
    {
        if (_caster == null) return;

        _caster.SizeChanged -= OnCasterSizeChanged;
        ElementCompositionPreview.SetElementChildVisual(_caster, null);
        _sprite?.Dispose();
        _dropShadow?.Dispose();

        _caster = null;
        _sprite = null;
        _dropShadow = null;
    }
}
