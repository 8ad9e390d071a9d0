// Stand-in for Microsoft.Xaml.Interactivity.BehaviorCollection (Microsoft.Xaml.Behaviors.WinUI.Managed), which is not served here.
using Microsoft.UI.Xaml;
using Windows.Foundation.Collections;

namespace Microsoft.Xaml.Interactivity;

/// <summary>
/// A collection of <see cref="IBehavior"/> items that are attached and detached together with one associated object.
/// </summary>
public sealed class BehaviorCollection : DependencyObjectCollection
{
    // Mirror of the items, so a removed or replaced item can still be detached after the vector has dropped it.
    private readonly List<DependencyObject> _items = new();

    public BehaviorCollection()
    {
        VectorChanged += OnVectorChanged;
    }

    /// <summary>The object the behaviors are attached to, or <see langword="null"/> when detached.</summary>
    public DependencyObject? AssociatedObject { get; private set; }

    /// <summary>Attaches every behavior to <paramref name="associatedObject"/>, detaching them from a previous one first.</summary>
    public void Attach(DependencyObject associatedObject)
    {
        if (associatedObject == AssociatedObject) return;
        Detach();

        AssociatedObject = associatedObject;
        foreach (var item in _items)
            ((IBehavior)item).Attach(associatedObject);
    }

    /// <summary>Detaches every behavior from the associated object.</summary>
    public void Detach()
    {
        if (AssociatedObject == null) return;
        foreach (var item in _items)
            ((IBehavior)item).Detach();
        AssociatedObject = null;
    }

    private void OnVectorChanged(IObservableVector<DependencyObject> sender, IVectorChangedEventArgs e)
    {
        int index = (int)e.Index;
        switch (e.CollectionChange)
        {
            case CollectionChange.ItemInserted:
                _items.Insert(index, this[index]);
                AttachItem(this[index]);
                break;
            case CollectionChange.ItemChanged:
                ((IBehavior)_items[index]).Detach();
                _items[index] = this[index];
                AttachItem(this[index]);
                break;
            case CollectionChange.ItemRemoved:
                ((IBehavior)_items[index]).Detach();
                _items.RemoveAt(index);
                break;
            case CollectionChange.Reset:
                foreach (var item in _items)
                    ((IBehavior)item).Detach();
                _items.Clear();
                _items.AddRange(this);
                foreach (var item in _items)
                    AttachItem(item);
                break;
        }
    }

    private void AttachItem(DependencyObject item)
    {
        var behavior = (IBehavior)item;
        if (AssociatedObject != null)
            behavior.Attach(AssociatedObject);
    }
}
