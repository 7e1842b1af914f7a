/*
 * Binds a TextBlock's foreground to the "SecondaryText" resource, so its color follows resource
 * changes such as a theme switch.
 */
using Avalonia.Controls;

namespace Dorridex.Installer.UI;

internal static class ControlExtensions
{
    /// <summary>Secondary text tracks the scheme.</summary>
    public static TextBlock WithSecondary(this TextBlock t)
    {
        t.Bind(TextBlock.ForegroundProperty, t.GetResourceObservable("SecondaryText"));
        // Returns the same block, so the call can be chained inside an expression.
        return t;
    }
}
