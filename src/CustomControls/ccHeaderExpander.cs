/*
 * A toggle button used as the header of a country group, carrying a flag image and an IsOn flag
 * (null and false by default) as dependency properties for its template to bind. IsOn is separate
 * from the inherited IsChecked; ccExpander creates one of these per country with IsChecked false.
 * The static constructor makes WPF look up the ccHeaderExpander style.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace VelvaRix.App.CustomControls;

public class ccHeaderExpander : ToggleButton
{

    public static readonly DependencyProperty CountryImageProperty =
        DependencyProperty.Register(nameof(CountryImage), typeof(ImageSource),
             typeof(ccHeaderExpander), new PropertyMetadata(null));

    public ImageSource CountryImage
    {
        get { return (ImageSource)GetValue(CountryImageProperty); }
        set { SetValue(CountryImageProperty, value); }
    }


    public static readonly DependencyProperty IsOnProperty =
        DependencyProperty.Register(nameof(IsOn), typeof(bool),
                 typeof(ccHeaderExpander), new PropertyMetadata(false));

    public bool IsOn
    {
        get { return (bool)GetValue(IsOnProperty); }
        set { SetValue(IsOnProperty, value); }
    }



    static ccHeaderExpander()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ccHeaderExpander), new FrameworkPropertyMetadata(typeof(ccHeaderExpander)));
    }
}
