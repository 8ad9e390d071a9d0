// Stand-in for Microsoft.Xaml.Interactivity.Interaction (Microsoft.Xaml.Behaviors.WinUI.Managed), which is not served here.
using Microsoft.UI.Xaml;

namespace Microsoft.Xaml.Interactivity;

/// <summary>Hosts the <c>Interaction.Behaviors</c> attached property.</summary>
public static class Interaction
{
    /// <summary>
    /// Identifies the <c>Behaviors</c> attached property. It is registered under another name so that the XAML
    /// parser reaches the collection through <see cref="GetBehaviors"/>, which creates it on first use.
    /// </summary>
    public static readonly DependencyProperty BehaviorsProperty =
        DependencyProperty.RegisterAttached("ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction),
            new PropertyMetadata(null, OnBehaviorsChanged));

    /// <summary>Gets the behaviors of <paramref name="obj"/>, creating an empty collection if there is none yet.</summary>
    public static BehaviorCollection GetBehaviors(DependencyObject obj)
    {
        var behaviors = (BehaviorCollection?)obj.GetValue(BehaviorsProperty);
        if (behaviors == null)
        {
            behaviors = new BehaviorCollection();
            obj.SetValue(BehaviorsProperty, behaviors);
        }
        return behaviors;
    }

    /// <summary>Sets the behaviors of <paramref name="obj"/>.</summary>
    public static void SetBehaviors(DependencyObject obj, BehaviorCollection value)
    {
        obj.SetValue(BehaviorsProperty, value);
    }

    private static void OnBehaviorsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var oldBehaviors = (BehaviorCollection?)e.OldValue;
        var newBehaviors = (BehaviorCollection?)e.NewValue;
        if (oldBehaviors == newBehaviors) return;

        oldBehaviors?.Detach();

        if (d is FrameworkElement element)
        {
            element.Loaded -= OnElementLoaded;
            element.Unloaded -= OnElementUnloaded;
            if (newBehaviors == null) return;

            element.Loaded += OnElementLoaded;
            element.Unloaded += OnElementUnloaded;
            if (element.IsLoaded)
                newBehaviors.Attach(element);
        }
        else
        {
            newBehaviors?.Attach(d);
        }
    }

    // Elements in DataTemplates are recycled: they are unloaded and loaded again, so the behaviors follow them.
    private static void OnElementLoaded(object sender, RoutedEventArgs e)
    {
        var element = (FrameworkElement)sender;
        ((BehaviorCollection?)element.GetValue(BehaviorsProperty))?.Attach(element);
    }

    private static void OnElementUnloaded(object sender, RoutedEventArgs e)
    {
        var element = (FrameworkElement)sender;
        ((BehaviorCollection?)element.GetValue(BehaviorsProperty))?.Detach();
    }
}
