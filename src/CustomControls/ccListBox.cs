/*
 * A ListBox with a Title dependency property (null by default) for its template; the static
 * constructor makes WPF look up the ccListBox style.
 */
using System.Windows;
using System.Windows.Controls;

namespace VelvaRix.App.CustomControls;

public class ccListBox : ListBox
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string),
             typeof(ccListBox), new PropertyMetadata(null));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    static ccListBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ccListBox), new FrameworkPropertyMetadata(typeof(ccListBox)));
    }
}
