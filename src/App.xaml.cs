/*
 * The program's start: App.xaml opens MainWindow.
 */
using System.Windows;

namespace VelvaRix.App;

public partial class App : Application
{
}
