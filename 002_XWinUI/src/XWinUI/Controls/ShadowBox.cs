using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using XWinUI.Media;

namespace XWinUI.Controls;

/// <summary>
/// A content surface with a drop shadow and no hover or pressed looks: the template's <c>ShadowCaster</c>
/// rectangle casts the shadow and the chrome (Background, BorderBrush, BorderThickness,
/// CornerRadius) is drawn over it.
/// </summary>
[TemplatePart(Name = PartShadowCaster, Type = typeof(Rectangle))]
public class ShadowBox : ContentControl
{
    private const string PartShadowCaster = "ShadowCaster";

    private readonly ElementDropShadow _shadow = new(5f, 0.25f, ElementDropShadow.ParseOffset("0,2,0"));

    public ShadowBox()
    {
        DefaultStyleKey = typeof(ShadowBox);
        RegisterPropertyChangedCallback(CornerRadiusProperty, (_, _) => _shadow.RefreshMask());
    }

    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        if (GetTemplateChild(PartShadowCaster) is Rectangle caster)
        {
            _shadow.AttachTo(caster);
        }
    }
}
