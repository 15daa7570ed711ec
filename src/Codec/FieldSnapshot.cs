/*
 * Holds a field's name, its actual value and the distinct values of its widgets; copying them into
 * a new set drops duplicate widget values.
 */
using System.Collections.Generic;

namespace Codec;

internal class FieldSnapshot<T>
{
    public string Name { get; private set; }
    public T ActualValue { get; private set; }
    public ISet<T> WidgetValues { get; private set; }

    public FieldSnapshot(string name, T actualValue, ICollection<T> widgetValues)
    {
        this.Name = name;
        this.ActualValue = actualValue;
        this.WidgetValues = new HashSet<T>(widgetValues);
    }
}
