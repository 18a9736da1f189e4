/*
 * Code-behind for an empty settings page that does nothing beyond loading its markup.
 */
using System.Windows.Controls;

namespace VelvaRix.App.Pages
{
    /// <summary>
    /// Interaction logic for SettingPage.xaml
    /// </summary>
    public partial class SettingPage : Page
    {
        public SettingPage()
        {
            InitializeComponent();
        }
    }
}
