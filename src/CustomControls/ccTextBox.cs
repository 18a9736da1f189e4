/*
 * A TextBox whose static constructor overrides the default style key, so WPF applies the style
 * keyed to ccTextBox rather than the one for TextBox.
 */
using System.Windows;
using System.Windows.Controls;

namespace VelvaRix.App.CustomControls;

public class ccTextBox : TextBox
{
    static ccTextBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ccTextBox), new FrameworkPropertyMetadata(typeof(ccTextBox)));
    }
}
