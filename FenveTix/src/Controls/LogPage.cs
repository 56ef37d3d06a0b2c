using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace FenveTix.Controls
{
    /// <summary>Selectable text of the operation log; it takes exactly the size it is arranged with.</summary>
    public class LogPage : SelectableTextBlock
    {
        /// <summary>
        /// Occupies the whole arranged size instead of shrinking to the measured text.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize) => finalSize;
    }
}
