using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;

namespace FenveTix.Core
{
    public static class Ui
    {
        /// <summary>Binds a property of the control to the resource with the given key, so it
        /// follows the resource when the theme changes.</summary>
        public static T Ink<T>(this T control, AvaloniaProperty property, string key) where T : Control
        {
            // LocalValue priority means the resource value takes the place of any value set
            // directly. The control is returned so calls can be chained.
            control.Bind(property, control.GetResourceObservable(key), BindingPriority.LocalValue);
            return control;
        }
    }
}
