using System.Windows;

namespace RttyStation.App.Controls;

/// <summary>Fluent resource references for elements built in code.</summary>
public static class ResourceExtensions
{
    /// <summary>
    /// Binds <paramref name="property"/> to the resource <paramref name="key"/> by
    /// SetResourceReference (so it follows theme changes) and returns the element.
    /// </summary>
    public static T WithResource<T>(this T element, DependencyProperty property, string key)
        where T : FrameworkElement
    {
        element.SetResourceReference(property, key);
        return element;
    }
}
