/*
 * The program's start: App.xaml opens MainWindow and holds the shared styles; the cc* controls
 * take their default styles from Themes/Generic.xaml.
 */
using System.Windows;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace VelvaRix.App;

public partial class App : Application
{
}
